/*
 * ResourceManagementInterceptor forwards each operation to its SecureDelegator, putting the
 * credentials stored by OnInit in front of the arguments. The delegator has to be assigned and
 * OnInit called before any operation. Otherwise a call fails on a null delegator or passes null
 * credentials on. Changes carry both the stored credentials and the caller's, reads carry only the
 * stored ones, and lifecycle calls pass straight through.
 */
using System.Globalization;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.ResourceManagement;

namespace BrariVan.Core.ResourceManagement
{
    /// <summary>
    /// Stands between the local wrapper and the implementation: it hands each call on to the secure delegator
    /// with the credentials the component was started with. A configured InterceptorClass overrides what it intercepts.
    /// </summary>
    public class ResourceManagementInterceptor
    {
        /// <summary>
        /// Set only by OnInit and used by every forwarded operation; a second OnInit replaces it
        /// for all later calls.
        /// </summary>
        private SecurityCredentials _credentials;
        private IResourceManagementSecureDelegator _secureDelegator;

        public IResourceManagementSecureDelegator SecureDelegator
        {
            get { return _secureDelegator; }
            set { _secureDelegator = value; }
        }

        public virtual void OnInit(SecurityCredentials credentials)
        {
            _credentials = credentials;
        }

        public virtual ResourceSet GetResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
            return _secureDelegator.GetResourceSet(_credentials, resourceLibraryName, cultureInfo);
        }

        public virtual void SetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string resourceValue)
        {
            // The stored credentials go first and the caller's second, matching the parameter
            // order of the delegator interface.
            _secureDelegator.SetCustomString(_credentials, securityCredentials, resourceValueId, resourceValue);
        }

        public virtual void CreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            _secureDelegator.CreateResourceLibrary(_credentials, securityCredentials, resourceLibrary);
        }

        public virtual ResourceLibrary GetResourceLibrary(string name)
        {
            return _secureDelegator.GetResourceLibrary(_credentials, name);
        }

        public virtual void UpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            _secureDelegator.UpdateResourceLibrary(_credentials, securityCredentials, resourceLibrary);
        }

        public virtual void DeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            _secureDelegator.DeleteResourceLibrary(_credentials, securityCredentials, resourceLibrary);
        }

        /// <summary>
        /// OnRegister, OnDispose and OnRelease take no credentials and reach the delegator
        /// unchanged.
        /// </summary>
        public virtual void OnRegister()
        {
            _secureDelegator.OnRegister();
        }

        public virtual void OnDispose()
        {
            _secureDelegator.OnDispose();
        }

        public virtual void OnRelease()
        {
            _secureDelegator.OnRelease();
        }
    }
}
