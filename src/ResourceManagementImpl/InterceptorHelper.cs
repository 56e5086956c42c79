/*
 * Decides once per process which interceptor class to use, from the interceptor class name in the
 * deployment spec, and then builds a new interceptor object on every call. The resolved Type and a
 * volatile flag are shared static state, set inside a lock with a second check so that only one
 * thread does the lookup.
 */
using System;
using System.Diagnostics;
using BrariVan.Utility.Common;

namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
    [DebuggerNonUserCode()]
    internal static class InterceptorHelper
    {
        static object _interceptorCreationLock = new object();
        static Type _interceptorClassReflectedType;
        /// <summary>
        /// Volatile, so a thread that reads true outside the lock also sees the Type that was
        /// stored before the flag was set.
        /// </summary>
        static volatile bool _interceptorClassInitialized;


        /// <summary>
        /// Gets an instance of the interceptor to be used. If no interceptor type was configured,
        /// it defaults to ResourceManagementInterceptor.
        /// </summary>
        public static ResourceManagementInterceptor GetInterceptorInstance()
        {
            ResourceManagementInterceptor instance = null;

            if (_interceptorClassInitialized == false)
            {
                lock (_interceptorCreationLock)
                {
                    if (_interceptorClassInitialized == false)
                    {
                        try
                        {
                            string interceptorClassAssemblyString = ResourceManagement.ConfigurationManager.DeploymentSpec.InterceptorClass;

                            if (ValueUtility.IsNotEmptyOrNullString(interceptorClassAssemblyString))
                            {
                                // Type.GetType without throwOnError returns null for an unknown
                                // name, and the next check turns that into an initialization
                                // error.
                                _interceptorClassReflectedType = System.Type.GetType(interceptorClassAssemblyString);
                                
                                if (_interceptorClassReflectedType == null)
                                {
                                    throw new ResourceManagementException(Framework.ErrorHandling.ErrorCode.ComponentInitializationError,
                                                    new object[] { "Service Interceptor type: " + interceptorClassAssemblyString });
                                }
                            }
                        }
                        catch (Framework.ErrorHandling.BaseException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new ResourceManagementException(ex, Framework.ErrorHandling.ErrorCode.ComponentInitializationError, new object[] { "Service Interceptor" });
                        }

                        // Reached only when no exception was thrown, so a failed lookup leaves the
                        // flag false and the next call tries again.
                        _interceptorClassInitialized = true;
                    }
                }
            }

            // no interceptor type found, create instance of the default ResourceManagementInterceptor
            if (_interceptorClassReflectedType != null)
            {
                // Each call yields a fresh object; the configured type needs a public
                // parameterless constructor and must derive from ResourceManagementInterceptor, or
                // the cast fails.
                instance = (ResourceManagementInterceptor)System.Activator.CreateInstance(_interceptorClassReflectedType);
            }
            else
            {
                instance = new ResourceManagementInterceptor();
            }

            return instance;
        }
    }
}
