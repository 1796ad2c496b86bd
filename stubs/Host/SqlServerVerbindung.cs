// Stand-in for the host's SQL Server connection: an IDbConnection over PostgreSQL (Npgsql) whose
// commands translate the T-SQL the library sends (see TSql). Start the server with
// stubs/Datenbank/starte-datenbank.sh.
using System.Data;
using Npgsql;

namespace HostStandIn
{
    public sealed class SqlServerVerbindung : IDbConnection
    {
        private readonly NpgsqlConnection verbindung;

        public SqlServerVerbindung(string datenbank = "erechnung")
        {
            string port = Environment.GetEnvironmentVariable("ERECHNUNG_DB_PORT") ?? "5433";
            verbindung = new NpgsqlConnection($"Host=127.0.0.1;Port={port};Username=postgres;Database={datenbank};Search Path=dbo,public;Pooling=false");
        }

        public string ConnectionString { get => verbindung.ConnectionString; set => verbindung.ConnectionString = value; }
        public int ConnectionTimeout => verbindung.ConnectionTimeout;
        public string Database => verbindung.Database;
        public ConnectionState State => verbindung.State;

        public IDbTransaction BeginTransaction() => verbindung.BeginTransaction();
        public IDbTransaction BeginTransaction(IsolationLevel il) => verbindung.BeginTransaction(il);
        public void ChangeDatabase(string databaseName) => verbindung.ChangeDatabase(databaseName);
        public void Open() => verbindung.Open();
        public void Close() => verbindung.Close();
        public void Dispose() => verbindung.Dispose();
        /// <summary>
        /// The command is bound to the inner Npgsql connection, so its Connection property never
        /// returns this wrapper; a command from SqlConnection.CreateCommand returns the connection
        /// that created it.
        /// </summary>
        public IDbCommand CreateCommand() => new TSqlCommand { Connection = verbindung };

        private sealed class TSqlCommand : NpgsqlCommand
        {
            public override string CommandText { get => base.CommandText; set => base.CommandText = TSql.Uebersetze(value); }
        }
    }
}
