// Stand-in for the product's data access layer (BrariVan.Core.DataAccess), which can't be had here:
// SQLite through Microsoft.Data.Sqlite, on the Default connection string of ResourceManagement.config.xml.
using System;
using System.Data;
using System.IO;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using Microsoft.Data.Sqlite;

namespace BrariVan.Core.DataAccess
{
    public class DataAccess : IDisposable
    {
        public static DataAccessConfiguration ConfigurationManager { get; } = new DataAccessConfiguration();

        /// <summary>
        /// A new, closed connection on the given connection string.
        /// </summary>
        public IDbConnection GetConnection(string connectionSpec)
        {
            return new SqliteConnection(connectionSpec);
        }

        /// <summary>
        /// An open connection on the Default connection string, with its transaction begun.
        /// </summary>
        public DBSession OpenSession(SecurityCredentials credentials)
        {
            IDbConnection connection = GetConnection(ConfigurationManager.ConnectionInformationConfiguration.Default.ConnectionString);
            connection.Open();
            return new DBSession(connection);
        }

        /// <summary>
        /// Commits what the session did so far; the session goes on in a new transaction.
        /// </summary>
        public void Flush(DBSession dbSession)
        {
            dbSession.Transaction.Commit();
            dbSession.Transaction = dbSession.Connection.BeginTransaction();
        }

        /// <summary>
        /// Closes the session; what was not flushed is rolled back.
        /// </summary>
        public void CloseSession(DBSession dbSession, bool flush)
        {
            if (flush)
                Flush(dbSession);
            dbSession.Transaction.Dispose();
            dbSession.Connection.Dispose();
        }

        public void Dispose()
        {
        }
    }

    public static class DataAccessFactory
    {
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    public sealed class DBSession
    {
        internal DBSession(IDbConnection connection)
        {
            Connection = connection;
            Transaction = connection.BeginTransaction();
        }

        public IDbConnection Connection { get; private set; }
        public IDbTransaction Transaction { get; internal set; }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message)
            : base(message)
        {
        }
    }

    public sealed class DataAccessConfiguration
    {
        public ConnectionInformationConfiguration ConnectionInformationConfiguration { get; } = new ConnectionInformationConfiguration();
    }

    public sealed class ConnectionInformationConfiguration
    {
        public ConnectionInformation Default { get; } = new ConnectionInformation(FromProgramFolder(
            RampComponentConfiguration.GetSection("ConnectionInformation").GetAttribute("Default").Value));

        /// <summary>
        /// The connection string with a relative database file taken from the program's folder.
        /// </summary>
        private static string FromProgramFolder(string connectionString)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(connectionString);
            builder.DataSource = Path.Combine(AppContext.BaseDirectory, builder.DataSource);
            return builder.ToString();
        }
    }

    public sealed record ConnectionInformation(string ConnectionString);
}
