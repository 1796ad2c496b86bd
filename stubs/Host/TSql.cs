// Part of the SQL Server stand-in: rewrites the T-SQL the library sends into PostgreSQL.
// The functions, operators and the cast it relies on are in stubs/Datenbank/schema.sql.
using System.Text.RegularExpressions;

namespace HostStandIn
{
    public static class TSql
    {
        public static string Uebersetze(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            // DECLARE @r int; EXEC @r = p @a = v, ...; SELECT @r  ->  SELECT p(a => v, ...)
            sql = Regex.Replace(sql, @"DECLARE\s+@(\w+)\s+\w+\s*;\s*EXEC\s+@\1\s*=\s*([\w.]+)\s+(.*?)\s*;\s*SELECT\s+@\1\b",
                m => $"SELECT {m.Groups[2].Value}({Regex.Replace(m.Groups[3].Value, @"@(\w+)\s*=\s*", "$1 => ")})",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "text", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bvarbinary\s*\(\s*max\s*\)", "bytea", RegexOptions.IgnoreCase);

            // OUTER APPLY (...) x  ->  LEFT JOIN LATERAL (...) x ON TRUE
            for (Match m = OuterApply.Match(sql); m.Success; m = OuterApply.Match(sql))
            {
                int ende = Ende(sql, m.Index + m.Length);
                Match alias = Regex.Match(sql.Substring(ende + 1), @"^\s*(AS\s+)?\w+");
                int nachAlias = ende + 1 + alias.Length;
                sql = sql.Substring(0, m.Index) + "LEFT JOIN LATERAL (" + sql.Substring(m.Index + m.Length, nachAlias - m.Index - m.Length) + " ON TRUE" + sql.Substring(nachAlias);
            }

            // SELECT TOP n ...  ->  SELECT ... LIMIT n, at the end of that SELECT
            for (Match m = Top.Match(sql); m.Success; m = Top.Match(sql))
            {
                int start = m.Index + "SELECT ".Length;
                sql = sql.Substring(0, m.Index) + "SELECT " + sql.Substring(m.Index + m.Length);
                int ende = Ende(sql, start);
                while (ende > start && (char.IsWhiteSpace(sql[ende - 1]) || sql[ende - 1] == ';'))
                    ende--;
                sql = sql.Substring(0, ende) + " LIMIT " + m.Groups[1].Value + sql.Substring(ende);
            }
            return sql;
        }

        private static readonly Regex OuterApply = new(@"\bOUTER\s+APPLY\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// The position of the parenthesis that closes the level <paramref name="start"/> stands in,
        /// or the end of the text; string literals and line comments are passed over.
        /// </summary>
        private static int Ende(string sql, int start)
        {
            int tiefe = 0;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                    i = sql.IndexOf('\'', i + 1) is int zu and >= 0 ? zu : sql.Length;
                else if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                    i = sql.IndexOf('\n', i) is int zeile and >= 0 ? zeile : sql.Length;
                else if (sql[i] == '(')
                    tiefe++;
                else if (sql[i] == ')' && tiefe-- == 0)
                    return i;
            }
            return sql.Length;
        }
    }
}
