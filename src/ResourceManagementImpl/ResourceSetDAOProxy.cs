/*
 * Mediates between the disk cache and the database for resource sets. It reads a library's version
 * directly from the database with a raw query, reads the cached set's version, loads a fresh set
 * through ResourceSetDAO and writes it to the cache. Cache reads and writes are wrapped so that
 * failures are only logged as warnings and yield null or 0. Database failures propagate to the
 * caller. When the database lacks the requested library, all cached files for that name are
 * deleted before the not-found exception is thrown.
 */
using System;
using System.Globalization;

using BrariVan.Utility.Common.Logging;

using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.DataAccess;
using BrariVan.Core.DAO.ResourceManagement;

using System.Data;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
    /// <summary>
    /// Proxy for all DAO access, including database access and disk-based caching.
    /// </summary>
    internal class ResourceSetDAOProxy
    {
        #region Singleton Support

        private static ResourceSetDAOProxy _instance;

        private ResourceSetDAOProxy() { }

        /// <summary>
        /// Lazily creates one shared proxy on first request and returns that same object
        /// afterwards.
        /// </summary>
        public static ResourceSetDAOProxy Instance()
        {
            if (_instance == null)
                _instance = new ResourceSetDAOProxy();
            return _instance;
        }
        #endregion

        #region Properties and Members

        /// <summary>
        /// These are the same singletons ResourceManagementImpl holds, so cache deletions and
        /// writes from either class act on one cache.
        /// </summary>
        private ResourceSetCacheDAO _resourceSetCacheDAO = ResourceSetCacheDAO.Instance();
        private ResourceSetDAO _resourceSetDAO = ResourceSetDAO.Instance();
        private ResourceLibraryDAO _resourceLibraryDAO = ResourceLibraryDAO.Instance();

        /// <summary>
        /// The {0} placeholder receives the library name after single quotes are doubled in
        /// GetResourceLibraryVersionFromDatabase.
        /// </summary>
        private const string ResourceLibraryVersionQuerySQL = "select VersionCount from SystemResourceLibrary where SystemResourceLibraryName = '{0}'";

        /// <summary>
        /// The default string used to connect to the database.
        /// </summary>
        private string _databaseDefaultConnectionSpec;
        /// <summary>
        /// Read from configuration on first access and reused for every later version query.
        /// </summary>
        public string DatabaseDefaultConnectionSpec
        {
            get
            {
                if (_databaseDefaultConnectionSpec == null)
                    _databaseDefaultConnectionSpec = DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Default.ConnectionString;

                return _databaseDefaultConnectionSpec;
            }
        }

        #endregion

        /// <summary>
        /// Gets the current ResourceSet version from the database.
        /// </summary>
        /// <param name="resourceLibraryName">Name of the resource library name.</param>
        /// <returns>The current database version of the <see cref="ResourceSet" />.</returns>
        public int GetResourceLibraryVersionFromDatabase(string resourceLibraryName)
        {
            // Stays -1 when no row matches, which the caller treats as never newer than any cached
            // version.
            int version = -1;

            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                using (IDbConnection connection = da.GetConnection(DatabaseDefaultConnectionSpec))
                {
                    try
                    {
                        connection.Open();

                        using (IDbCommand command = connection.CreateCommand())
                        {
                            // Example: a'b becomes a''b inside the literal. A null name stays
                            // null, which String.Format renders as an empty string.
                            string escapedResourceLibraryName = resourceLibraryName == null ? null : resourceLibraryName.Replace("'", "''");
                            command.CommandText = String.Format(ResourceLibraryVersionQuerySQL, escapedResourceLibraryName);
                            command.CommandType = CommandType.Text;
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                // If several rows match, the last row read wins.
                                while (reader.Read())
                                {
                                    // The column count check only logs; column 0 is still
                                    // converted either way.
                                    if (reader.FieldCount != 1)
                                        Log.Error("Could not get Resource Library version from database");

                                    version = Convert.ToInt32(reader.GetValue(0));
                                }

                                reader.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        // Closing here ensures the connection is released whether the query
                        // succeeds or throws.
                        if (connection != null)
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                }
            }

            return version;
        }

        /// <summary>
        /// Gets <see cref="ResourceSet" /> with up-to-date content and latest version.
        /// </summary>
        /// <param name="dbSession">The session to perform the data access under.</param>
        /// <param name="cultureInfo">The culture to tailor the <see cref="ResourceSet" />'s resources to.</param>
        /// <param name="resourceLibraryName">The <see cref="ResourceLibrary" /> to use as the source for <see cref="ResourceSet" /> creation.</param>
        /// <returns>The ResourceSet</returns>
        public ResourceSet GetUpToDateResourceSet(DBSession dbSession, CultureInfo cultureInfo, string resourceLibraryName)
        {
            ResourceSet upToDateRequestedResourceSet = null;
            try
            {
                // CultureInfo.ToString returns the culture name, for example en-US, which is the
                // key passed to the DAO.
                upToDateRequestedResourceSet = _resourceSetDAO.Get(dbSession, resourceLibraryName, cultureInfo.ToString());
            }
            catch (ObjectNotFoundException e)
            {
                // A library missing from the database makes its cached files unusable, so they are
                // purged before the not-found exception propagates.
                DeleteResourceSetFromCache(resourceLibraryName);
                throw new ResourceLibraryNotFoundException(e, resourceLibraryName);
            }

            // A cache write failure is only logged, so the freshly loaded set is still returned.
            WriteResourceSetToCache(upToDateRequestedResourceSet);

            return upToDateRequestedResourceSet;
        }

        private void WriteResourceSetToCache(ResourceSet upToDateResourceSet)
        {
            try
            {
                _resourceSetCacheDAO.Persist(upToDateResourceSet);
            }
            catch (Exception e)
            {
                Log.Warn(e, "A problem occured while persisting a ResourceSet to the cache for the ResourceLibrary named '{0}' and culture name '{1}'. This may negatively affect performance.", upToDateResourceSet.ResourceLibraryName, upToDateResourceSet.CultureInfo.Name);
            }
        }

        private void DeleteResourceSetFromCache(string resourceLibraryName)
        {
            Log.Warn("The following occured while loading a ResourceSet: The ResourceSet was found in the cache but the ResourceLibrary named '{0}' was not found. In response, all ResourceSets associated with the ResourceLibrary are being removed from the cache.", resourceLibraryName);
            _resourceSetCacheDAO.DeleteFor(resourceLibraryName);
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be read; errors never escape.
        /// </summary>
        public ResourceSet GetResourceSetFromCache(string resourceLibraryName, CultureInfo cultureInfo)
        {
            ResourceSet cachedResourceSet = null;
            try
            {
                cachedResourceSet = _resourceSetCacheDAO.Get(resourceLibraryName, cultureInfo);
            }
            catch (Exception e)
            {
                Log.Warn(e, "A problem occured while retrieving a ResourceSet from the cache for the ResourceLibrary named '{0}' and culture name '{1}'. This may negatively affect performance.", resourceLibraryName, cultureInfo);
            }

            return cachedResourceSet;
        }

        /// <summary>
        /// Returning 0 on error makes the cache look older than any existing library, so
        /// GetUpToDateResourceSet will try the database.
        /// </summary>
        public int GetResourceSetVersionFromCache(string resourceLibraryName, CultureInfo cultureInfo)
        {
            int cachedResourceSetVersion = 0;
            try
            {
                cachedResourceSetVersion = _resourceSetCacheDAO.GetVersion(resourceLibraryName, cultureInfo);
            }
            catch (Exception e)
            {
                Log.Warn(e, "A problem occured while retrieving the ResourceSet version from the cache for the ResourceLibrary named '{0}' and culture name '{1}'. This may negatively affect performance.", resourceLibraryName, cultureInfo);
            }

            return cachedResourceSetVersion;
        }
    }
}
