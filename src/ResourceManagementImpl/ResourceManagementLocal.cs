/*
 * Serves resource-management calls in-process: each operation calls the observer's Pre hook,
 * forwards to this wrapper's interceptor, calls the Post hook and traces the time, rethrowing
 * BaseException as is and wrapping any other exception in ResourceManagementException. OnInit has
 * to run before any operation, since it builds the interceptor: it obtains an implementation
 * object through a creation strategy, wraps it in ResourceManagementSecure and hands that to an
 * interceptor from InterceptorHelper. The strategy, implementation class name and instance
 * information are static, set up by the first wrapper and shared by all, and one static lock
 * serialises strategy setup, reinitialisation, register, dispose and release.
 */
using System;
using System.Threading;
using BrariVan.Framework.Component;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;
using BrariVan.Utility.Common.Logging;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.ResourceManagement;
using BrariVan.Core.Configuration;
using System.Diagnostics;
using System.Globalization;
using Stopwatch = BrariVan.Utility.Common.Stopwatch;

namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
    /// <summary>
    /// ResourceManagement implementation wrapper that is used for in-process (local) ResourceManagement components.
    /// </summary>
    [DebuggerNonUserCode()]
    public sealed class ResourceManagementLocal :
        ResourceManagement
    {
        /// <summary>
        /// Read from the deployment spec during the one-time strategy setup and used as the key for
        /// every later GetInstance call.
        /// </summary>
        private static string ImplementationClassName;

        /// <summary>
        /// Built by the first GetInstanceInformation call of any wrapper and shared afterwards.
        /// </summary>
        private static InstanceInformation InstanceInfo;

        private static IInstanceCreationStrategy CreationStrategy;
        private static bool IsCreationStrategyInitialized;
        private static object ObjectLock = new object();

        private bool _disposed;
        private SecurityCredentials _credentials;
        private ResourceManagementInterceptor _interceptor;
        /// <summary>
        /// These two static flags are shared by all wrappers: each is set false once a dispose or
        /// release warning is logged and back to true after the next clean run, so a run of
        /// failures logs a single warning.
        /// </summary>
        private static bool _logOnDisposeError = true;
        private static bool _logOnReleaseError = true;
        private AbstractResourceManagementObserver _observer;
        private string _implementationAssemblyVersion;


        public override AbstractResourceManagementObserver Observer
        {
            get { return _observer; }
            set { _observer = value; }
        }

        /// <summary>
        /// Reports the local machine name; the setter discards any value, as Port's setter does,
        /// and Port always reads -1.
        /// </summary>
        public override string Host
        {
            get { return Environment.MachineName; }
            set { }
        }
        public override int Port
        {
            get { return -1; }
            set {}
        }

        public override InstanceInformation GetInstanceInformation()
        {
            // Once built, the same object is returned to every wrapper, so ImplementationClassName
            // is captured as it stood then; it is still null if no wrapper has been initialised
            // yet.
            if (InstanceInfo == null)
            {
                InstanceInfo =
                    new InstanceInformation("N/A", "ResourceManagement", "Component", 
                                            "N/A", "localhost", "N/A", "N/A", 
                                            ImplementationClassName, ComponentInstanceType.Local.ToString(), ImplementationAssemblyVersion);
            }

            return InstanceInfo;
        }

        private string ImplementationAssemblyVersion
        {
            get
            {
                // Computed from this object by SystemUtility on first use and cached per instance.
                if (_implementationAssemblyVersion == null)
                {
                    _implementationAssemblyVersion = SystemUtility.GetAssemblyVersionAsString(this);
                }
                return _implementationAssemblyVersion;
            }
        }

        /// <summary>
        /// Default constructor for this class
        /// </summary>
        public ResourceManagementLocal()
        {
        }

        /// <summary>
        /// Destructor for this class.
        /// </summary>
        ~ResourceManagementLocal()
        {
            // Dispose(bool) does not look at its flag, so when Dispose was never called the
            // finalizer still runs OnDispose, taking the static lock on the finalizer thread.
            Dispose(false);
        }

        /// <summary>
        /// Order repeated by every operation below: Pre hook, interceptor call, Post hook, trace
        /// out. If the Pre hook or the interceptor throws, the Post hook and TraceOut are skipped.
        /// </summary>
        public override void SetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string resourceValue)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreSetCustomString(securityCredentials, resourceValueId, resourceValue);
                }

                // _interceptor is null before OnInit and after OnDispose; the resulting
                // NullReferenceException is caught and rethrown wrapped in
                // ResourceManagementException.
                _interceptor.SetCustomString(securityCredentials, resourceValueId, resourceValue);
                if (Observer != null)
                {
                    Observer.PostSetCustomString(securityCredentials, resourceValueId, resourceValue);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                // Exceptions of the framework's BaseException type pass through unchanged; only
                // other exception types are wrapped.
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }
        }

        public override void CreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreCreateResourceLibrary(securityCredentials, resourceLibrary);
                }

                _interceptor.CreateResourceLibrary(securityCredentials, resourceLibrary);
                if (Observer != null)
                {
                    Observer.PostCreateResourceLibrary(securityCredentials, resourceLibrary);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }
        }

        public override void DeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreDeleteResourceLibrary(securityCredentials, resourceLibrary);
                }

                _interceptor.DeleteResourceLibrary(securityCredentials, resourceLibrary);
                if (Observer != null)
                {
                    Observer.PostDeleteResourceLibrary(securityCredentials, resourceLibrary);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }
        }

        public override void UpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
        {
            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreUpdateResourceLibrary(securityCredentials, resourceLibrary);
                }

                _interceptor.UpdateResourceLibrary(securityCredentials, resourceLibrary);
                if (Observer != null)
                {
                    Observer.PostUpdateResourceLibrary(securityCredentials, resourceLibrary);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }
        }

        public override ResourceLibrary GetResourceLibrary(string name)
        {
            // Assigned only inside try; every catch path throws, so the return after the block
            // always sees a value.
            ResourceLibrary resourceLibrary;

            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetResourceLibrary(name);
                }

                // The Post hook gets only the name, not the library returned, and runs before the
                // value is handed back.
                resourceLibrary = _interceptor.GetResourceLibrary(name);
                if (Observer != null)
                {
                    Observer.PostGetResourceLibrary(name);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }

            return resourceLibrary;
        }

        public override ResourceSet GetResourceSet(string resourceLibraryName, CultureInfo cultureInfo)
        {
            ResourceSet resourceSet;

            try
            {
                Stopwatch stopwatch = Log.TraceIn(ServiceLoggingCategory);

                if (Observer != null)
                {
                    Observer.PreGetResourceSet(resourceLibraryName, cultureInfo);
                }

                // No culture fallback happens in this wrapper; the culture goes to the interceptor
                // as given.
                resourceSet = _interceptor.GetResourceSet(resourceLibraryName, cultureInfo);
                if (Observer != null)
                {
                    Observer.PostGetResourceSet(resourceLibraryName, cultureInfo);
                }

                Log.TraceOut(ServiceLoggingCategory, stopwatch);
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }

            return resourceSet;
        }

        public override void Dispose()
        {
            this.Dispose(true);
            // Keeps the finalizer from running for an object that has already been disposed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposeManagedResources)
        {
            // A second Dispose call finds _disposed set and does nothing; a direct OnDispose call
            // bypasses this flag.
            if (!_disposed)
            {
                OnDispose();

                _disposed = true;
            }
        }

        public override void OnInit(Object initData)
        {
            // The cast sits outside the try, so initData that is not SecurityCredentials throws
            // InvalidCastException unwrapped; null is accepted and stored as null credentials.
            _credentials = (SecurityCredentials)initData;

            try
            {
                // Any non-framework failure here, such as a strategy class name that cannot be
                // resolved, surfaces as ComponentInitializationError.
                InitializeInterceptorInstance();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex, ErrorCode.ComponentInitializationError, 
                                       new object[] { "ResourceManagementLocal" });
            }
        }

        /// <summary>
        /// Acts only when the shared strategy is already set up and is the singleton strategy;
        /// otherwise it does nothing. The singleton is reinitialised with the credentials stored by
        /// OnInit, not with initData, and exceptions pass through unwrapped.
        /// </summary>
        public override void OnReinit(Object initData)
        {
            ResourceManagementImpl implementationInstance;
            bool componentLocked = false;
            try
            {
                if (IsCreationStrategyInitialized &&
                    CreationStrategy is SingletonInstanceCreationStrategy)
                {
                    // The ref overload sets componentLocked only when the lock is actually taken,
                    // so finally releases it only in that case.
                    Monitor.Enter(ObjectLock, ref componentLocked);
                    implementationInstance = (ResourceManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
                    implementationInstance.OnReinit(this._credentials);
                }
            }
            finally
            {
                if (componentLocked)
                {
                    Monitor.Exit(ObjectLock);
                }
            }
        }

        /// <summary>
        /// Order matters: the implementation is obtained first, which may run the one-time strategy
        /// setup; the interceptor's OnInit then runs before its SecureDelegator is assigned, so
        /// OnInit cannot yet use the delegator set here.
        /// </summary>
        private void InitializeInterceptorInstance()
        {
            ResourceManagementImpl implementationInstance = this.GetImplementationInstance();
            IResourceManagementSecureDelegator implSecureDelegator = new ResourceManagementSecure(implementationInstance);
            _interceptor = InterceptorHelper.GetInterceptorInstance();
            _interceptor.OnInit(_credentials);
            _interceptor.SecureDelegator = implSecureDelegator;
        }

        /// <summary>
        /// Returns an implementation object from the shared creation strategy, running the strategy
        /// setup first if no call has completed it yet.
        /// </summary>
        private ResourceManagementImpl GetImplementationInstance()
        {
            ResourceManagementImpl rmInstance = null;
            // Stays Unknown unless this call performs the setup, and is written to the returned
            // instance's CreationStrategyType either way.
            InstanceCreationStrategyType rmCreationStrategyType = InstanceCreationStrategyType.Unknown;
            bool componentLocked = false;
            try
            {
                // Read without the lock as a fast path; the second check inside the lock stops two
                // threads that both saw false from both doing the setup.
                if (IsCreationStrategyInitialized == false)
                {
                    Monitor.Enter(ObjectLock, ref componentLocked);

                    // check again to ensure that another thread did not get the lock first and did the initialization before we did
                    if (IsCreationStrategyInitialized == false)
                    {
                        ImplementationClassName = ConfigurationManager.DeploymentSpec.ImplementationClass;
                        rmCreationStrategyType = ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

                        ConfigurationSection configurationSection = RampComponentConfiguration.GetComponentFrameworkConfigurationSection();
                        // The parameter name is the enum member's name followed by
                        // InstanceCreationStrategy, so a member named X looks up
                        // XInstanceCreationStrategy and reads its Class attribute as a type name.
                        string strategyClass = configurationSection.GetParameter(Enum.GetName(typeof(InstanceCreationStrategyType),
                              rmCreationStrategyType) + "InstanceCreationStrategy").GetAttribute("Class").Value;

                        // Type.GetType returns null for an unknown name, and CreateInstance then
                        // throws; OnInit turns that into ComponentInitializationError. A throw
                        // anywhere here leaves IsCreationStrategyInitialized false, so the next
                        // call retries.
                        Type rmStrategyType = Type.GetType(strategyClass);
                        CreationStrategy = (IInstanceCreationStrategy)Activator.CreateInstance(rmStrategyType);

                        Log.Debug(ServiceLoggingCategory, "Using " + CreationStrategy + " to obtain instance of ResourceManagementImpl");
                    }

                    if (CreationStrategy == null)
                    {
                        throw new ResourceManagementException(ErrorCode.ComponentInitializationError, new object[] { "ResourceManagement Strategy" });
                    }

                    // For the singleton strategy the shared instance is fetched and initialised
                    // with this wrapper's credentials while the lock is held.
                    if (CreationStrategy is SingletonInstanceCreationStrategy)
                    {
                        rmInstance = (ResourceManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
                        rmInstance.OnInit(this._credentials);
                    }

                    IsCreationStrategyInitialized = true;
                }
            }
            finally
            {
                if (componentLocked)
                {
                    Monitor.Exit(ObjectLock);
                }
            }

            // Reached with null when setup had already been done or the strategy is not singleton.
            // Only the always-create strategy gets OnInit on each fresh instance here; for the
            // singleton strategy and any other strategy, this path calls no OnInit.
            if (rmInstance == null)
            {
                rmInstance = (ResourceManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
                if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
                {
                    rmInstance.OnInit(this._credentials);
                }
            }
            rmInstance.CreationStrategyType = rmCreationStrategyType;
            return rmInstance;
        }

        public override void OnRegister()
        {
            bool componentLocked = false;
            try
            {
                Monitor.Enter(ObjectLock, ref componentLocked);
                // Interceptor registration is serialised through the static lock shared with
                // dispose, release and strategy setup.
                _interceptor.OnRegister();
            }
            catch (BaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ResourceManagementException(ex);
            }
            finally
            {
                if (componentLocked)
                {
                    Monitor.Exit(ObjectLock);
                }
            }
        }

        /// <summary>
        /// Cleans up without throwing: any exception, framework ones included, is caught, and at
        /// most one warning is logged per run of failures. The finally clears the interceptor and
        /// observer even on failure, so any later operation on this wrapper fails.
        /// </summary>
        public override void OnDispose()
        {
            bool componentLocked = false;
            try
            {
                Monitor.Enter(ObjectLock, ref componentLocked);
                if (_interceptor != null)
                {
                    _interceptor.OnDispose();
                }

                _logOnDisposeError = true;
            }
            catch (Exception ex)
            {
                if (_logOnDisposeError == true)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems disposing Local Wrapper. Details: " + ex.Message);
                    _logOnDisposeError = false;
                }
            }
            finally
            {
                _interceptor = null;
                this.Observer = null;
                if (componentLocked)
                {
                    Monitor.Exit(ObjectLock);
                }
            }
        }

        /// <summary>
        /// Same error handling as OnDispose, with its own warning flag, but the interceptor and
        /// observer are kept, so the wrapper stays usable after release.
        /// </summary>
        public override void OnRelease()
        {
            bool componentLocked = false;
            try
            {
                Monitor.Enter(ObjectLock, ref componentLocked);
                if (_interceptor != null)
                {
                    _interceptor.OnRelease();
                }

                _logOnReleaseError = true;
            }
            catch (Exception ex)
            {
                if (_logOnReleaseError == true)
                {
                    Log.Warn(ServiceLoggingCategory, "Problems releasing Local Wrapper. Details: " + ex.Message);
                    _logOnReleaseError = false;
                }
            }
            finally
            {
                if (componentLocked)
                {
                    Monitor.Exit(ObjectLock);
                }
            }
        }
    }
}
