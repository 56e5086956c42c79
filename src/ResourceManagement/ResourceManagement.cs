/*
 * ResourceManagement is the abstract face of the component: six data operations on libraries and
 * resource values, plus the lifecycle and address members a host drives. Its static
 * ConfigurationManager reads the ResourceManagement section of the component configuration once,
 * when the class is first initialized. It exposes that section as a DeploymentSpecification
 * holding the implementation class, the instance creation strategy and the interceptor class.
 */
using System;
using System.Globalization;
using BrariVan.Framework.Component;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.Configuration;
using BrariVan.Utility.Common.Logging;

namespace BrariVan.Core.ResourceManagement
{
    #region ResourceManagement

    /// <summary>
    /// The ResourceManagement component: resource libraries and the per-culture resource sets built from them.
    /// </summary>
    public abstract class ResourceManagement : IDisposable
    {
        /// <summary>
        /// One logging category, named ResourceManagement, shared by every subclass.
        /// </summary>
        protected static readonly LoggingCategory ServiceLoggingCategory = new LoggingCategory("ResourceManagement");

        /// <summary>
        /// The component's settings.
        /// </summary>
        public static readonly ResourceManagementConfiguration ConfigurationManager = new ResourceManagementConfiguration();

        #region Operations

        public abstract ResourceSet GetResourceSet(string resourceLibraryName, CultureInfo cultureInfo);

        public abstract void SetCustomString(SecurityCredentials securityCredentials, int resourceValueId, string customString);

        public abstract void CreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        public abstract ResourceLibrary GetResourceLibrary(string name);

        public abstract void UpdateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        public abstract void DeleteResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        #endregion

        #region Component Members

        public abstract AbstractResourceManagementObserver Observer { get; set; }

        public abstract string Host { get; set; }

        public abstract int Port { get; set; }

        public abstract InstanceInformation GetInstanceInformation();

        /// <summary>
        /// OnInit and OnReinit take their init data as object; the example passes a
        /// SecurityCredentials.
        /// </summary>
        public abstract void OnInit(object initData);

        public abstract void OnReinit(object initData);

        public abstract void OnRegister();

        public abstract void OnDispose();

        public abstract void OnRelease();

        public abstract void Dispose();

        #endregion
    }

    #endregion

    #region ResourceManagementConfiguration

    /// <summary>
    /// The ResourceManagement element of the settings file.
    /// </summary>
    public sealed class ResourceManagementConfiguration
    {
        /// <summary>
        /// The section is read as this initializer runs, inside the static initialization of
        /// ResourceManagement. A missing section or a bad attribute therefore surfaces as a
        /// TypeInitializationException on the first use of that class.
        /// </summary>
        private readonly DeploymentSpecification _deploymentSpec =
            new DeploymentSpecification(RampComponentConfiguration.GetSection("ResourceManagement"));

        internal ResourceManagementConfiguration()
        {
        }

        public DeploymentSpecification DeploymentSpec
        {
            get { return _deploymentSpec; }
        }
    }

    public sealed class DeploymentSpecification
    {
        internal DeploymentSpecification(ConfigurationSection section)
        {
            ImplementationClass = section.GetAttribute("ImplementationClass").Value;
            // Enum.Parse matches the attribute text against the member names of
            // InstanceCreationStrategyType case-sensitively, and throws ArgumentException for a
            // name that is not one of them.
            InstanceCreationStrategy = (InstanceCreationStrategyType)Enum.Parse(typeof(InstanceCreationStrategyType),
                                                                                section.GetAttribute("InstanceCreationStrategy").Value);
            InterceptorClass = section.GetAttribute("InterceptorClass").Value;
        }

        public string ImplementationClass { get; private set; }

        public InstanceCreationStrategyType InstanceCreationStrategy { get; private set; }

        /// <summary>
        /// A subclass of <see cref="ResourceManagementInterceptor" />; empty for that class itself.
        /// </summary>
        public string InterceptorClass { get; private set; }
    }

    #endregion
}
