// Stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe), which no registry here
// serves and whose engine is Windows-only: the database file is an SQLite file, opened through
// Mono.Data.Sqlite.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }
    }
}
