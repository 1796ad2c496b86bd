/*
 * Gives each test process its own PostgreSQL database, cloned from the template "erechnung" over a
 * maintenance connection to the database "postgres". The ERechnung tests run against this database
 * and drop it at the end.
 */
using BJ.DB;
using HostStandIn;

namespace ERechnungTests;

/// <summary>
/// A copy of the sample database "erechnung" for one test run, dropped afterwards.
/// </summary>
public sealed class Datenbank : IDisposable
{
    private readonly string name = "erechnung_test_" + Environment.ProcessId;

    public Datenbank()
    {
        using (SqlServerVerbindung verwaltung = Verwaltung())
        {
            // A database left over from an earlier run that had the same process id is removed
            // first.
            verwaltung.ExecuteEx($"DROP DATABASE IF EXISTS {name}");
            verwaltung.ExecuteEx($"CREATE DATABASE {name} TEMPLATE erechnung");
        }
        Conn = new SqlServerVerbindung(name);
        Conn.Open();
    }

    public SqlServerVerbindung Conn { get; }

    public void Dispose()
    {
        // The test connection is closed first because PostgreSQL refuses to drop a database that
        // still has sessions; the connection string turns pooling off, so Dispose really ends the
        // session.
        Conn.Dispose();
        using SqlServerVerbindung verwaltung = Verwaltung();
        verwaltung.ExecuteEx($"DROP DATABASE {name}");
    }

    private static SqlServerVerbindung Verwaltung()
    {
        SqlServerVerbindung verbindung = new("postgres");
        verbindung.Open();
        return verbindung;
    }
}

/// <summary>
/// The tests in this collection share one Datenbank and one Postfach, so rows written by one test
/// stay visible to the others.
/// </summary>
[CollectionDefinition(nameof(Datenbank))]
public class DatenbankSammlung : ICollectionFixture<Datenbank>, ICollectionFixture<Postfach> { }
