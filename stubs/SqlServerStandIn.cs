// Stand-in for SQL Server, which cannot run here: an in-memory SQLite database whose commands
// turn the few T-SQL forms the library sends into SQLite's just before they run. Not part of
// the library, which takes any ADO.NET connection.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStandIn : SqliteConnection
    {
        public SqlServerStandIn() : base("Data Source=:memory:")
        {
        }

        public override SqliteCommand CreateCommand()
        {
            return new TranslatingCommand { Connection = this };
        }

        private class TranslatingCommand : SqliteCommand
        {
            public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
            {
                string sql = Regex.Replace(CommandText, @"SELECT\s+(.*?)\s+INTO\s+#(\w+)",
                    "DROP TABLE IF EXISTS temp.$2; CREATE TEMP TABLE $2 AS SELECT $1",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                sql = Regex.Replace(sql, @"#(\w+)", "$1");
                sql = Regex.Replace(sql, @"\)(\s*)(SELECT|DROP)\b", ");$1$2", RegexOptions.IgnoreCase);
                Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s", RegexOptions.IgnoreCase);
                if (top.Success)
                    sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
                CommandText = sql;
                foreach (SqliteParameter parameter in Parameters)
                {
                    if (parameter.Value is Guid)
                        parameter.Value = parameter.Value.ToString();
                }
                return base.ExecuteReader(behavior);
            }
        }
    }
}
