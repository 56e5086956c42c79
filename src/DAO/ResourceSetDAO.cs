/*
 * ResourceSetDAO builds a ResourceSet with two queries on the caller's session. The library row,
 * found by name, gives the id and the current version, and then that id and the culture select the
 * resource values. A missing library raises ObjectNotFoundException, while a culture with no
 * values gives a set with no entries.
 */
using System.Data;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.ResourceManagement
{
    /// <summary>
    /// Builds a <see cref="ResourceSet" /> from the database.
    /// </summary>
    internal class ResourceSetDAO
    {
        #region Singleton Support

        private static ResourceSetDAO _instance;

        private ResourceSetDAO() { }

        public static ResourceSetDAO Instance()
        {
            if (_instance == null)
                _instance = new ResourceSetDAO();
            return _instance;
        }

        #endregion

        private const string LibrarySQL =
            "select SystemResourceLibraryId, VersionCount from SystemResourceLibrary where SystemResourceLibraryName = @p0";

        /// <summary>
        /// StringValue comes from coalesce(CustomString, DefaultString). A row with no custom
        /// string and the default Hello! gives Hello!, and the custom Hi there! over that same
        /// default gives Hi there!. Rows come sorted by resource name.
        /// </summary>
        private const string ValuesSQL =
            "select r.SystemResourceId, v.SystemResourceValueId, r.SystemResourceName, coalesce(v.CustomString, v.DefaultString), " +
            "v.DefaultString, v.CustomString from SystemResource r " +
            "join SystemResourceValue v on v.SystemResourceId = r.SystemResourceId " +
            "where r.SystemResourceLibraryId = @p0 and v.CultureName = @p1 order by r.SystemResourceName";

        /// <summary>
        /// Gets the library's strings for the culture, at the library's current version.
        /// </summary>
        public ResourceSet Get(DBSession dbSession, string resourceLibraryName, string cultureName)
        {
            ResourceSet resourceSet;

            // Its using block closes this reader before the values query runs on the same
            // connection.
            using (IDbCommand command = DAOCommand.Create(dbSession, LibrarySQL, resourceLibraryName))
            using (IDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    throw new ObjectNotFoundException("No SystemResourceLibrary named '" + resourceLibraryName + "'.");

                resourceSet = new ResourceSet(reader.GetInt32(0), cultureName, resourceLibraryName, reader.GetInt32(1));
            }

            using (IDbCommand command = DAOCommand.Create(dbSession, ValuesSQL, resourceSet.ResourceLibraryId, cultureName))
            using (IDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The resource name is read without a null check, so it must be set. Two value
                    // rows for one resource name in one culture would make Add throw.
                    resourceSet.Add(new ResourceSetValue(resourceSet, reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2),
                                                         DAOCommand.GetString(reader, 3), DAOCommand.GetString(reader, 4),
                                                         DAOCommand.GetString(reader, 5)));
                }
            }

            return resourceSet;
        }
    }
}
