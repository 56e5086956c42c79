/*
 * Serves localized resource sets and edits resource libraries and custom strings, each operation
 * running in its own database session. A resource-set read compares the version stored in the disk
 * cache with the library version read from the database. It reloads from the database only when
 * the database is ahead, and otherwise falls back to the cached copy. Write operations open a
 * DataAccess, open a session under the supplied credentials, act through shared DAO singletons,
 * flush, and close the session in a finally block. ResourceManagementSecure wraps each data call:
 * it stores the caller's credentials against the current thread id beforehand and removes them
 * afterwards, even on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;

using BrariVan.Framework.ErrorHandling;
using BrariVan.Framework.Component;

using BrariVan.Core.Credential;
using BrariVan.Core.Security;
using BrariVan.Core.DataAccess;
using BrariVan.Core.DAO;
using BrariVan.Core.DAO.ResourceManagement;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.Configuration;

using BrariVan.Utility.Encryption;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
	#region ResourceManagementImpl

	/// <summary>
	/// Component implementation holding no per-request state apart from the thread-keyed
	/// credentials map and the lazily created component credentials.
	/// </summary>
	internal sealed class ResourceManagementImpl
		: ResourceManagement, IComponentImpl
	{
        #region Properties and Members

        /// <summary>
        /// All DAO fields hold process-wide singletons, so every instance of this class shares the
        /// same cache and database helpers.
        /// </summary>
        private ResourceSetDAOProxy _resourceSetDAOProxy = ResourceSetDAOProxy.Instance();
        private ResourceValueDAO _resourceValueDAO = ResourceValueDAO.Instance();
        private ResourceLibraryDAO _resourceLibraryDAO = ResourceLibraryDAO.Instance();
        private ResourceSetCacheDAO _resourceSetCacheDAO = ResourceSetCacheDAO.Instance();

        /// <summary>
        /// Only OnInit and OnReinit touch this flag; no data operation checks it.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Read by ResourceManagementSecure.Dispose to decide whether OnDispose should run.
        /// </summary>
        private InstanceCreationStrategyType _creationStrategyType;
        private AbstractResourceManagementObserver _observer;

        /// <summary>
        /// Filled on the first call to GetComponentCredentials and reused afterwards.
        /// </summary>
        private SecurityCredentials _generatedComponentCredentials;

        // this dictionary contains security credential mappings of the form { thread identifier, credentials }
        private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();
        /// <summary>
        /// Guards every read and write of ThreadingContextMap, because Dictionary is not safe for
        /// concurrent access.
        /// </summary>
        private object ContextMapLock = new object();

        #endregion

        /// <summary>
        /// Does not throw for cache or database failures, since GetUpToDateResourceSet logs them,
        /// so callers must handle a null result.
        /// </summary>
        public override ResourceSet GetResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
            return GetUpToDateResourceSet(resourceLibraryName, cultureInfo);
        }

        /// <summary>
        /// Each public operation creates a DataAccess, disposes it through using, and hands it to
        /// the private overload of the same name.
        /// </summary>
        public override void SetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string customString)
        {
            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                SetCustomString(securityCredentials, resourceValueId, customString, da);
            }
        }

        public override void CreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                CreateResourceLibrary(securityCredentials, resourceLibrary, da);
            }
        }

        public override void DeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                DeleteResourceLibrary(securityCredentials, resourceLibrary, da);
            }
        }

        public override ResourceLibrary GetResourceLibrary(string name)
        {
            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                return GetResourceLibrary(name, da);
            }
        }

        /// <summary>
        /// The null check must come before the increment, which would otherwise dereference null.
        /// The caller's object is changed in place (Version 4 is saved as 5) and keeps the new
        /// value even if the update then fails.
        /// </summary>
        public override void UpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            if (resourceLibrary == null)
                throw new ArgumentNullException("resourceLibrary");

            resourceLibrary.Version++;

            using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
            {
                UpdateResourceLibrary(securityCredentials, resourceLibrary, da);
            }
        }

        #region Private Methods

        /// <summary>
        /// Decides between the database and the disk cache by version, and returns null when
        /// neither path yields a set.
        /// </summary>
        private ResourceSet GetUpToDateResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
            ResourceSet resourceSet = null;

            try
            {
                // The proxy returns 0 when no cache file exists or the cache cannot be read.
                int cachedResourceSetVersion = _resourceSetDAOProxy.GetResourceSetVersionFromCache(resourceLibraryName, cultureInfo);
                // The proxy returns -1 when no library row matches, so an unknown library never
                // triggers a database reload.
                int dbResourceSetVersion = _resourceSetDAOProxy.GetResourceLibraryVersionFromDatabase(resourceLibraryName);

                // Example: cached 3 and database 5 reloads. With no cache file, 0 against 1 also
                // reloads. Equal versions, or a database value of -1, skip straight to the cache.
                if (dbResourceSetVersion > cachedResourceSetVersion)
                {
                    try
                    {
                        // The session uses the component's own credentials, not the caller's, so
                        // this read does not depend on who is asking.
                        SecurityCredentials credentials = GetComponentCredentials();
                        using (DataAccess.DataAccess da = DataAccessFactory.GetInstance())
                        {
                            DBSession dbSession = da.OpenSession(credentials);

                            try
                            {
                                resourceSet = _resourceSetDAOProxy.GetUpToDateResourceSet(dbSession, cultureInfo, resourceLibraryName);
                            }
                            finally
                            {
                                // Closing in finally keeps the session from leaking when the load
                                // throws.
                                da.CloseSession(dbSession, false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not load updated Resource Set from database. Reason {0}. Defaulting to use cached value.", e.Message);
                        // Resetting to null makes the cache lookup below act as the fallback.
                        resourceSet = null;
                    }
                }

                // Reached both when no reload was needed and when the reload failed. A missing
                // cache file leaves the result null.
                if (resourceSet == null)
                    resourceSet = _resourceSetDAOProxy.GetResourceSetFromCache(resourceLibraryName, cultureInfo);
            }
            catch (Exception e)
            {
                // An exception from the database version query lands here before any cache lookup,
                // so null is returned in that case.
                Log.Error(e, "Could not load Resource Set information.");
            }

            return resourceSet;
        }

        /// <summary>
        /// Order matters: load the value, set its custom string, bump the owning library's version,
        /// then flush both pending updates in the same session.
        /// </summary>
        private void SetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string customString, DataAccess.DataAccess dataAccess)
        {
            DBSession dbSession = dataAccess.OpenSession(securityCredentials);

            try
            {
                ResourceValue resourceValue = null;
                try
                {
                    resourceValue = _resourceValueDAO.Retrieve(dbSession, resourceValueId);
                }
                catch (ObjectNotFoundException e)
                {
                    // Translates the DAO's not-found error into one that carries the requested id.
                    throw new ResourceValueNotFoundException(e, resourceValueId);
                }

                UpdateResourceValue(dbSession, resourceValue, customString);

                // Walks from the value to its resource and then to the library, whose version must
                // change so the edit counts as a new library version.
                string resourceLibraryName = resourceValue.Resource.ResourceLibrary.Name;
                IncrementResourceLibraryVersion(dbSession, resourceLibraryName);

                dataAccess.Flush(dbSession);
            }
            finally
            {
                dataAccess.CloseSession(dbSession, false);
            }
        }

        /// <summary>
        /// A plain create under the caller's credentials, flushed before the session closes.
        /// </summary>
        private void CreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary, DataAccess.DataAccess dataAccess)
        {
            DBSession dbSession = dataAccess.OpenSession(securityCredentials);

            try
            {
                _resourceLibraryDAO.Create(dbSession, resourceLibrary);

                dataAccess.Flush(dbSession);
            }
            finally
            {
                dataAccess.CloseSession(dbSession, false);
            }
        }

        private void DeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary, DataAccess.DataAccess dataAccess)
        {
            DBSession dbSession = dataAccess.OpenSession(securityCredentials);

            try
            {
                // Cached files are removed before the database delete. If removing a file throws,
                // the library row is left untouched.
                _resourceSetCacheDAO.DeleteFor(resourceLibrary.Name);

                _resourceLibraryDAO.Delete(dbSession, resourceLibrary);

                dataAccess.Flush(dbSession);
            }
            finally
            {
                dataAccess.CloseSession(dbSession, false);
            }
        }

        /// <summary>
        /// Read-only, so no flush. It uses component credentials instead of any caller credentials.
        /// </summary>
        private ResourceLibrary GetResourceLibrary(string name, DataAccess.DataAccess dataAccess)
        {
            SecurityCredentials credentials = GetComponentCredentials();
            DBSession dbSession = dataAccess.OpenSession(credentials);

            try
            {
                ResourceLibrary resourceLibrary = null;

                try
                {
                    resourceLibrary = _resourceLibraryDAO.Get(dbSession, name);
                }
                catch (ObjectNotFoundException e)
                {
                    throw new ResourceLibraryNotFoundException(e, name);
                }

                return resourceLibrary;
            }
            finally
            {
                dataAccess.CloseSession(dbSession, false);
            }
        }

        private void UpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary, DataAccess.DataAccess dataAccess)
        {
            DBSession dbSession = dataAccess.OpenSession(securityCredentials);

            try
            {
                _resourceLibraryDAO.Update(dbSession, resourceLibrary);

                dataAccess.Flush(dbSession);
            }
            finally
            {
                dataAccess.CloseSession(dbSession, false);
            }
        }

        /// <summary>
        /// Runs inside the caller's session and leaves flushing to the caller. Example: Version 7
        /// is updated to 8.
        /// </summary>
        private void IncrementResourceLibraryVersion(DBSession dbSession, string resourceLibraryName)
        {
            ResourceLibrary resourceLibrary = null;
            try
            {
                resourceLibrary = _resourceLibraryDAO.Get(dbSession, resourceLibraryName);
            }
            catch (ObjectNotFoundException e)
            {
                throw new ResourceLibraryNotFoundException(e, resourceLibraryName);
            }

            resourceLibrary.Version++;
            _resourceLibraryDAO.Update(dbSession, resourceLibrary);
        }

        /// <summary>
        /// Only stages the change in the session; SetCustomString flushes it.
        /// </summary>
        private void UpdateResourceValue(DBSession dbSession, ResourceValue resourceValue, string customString)
        {
            resourceValue.CustomString = customString;
            _resourceValueDAO.Update(dbSession, resourceValue);
        }

        #endregion

        #region IComponentImpl Members

        /// <summary>
        /// Idempotent: a second call returns early, and the only work is setting the flag.
        /// </summary>
        public override void OnInit(object initData)
        {
            if (_isInitialized)
                return;

            _isInitialized = true;
        }

        public override void OnRegister()
        {
            // nothing to do
        }

        public override void OnDispose()
        {
            // nothing to do
        }

        public override void OnRelease()
        {
            // nothing to do
        }

		public InstanceCreationStrategyType CreationStrategyType
		{
            get
            {
                return _creationStrategyType;
            }

            internal set
            {
                _creationStrategyType = value;
            }
		}

		/// <summary>
		/// Clearing the flag first is what lets OnInit run again instead of returning early.
		/// </summary>
		public override void OnReinit(object initData)
		{
            Log.InfoForce(ServiceLoggingCategory, "Reinitializing ResourceManagement Service...");

			_isInitialized = false;
			OnInit(initData);
		}

		/// <summary>
		/// Stored and returned only; nothing shown here notifies it.
		/// </summary>
		public override AbstractResourceManagementObserver Observer
		{
			[ DebuggerNonUserCode ]
			get
			{
				return _observer;
			}

			[ DebuggerNonUserCode ]
			set
			{
				_observer = value;
			}
		}

		/// <summary>
		/// Fixed placeholder; assignments are ignored.
		/// </summary>
		public override string Host
		{
			[ DebuggerNonUserCode ]
			get
			{
				return "N/A";
			}
			[ DebuggerNonUserCode ]
			set
			{
				// does nothing
			}
		}

		/// <summary>
		/// Always reports -1; assignments are ignored.
		/// </summary>
		[ DebuggerNonUserCode ]
		public override int Port
		{
			get
			{
				return -1;
			}
			set
			{
				// does nothing
			}
		}

        #endregion

        #region Credentials Support

		/// <summary>
		/// The first call authenticates the component through Security and stores the result, and
		/// later calls return the stored credentials without authenticating again.
		/// </summary>
		[DebuggerNonUserCode]
		internal SecurityCredentials GetComponentCredentials()
		{
            if (_generatedComponentCredentials != null)
                return _generatedComponentCredentials;

            ComponentName componentName = CreateComponentName();
            using (Security.Security security = SecurityFactory.GetInstance())
            {
                _generatedComponentCredentials = security.Authenticate(componentName);
            }

			return _generatedComponentCredentials;
		}

        /// <summary>
        /// Gets the <code>ClientCredentials</code> on the current thread's context
        /// map, <code>ThreadingContextMap</code>. Throws <code>CredentialsNotInContextException</code>
        /// if no <code>ClientCredentials</code> are found.
        /// This function is used to retrieve credentials returned at login that
        /// have been set on the current thread.
        /// </summary>
        /// <returns>The <code>ClientCredentials</code> on the current thread.</returns>
		[DebuggerNonUserCode]
		internal SecurityCredentials GetClientCredentialsFromContext()
		{
            lock (ContextMapLock)
            {
                // Entries are keyed by the managed thread id, so credentials stored on one thread
                // are invisible to any other.
                int currentThreadId = SystemUtility.CurrentThreadId;
                if (ThreadingContextMap.ContainsKey(currentThreadId))
                    return ThreadingContextMap[currentThreadId];
                else
                {
                    ErrorCode errorCode = CredentialsErrorCode.NoCredentialsInContext;
                    throw new CredentialsNotInContextException(errorCode);
                }
            }
		}

		/// <summary>
		/// Associates the credentials <code>SecurityCredentials</code>
		/// with the current thread.
		/// Note that this function is only called internally at login.
		/// </summary>
		/// <param name="credentials">The credentials to associate with the current thread.</param>
		[DebuggerNonUserCode]
		internal void SetClientCredentialsInContext(SecurityCredentials credentials)
		{
            lock (ContextMapLock)
            {
                int currentThreadId = SystemUtility.CurrentThreadId;
                // Any earlier entry for this thread is replaced, so the most recent login on a
                // thread wins.
                if (ThreadingContextMap.ContainsKey(currentThreadId))
                    ThreadingContextMap.Remove(currentThreadId);
                ThreadingContextMap[currentThreadId] = credentials;
            }
		}

        /// <summary>
        /// Removes the credentials <code>SecurityCredentials</code>
        /// associated with the current thread in <code>ThreadingContextMap.</code>
        /// This function is called at every exit point of every
        /// <code>ResourceManagement</code> function. It ensures that
        /// the credentials associations are cleaned up when a thread exits.
        /// </summary>
		[DebuggerNonUserCode]
		internal void RemoveClientCredentialsFromContext()
		{
            lock (ContextMapLock)
            {
                int currentThreadId = SystemUtility.CurrentThreadId;
                // Calling this when nothing is stored is a harmless no-op.
                if (ThreadingContextMap.ContainsKey(currentThreadId))
                    ThreadingContextMap.Remove(currentThreadId);
            }
		}

        /// <summary>
        /// Generates the <code>ComponentName</code> object for this
        /// component. The password is programatically generated
        /// to avoid hard coded values.
        /// </summary>
        /// <returns>The ComponentName to be used for authentication</returns>
		[DebuggerNonUserCode]
		ComponentName CreateComponentName()
		{
            // The same name is both the identity sent to Authenticate and the input from which the
            // password is derived.
            string componentName = "ResourceManagement";

            string componentPassword = ComponentEncryption.CreateComponentPassword(componentName); 

			return new ComponentName(componentName, componentPassword);
		}

        #endregion

        /// <summary>
        /// No instance information is provided; callers receive null.
        /// </summary>
        public override InstanceInformation GetInstanceInformation() { return null; }
        public override void Dispose() { }
    }

	#endregion

	#region ResourceManagementSecure

    /// <summary>
    /// Delegator that brackets each data call with thread-context credential setup and cleanup
    /// around the shared implementation.
    /// </summary>
    [DebuggerNonUserCode]
	internal sealed class ResourceManagementSecure
		: IResourceManagementSecureDelegator
	{
		/// <summary>
		/// The wrapper does not create the implementation; it receives it and releases its
		/// reference in Dispose.
		/// </summary>
		internal ResourceManagementSecure(ResourceManagementImpl impl)
		{
			this.impl = impl;
		}

        /// <summary>
        /// The first credentials go into the thread context. The second are the ones the
        /// implementation opens its database session with.
        /// </summary>
        [DebuggerNonUserCode]
        public void SetCustomString(SecurityCredentials credentials, SecurityCredentials securityCredentials, int resourceValueId, string resourceValue)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.SetCustomString(securityCredentials, resourceValueId, resourceValue);
            }
            finally
            {
                // Runs even when the call throws, so a pooled thread never keeps stale credentials
                // into its next call.
                impl.RemoveClientCredentialsFromContext();
            }
        }

        [DebuggerNonUserCode]
        public void CreateResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.CreateResourceLibrary(securityCredentials, resourceLibrary);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        [DebuggerNonUserCode]
        public void DeleteResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.DeleteResourceLibrary(securityCredentials, resourceLibrary);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        [DebuggerNonUserCode]
        public void UpdateResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                impl.UpdateResourceLibrary(securityCredentials, resourceLibrary);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

		/// <summary>
		/// Only context credentials are taken here, because the implementation opens its session
		/// with component credentials.
		/// </summary>
		[DebuggerNonUserCode]
		public ResourceLibrary GetResourceLibrary(SecurityCredentials credentials, string name)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				return impl.GetResourceLibrary(name);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode]
		public ResourceSet GetResourceSet(SecurityCredentials credentials, string resourceLibraryName, CultureInfo cultureInfo)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				return impl.GetResourceSet(resourceLibraryName, cultureInfo);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}
		
		public InstanceInformation GetInstanceInformation()
		{
		 	return impl.GetInstanceInformation();
		}

		/// <summary>
		/// The implementation is disposed only when it was created by the factory strategy. Nulling
		/// the reference makes repeated Dispose calls, and the guarded lifecycle calls, do nothing.
		/// </summary>
		public void Dispose()
		{
			if ( impl != null )
			{
				if ( impl.CreationStrategyType == InstanceCreationStrategyType.Factory )
				{
					impl.OnDispose();
				}

				impl = null;
			}
		}

		public void OnInit(object initData)
		{
			// nothing to do
		}

		/// <summary>
		/// Forwards reinitialization only while the implementation is still attached.
		/// </summary>
		public void OnReinit(object initData)
		{
			if ( impl != null )
			{
				impl.OnReinit(initData);
			}
		}

		public void OnRegister()
		{
			if ( impl != null )
			{
				impl.OnRegister();
			}
		}

		/// <summary>
		/// Disposal and release are handled separately: OnDispose detaches the implementation,
		/// while OnRelease only forwards.
		/// </summary>
		public void OnDispose()
		{
			// engine requires our dispose() for remotable objects
			Dispose();
		}

		public void OnRelease()
		{
			if ( impl != null )
			{
				impl.OnRelease();
			}
		}

		/// <summary>
		/// Set by the constructor and cleared by Dispose.
		/// </summary>
		private ResourceManagementImpl impl;
	}

	#endregion
}
