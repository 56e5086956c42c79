/*
 * ResourceValueDAO reads one SystemResourceValue row by id together with the library of its
 * resource, and writes back the row's custom string. Both run inside the caller's session
 * transaction, and an id with no row raises ObjectNotFoundException from either method.
 */
using System.Data;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.ResourceManagement
{
    /// <summary>
    /// Data access object for <see cref="ResourceValue" /> rows of SystemResourceValue.
    /// </summary>
    internal class ResourceValueDAO
    {
        #region Singleton Support

        private static ResourceValueDAO _instance;

        private ResourceValueDAO() { }

        public static ResourceValueDAO Instance()
        {
            if (_instance == null)
                _instance = new ResourceValueDAO();
            return _instance;
        }

        #endregion

        /// <summary>
        /// Joins value to resource to library, so one query gives the custom string along with the
        /// owning library's name and version.
        /// </summary>
        private const string RetrieveSQL =
            "select v.CustomString, l.SystemResourceLibraryName, l.VersionCount from SystemResourceValue v " +
            "join SystemResource r on r.SystemResourceId = v.SystemResourceId " +
            "join SystemResourceLibrary l on l.SystemResourceLibraryId = r.SystemResourceLibraryId " +
            "where v.SystemResourceValueId = @p0";

        /// <summary>
        /// Gets the value with its resource and the resource's library.
        /// </summary>
        public ResourceValue Retrieve(DBSession dbSession, int id)
        {
            using (IDbCommand command = DAOCommand.Create(dbSession, RetrieveSQL, id))
            using (IDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    throw new ObjectNotFoundException("No SystemResourceValue with id " + id + ".");

                // Only the library's name and version and the value's id and custom string are
                // filled; the Resource object carries nothing but its library.
                ResourceLibrary resourceLibrary = new ResourceLibrary();
                resourceLibrary.Name = reader.GetString(1);
                resourceLibrary.Version = reader.GetInt32(2);

                ResourceValue resourceValue = new ResourceValue();
                resourceValue.Id = id;
                resourceValue.CustomString = DAOCommand.GetString(reader, 0);
                resourceValue.Resource = new Resource();
                resourceValue.Resource.ResourceLibrary = resourceLibrary;
                return resourceValue;
            }
        }

        /// <summary>
        /// Stores the value's custom string.
        /// </summary>
        public void Update(DBSession dbSession, ResourceValue resourceValue)
        {
            // @p0 is the id and @p1 the custom string, by argument order. A null custom string is
            // stored as database null, so the coalesce in ResourceSetDAO falls back to the default
            // string.
            if (DAOCommand.Execute(dbSession, "update SystemResourceValue set CustomString = @p1 where SystemResourceValueId = @p0",
                                   resourceValue.Id, resourceValue.CustomString) == 0)
                throw new ObjectNotFoundException("No SystemResourceValue with id " + resourceValue.Id + ".");
        }
    }
}
