// Stand-in for the host's BJ.DB helper library (not available here): runs SQL on an open
// IDbConnection with ("@name", value, ...) pairs; null becomes DBNull, a Stream its bytes.
using System.Data;

namespace BJ.DB
{
    public static class DbErweiterungen
    {
        public static DataTable Fill(this IDbConnection conn, string sql, params object[] parameter)
        {
            using IDbCommand command = ErstelleCommand(conn, sql, parameter);
            using IDataReader reader = command.ExecuteReader();
            DataTable table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
            while (reader.Read())
            {
                object[] werte = new object[reader.FieldCount];
                reader.GetValues(werte);
                table.Rows.Add(werte);
            }
            return table;
        }

        public static DataTable FillEx(this IDbConnection conn, string sql, params object[] parameter) => Fill(conn, sql, parameter);

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        public static object ExecuteEx(this IDbConnection conn, string sql, params object[] parameter)
        {
            using IDbCommand command = ErstelleCommand(conn, sql, parameter);
            return command.ExecuteScalar();
        }

        private static IDbCommand ErstelleCommand(IDbConnection conn, string sql, object[] parameter)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i + 1 < parameter.Length; i += 2)
            {
                IDbDataParameter p = command.CreateParameter();
                p.ParameterName = (string)parameter[i];
                p.Value = parameter[i + 1] switch
                {
                    null => DBNull.Value,
                    MemoryStream memory => memory.ToArray(),
                    Stream stream => Lesen(stream),
                    object wert => wert
                };
                command.Parameters.Add(p);
            }
            return command;
        }

        private static byte[] Lesen(Stream stream)
        {
            using MemoryStream kopie = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(kopie);
            return kopie.ToArray();
        }
    }
}
