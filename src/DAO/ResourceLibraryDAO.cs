/*
 * ResourceLibraryDAO reads and writes SystemResourceLibrary rows by library name, with the version
 * kept in VersionCount. Every command is bound to the caller's session transaction. Get, Update
 * and Delete raise ObjectNotFoundException when no row has the name, while Create does no check.
 * Delete also removes the rows that belong to the library, so one call clears a whole library.
 */
using System;
using System.Data;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.DataAccess;

namespace BrariVan.Core.DAO.ResourceManagement
{
    /// <summary>
    /// Data access object for <see cref="ResourceLibrary" /> rows of SystemResourceLibrary.
    /// </summary>
    internal class ResourceLibraryDAO
    {
        #region Singleton Support

        private static ResourceLibraryDAO _instance;

        private ResourceLibraryDAO() { }

        /// <summary>
        /// Creates the single instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static ResourceLibraryDAO Instance()
        {
            if (_instance == null)
                _instance = new ResourceLibraryDAO();
            return _instance;
        }

        #endregion

        public void Create(DBSession dbSession, ResourceLibrary resourceLibrary)
        {
            // Name and version are stored as given; the database supplies the library's id, which
            // is not read back into the object.
            DAOCommand.Execute(dbSession, "insert into SystemResourceLibrary (SystemResourceLibraryName, VersionCount) values (@p0, @p1)",
                               resourceLibrary.Name, resourceLibrary.Version);
        }

        public ResourceLibrary Get(DBSession dbSession, string name)
        {
            using (IDbCommand command = DAOCommand.Create(dbSession, "select VersionCount from SystemResourceLibrary where SystemResourceLibraryName = @p0", name))
            {
                // ExecuteScalar returns null when no row matches, which is the not-found case; the
                // result holds only the name and the version.
                object version = command.ExecuteScalar();
                if (version == null)
                    throw NotFound(name);

                ResourceLibrary resourceLibrary = new ResourceLibrary();
                resourceLibrary.Name = name;
                resourceLibrary.Version = Convert.ToInt32(version);
                return resourceLibrary;
            }
        }

        public void Update(DBSession dbSession, ResourceLibrary resourceLibrary)
        {
            // Parameters are numbered by argument order, so @p0 is the name and @p1 the version
            // even though @p1 comes first in the SQL. Zero changed rows means no library has that
            // name.
            if (DAOCommand.Execute(dbSession, "update SystemResourceLibrary set VersionCount = @p1 where SystemResourceLibraryName = @p0",
                                   resourceLibrary.Name, resourceLibrary.Version) == 0)
                throw NotFound(resourceLibrary.Name);
        }

        /// <summary>
        /// Deletes the library with its resources and their values.
        /// </summary>
        public void Delete(DBSession dbSession, ResourceLibrary resourceLibrary)
        {
            const string LibraryIdSQL = "select SystemResourceLibraryId from SystemResourceLibrary where SystemResourceLibraryName = @p0";
            // Values go first, then resources, then the library, and each step finds the library
            // id again by name, so no value or resource is left pointing at a removed library.
            // Only the last delete checks its count: for an unknown name the first two remove
            // nothing and the third throws.
            DAOCommand.Execute(dbSession, "delete from SystemResourceValue where SystemResourceId in " +
                                          "(select SystemResourceId from SystemResource where SystemResourceLibraryId in (" + LibraryIdSQL + "))", resourceLibrary.Name);
            DAOCommand.Execute(dbSession, "delete from SystemResource where SystemResourceLibraryId in (" + LibraryIdSQL + ")", resourceLibrary.Name);
            if (DAOCommand.Execute(dbSession, "delete from SystemResourceLibrary where SystemResourceLibraryName = @p0", resourceLibrary.Name) == 0)
                throw NotFound(resourceLibrary.Name);
        }

        private static ObjectNotFoundException NotFound(string name)
        {
            return new ObjectNotFoundException("No SystemResourceLibrary named '" + name + "'.");
        }
    }
}
