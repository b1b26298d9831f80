// Stand-in of ServiceStack.OrmLite's connection factory (ServiceStack is not served here):
// SQLite connections through Microsoft.Data.Sqlite.
using System.Data;
using Microsoft.Data.Sqlite;

namespace ServiceStack.Data
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
        IDbConnection CreateDbConnection();
    }
}

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider { }

    public class SqliteDialect : IOrmLiteDialectProvider
    {
        public static IOrmLiteDialectProvider Provider { get; } = new SqliteDialect();
    }

    public class OrmLiteConnectionFactory : ServiceStack.Data.IDbConnectionFactory
    {
        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            ConnectionString = connectionString.Contains('=') ? connectionString : "Data Source=" + connectionString;
            DialectProvider = dialectProvider;
        }

        public string ConnectionString { get; }
        public IOrmLiteDialectProvider DialectProvider { get; }

        public IDbConnection CreateDbConnection() => new SqliteConnection(ConnectionString);

        /// <summary>
        /// OrmLite opens connections through the dialect provider; here it is only stored, and the
        /// connection is always a Microsoft.Data.Sqlite one.
        /// </summary>
        public IDbConnection OpenDbConnection()
        {
            var connection = CreateDbConnection();
            connection.Open();
            return connection;
        }
    }
}
