/*
 * A ResourceSet carries one library's id, name and version together with one culture's strings.
 * Each string is a ResourceSetValue keyed by its resource name and pointing back at the set that
 * owns it. The constructor fixes the header fields for good, and values are added one by one
 * through Add afterwards.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BrariVan.Core.BOM.ResourceManagement
{
    #region ResourceSet

    /// <summary>
    /// A library's strings for one culture, at one version of the library.
    /// </summary>
    public class ResourceSet
    {
        /// <summary>
        /// Keys are resource names under the default string comparer, which is ordinal and
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ResourceSetValue> _values = new Dictionary<string, ResourceSetValue>();

        public ResourceSet(int resourceLibraryId, string cultureName, string resourceLibraryName, int version)
        {
            ResourceLibraryId = resourceLibraryId;
            CultureName = cultureName;
            ResourceLibraryName = resourceLibraryName;
            Version = version;
        }

        public int ResourceLibraryId { get; private set; }

        public string CultureName { get; private set; }

        public string ResourceLibraryName { get; private set; }

        public int Version { get; private set; }

        public CultureInfo CultureInfo
        {
            // Looked up from CultureName on every read; GetCultureInfo returns a read-only culture
            // and throws CultureNotFoundException for a name it does not know.
            get { return CultureInfo.GetCultureInfo(CultureName); }
        }

        /// <summary>
        /// The values keyed by resource name.
        /// </summary>
        public Dictionary<string, ResourceSetValue> Values
        {
            get { return _values; }
        }

        public void Add(ResourceSetValue resourceSetValue)
        {
            // Dictionary.Add throws ArgumentException when the set already holds a value with the
            // same resource name, and ArgumentNullException when the name is null.
            _values.Add(resourceSetValue.ResourceName, resourceSetValue);
        }
    }

    #endregion

    #region ResourceSetValue

    /// <summary>
    /// One string of a <see cref="ResourceSet" />: StringValue is the custom string where one is set, else the default.
    /// </summary>
    public class ResourceSetValue
    {
        public ResourceSetValue(ResourceSet resourceSet, int resourceId, int resourceValueId, string resourceName,
                                string stringValue, string defaultStringValue, string customStringValue)
        {
            ResourceSet = resourceSet;
            ResourceId = resourceId;
            ResourceValueId = resourceValueId;
            ResourceName = resourceName;
            StringValue = stringValue;
            DefaultStringValue = defaultStringValue;
            CustomStringValue = customStringValue;
        }

        public ResourceSet ResourceSet { get; private set; }

        public int ResourceId { get; private set; }

        public int ResourceValueId { get; private set; }

        public string ResourceName { get; private set; }

        public string StringValue { get; private set; }

        public string DefaultStringValue { get; private set; }

        public string CustomStringValue { get; private set; }
    }

    #endregion
}
