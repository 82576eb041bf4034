// Stand-in for SQL Server Compact's SqlCeEngine. The stand-in's database files are SQLite files;
// a file of an older SQL CE format can't be read or converted without the Windows-only engine.
namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public void Upgrade()
        {
            throw new NotSupportedException("Файл " + SqlCeConnection.DataSourceOf(connectionString) + " старого формата SQL CE: преобразовать его в 4.0 может только движок SQL Server Compact.");
        }
    }
}
