// Stand-in for SQL Server Compact's SqlCeCommand: runs the SQL through an SQLite command, with
// SQL CE's "SELECT TOP(n) ..." written as SQLite's "... LIMIT n".
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex TopRegex = new Regex(@"^(\s*SELECT\s+)TOP\s*\(\s*(\d+)\s*\)\s*", RegexOptions.IgnoreCase);

        private readonly SqliteCommand sqlite = new SqliteCommand();
        private SqlCeConnection connection;

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection(sqlite.Parameters);
        }

        public new SqlCeParameterCollection Parameters { get; private set; }

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get { return sqlite.CommandTimeout; }
            set { sqlite.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return sqlite.CommandType; }
            set { sqlite.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return sqlite.UpdatedRowSource; }
            set { sqlite.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (SqlCeConnection)value;
                sqlite.Connection = connection == null ? null : connection.Sqlite;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return sqlite.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return sqlite.Transaction; }
            set { sqlite.Transaction = (SqliteTransaction)value; }
        }

        /// <summary>
        /// "SELECT TOP(n) rest;" becomes "SELECT rest LIMIT n;".
        /// </summary>
        internal static string ToSqlite(string sql)
        {
            // Only a TOP(n) that opens the text is rewritten; one inside a subquery reaches SQLite
            // as written, where SQL CE would run it.
            Match top = TopRegex.Match(sql);
            if (!top.Success)
            {
                return sql;
            }
            string rest = sql.Substring(top.Length).TrimEnd();
            bool semicolon = rest.EndsWith(";");
            return top.Groups[1].Value + rest.TrimEnd(';') + " LIMIT " + top.Groups[2].Value + (semicolon ? ";" : "");
        }

        private SqliteCommand Prepared()
        {
            sqlite.CommandText = ToSqlite(CommandText);
            return sqlite;
        }

        public override int ExecuteNonQuery()
        {
            return Prepared().ExecuteNonQuery();
        }

        /// <summary>
        /// SQLite hands integers back as Int64; SQL CE gives an int column as Int32.
        /// </summary>
        public override object ExecuteScalar()
        {
            object result = Prepared().ExecuteScalar();
            // Any integer result within Int32 range comes back as int, even from a column that SQL
            // CE would return as bigint (Int64).
            if (result is long && (long)result >= int.MinValue && (long)result <= int.MaxValue)
            {
                return (int)(long)result;
            }
            return result;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Prepared().ExecuteReader(behavior);
        }

        public override void Prepare()
        {
            Prepared().Prepare();
        }

        public override void Cancel()
        {
            sqlite.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return sqlite.CreateParameter();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                sqlite.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Parameters by name, bound as @name.
    /// </summary>
    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// This is the only member of the stub's collection; SQL CE's SqlCeParameterCollection has
        /// the full list members, and there AddWithValue returns an SqlCeParameter.
        /// </summary>
        public DbParameter AddWithValue(string parameterName, object value)
        {
            return parameters.AddWithValue(parameterName, value);
        }
    }
}
