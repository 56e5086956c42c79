/*
 * AbstractResourceManagementObserver offers a Pre and a Post hook for each of the six
 * ResourceManagement operations, taking that operation's arguments. Every hook is an empty virtual
 * method, so a subclass overrides only the ones it needs and the others do nothing. The hooks for
 * reading resource sets and libraries get no credentials, just like the operations they mirror.
 */
using System.Globalization;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.ResourceManagement;

namespace BrariVan.Core.ResourceManagement
{
    /// <summary>
    /// Sees each ResourceManagement call before and after it runs; a caller overrides what it wants to see.
    /// </summary>
    public abstract class AbstractResourceManagementObserver
    {
        public virtual void PreGetResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
        }

        public virtual void PostGetResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
        }

        /// <summary>
        /// The third argument is the custom string being set for the value id.
        /// </summary>
        public virtual void PreSetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string resourceValue)
        {
        }

        public virtual void PostSetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string resourceValue)
        {
        }

        public virtual void PreCreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }

        public virtual void PostCreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }

        /// <summary>
        /// Receives only the library name, the same input GetResourceLibrary takes.
        /// </summary>
        public virtual void PreGetResourceLibrary(string name)
        {
        }

        public virtual void PostGetResourceLibrary(string name)
        {
        }

        public virtual void PreUpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }

        public virtual void PostUpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }

        public virtual void PreDeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }

        public virtual void PostDeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
        }
    }
}
