// Stand-in for the product's component framework (BrariVan.Framework.Component), which can't be had here.
using System;
using System.Collections.Concurrent;

namespace BrariVan.Framework.Component
{
    /// <summary>
    /// Marks the implementation class of a component.
    /// </summary>
    public interface IComponentImpl
    {
    }

    public enum InstanceCreationStrategyType
    {
        Unknown,
        Singleton,
        AlwaysCreate,
        Factory
    }

    public enum ComponentInstanceType
    {
        Local
    }

    /// <summary>
    /// Gives the instance of a class named by its assembly-qualified name.
    /// </summary>
    public interface IInstanceCreationStrategy
    {
        object GetInstance(string className);
    }

    /// <summary>
    /// One instance per class name, created on the first request.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        private static readonly ConcurrentDictionary<string, object> Instances = new ConcurrentDictionary<string, object>();

        public object GetInstance(string className)
        {
            return Instances.GetOrAdd(className, AlwaysCreateInstanceCreationStrategy.Create);
        }
    }

    /// <summary>
    /// A new instance on every request.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        public object GetInstance(string className)
        {
            return Create(className);
        }

        internal static object Create(string className)
        {
            return Activator.CreateInstance(Type.GetType(className, true));
        }
    }

    /// <summary>
    /// What a component instance tells of itself.
    /// </summary>
    public sealed record InstanceInformation(string ApplicationName, string ComponentName, string ComponentType,
                                             string ProcessId, string HostName, string Port, string Uri,
                                             string ImplementationClass, string InstanceType, string Version);
}
