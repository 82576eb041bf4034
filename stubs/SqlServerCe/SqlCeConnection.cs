// Stand-in for SQL Server Compact's SqlCeConnection: wraps an SQLite connection (Mono.Data.Sqlite).
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString = "";

        internal SqliteConnection Sqlite { get; private set; }

        public SqlCeConnection()
        {
            Sqlite = new SqliteConnection();
        }

        public SqlCeConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Only the Data Source of the SQL CE connection string is handed on; as with SQL CE,
        /// opening a missing file fails.
        /// </summary>
        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                Sqlite.ConnectionString = "Data Source=" + DataSourceOf(value) + ";FailIfMissing=True";
            }
        }

        internal static string DataSourceOf(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object dataSource;
            return builder.TryGetValue("Data Source", out dataSource) ? (string)dataSource : "";
        }

        public override string Database { get { return Sqlite.Database; } }
        public override string DataSource { get { return DataSourceOf(connectionString); } }
        /// <summary>
        /// In this stub ServerVersion is the SQLite library's version, unlike SQL Server Compact,
        /// whose connection reports its own engine's version.
        /// </summary>
        public override string ServerVersion { get { return Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return Sqlite.State; } }

        public override void Open()
        {
            Sqlite.Open();
        }

        public override void Close()
        {
            Sqlite.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            Sqlite.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // This stub returns the SQLite transaction itself, unlike SQL Server Compact, which
            // returns a SqlCeTransaction.
            return Sqlite.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Sqlite.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
