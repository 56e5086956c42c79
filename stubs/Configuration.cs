// Stand-in for the product's configuration (BrariVan.Core.Configuration), which can't be had here:
// it reads ResourceManagement.config.xml from the program's folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrariVan.Core.Configuration
{
    public static class RampComponentConfiguration
    {
        public const string SettingsFileName = "ResourceManagement.config.xml";

        private static readonly XElement Settings = XElement.Load(Path.Combine(AppContext.BaseDirectory, SettingsFileName));

        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            return GetSection("ComponentFramework");
        }

        public static ConfigurationSection GetSection(string name)
        {
            return new ConfigurationSection(Settings.Element(name));
        }
    }

    /// <summary>
    /// An element of the settings file: its attributes, and its Parameter elements by Name.
    /// </summary>
    public sealed class ConfigurationSection
    {
        private readonly XElement _element;

        internal ConfigurationSection(XElement element)
        {
            _element = element;
        }

        public ConfigurationSection GetParameter(string name)
        {
            return new ConfigurationSection(_element.Elements("Parameter").First(p => (string)p.Attribute("Name") == name));
        }

        public XAttribute GetAttribute(string name)
        {
            return _element.Attribute(name);
        }
    }

    public static class CacheConfigurationValues
    {
        /// <summary>
        /// The cache root folder of the settings, taken from the program's folder where it is relative.
        /// </summary>
        public static string ClientDataCacheRootPath
        {
            get
            {
                string path = RampComponentConfiguration.GetSection("Cache").GetAttribute("ClientDataCacheRootPath").Value;
                return Path.Combine(AppContext.BaseDirectory, path);
            }
        }
    }
}
