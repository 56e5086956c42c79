using System;
using System.Text;
using System.IO;
using System.Globalization;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.Configuration;

namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
    /// <summary>
    /// Data access object for disk-based caching of <see cref="ResourceSet" /> objects.
    /// </summary>
    internal class ResourceSetCacheDAO
    {
        /// <summary>
        /// Cache files live in this folder under the configured client data cache root, one file
        /// per library and culture.
        /// </summary>
        private const string CacheDirectoryName = "ResourceSetCache";

        private const string FileNameInternalDelimiter = ".";

        private const string FileNameExtension = "dat";

        /// <summary>
        /// Serializes Get, GetVersion, Persist and DeleteFor on this instance, so a read never
        /// meets a file this instance is halfway through writing.
        /// </summary>
        private object cacheLock = new object();

        #region Singleton Support

        private static ResourceSetCacheDAO _instance;

        /// <summary>
        /// The cache folder is resolved once, here, so a later change to the configured root is not
        /// picked up by this instance.
        /// </summary>
        private ResourceSetCacheDAO()
        {
            _cachePath = GetCachePath();
        }

        public static ResourceSetCacheDAO Instance()
        {
            if (_instance == null)
                _instance = new ResourceSetCacheDAO();
            return _instance;
        }

        #endregion

        /// <summary>
        /// Gets or sets the file system location at which the <see cref="ResourceSet" /> data is cached.
        /// </summary>
        private string _cachePath;

        /// <summary>
        /// Gets a <see cref="ResourceSet" /> that was previously cached.
        /// </summary>
        /// <param name="resourceLibraryName">The <see cref="ResourceSet" />'s <see cref="ResourceLibrary" /> name.</param>
        /// <param name="cultureInfo">The <see cref="ResourceSet" />'s <see cref="CultureInfo" /></param>
        /// <returns>The requested <see cref="ResourceSet" />.  May return null if the requested <see cref="ResourceSet" /> was not cached.</returns>
        public ResourceSet Get(string resourceLibraryName, CultureInfo cultureInfo)
        {
            // Returns null when no file exists; errors while reading an existing file propagate to
            // the caller.
            ResourceSet resourceSet = null;

            lock (cacheLock)
            {
                string filePath = GetFilePath(resourceLibraryName, cultureInfo);

                if (File.Exists(filePath))
                    resourceSet = Get(filePath);
            }

            return resourceSet;
        }

        public int GetVersion(string resourceLibraryName, CultureInfo cultureInfo)
        {
            // 0 means no file is cached for this library and culture.
            int version = 0;

            lock (cacheLock)
            {
                string filePath = GetFilePath(resourceLibraryName, cultureInfo);
                if (File.Exists(filePath))
                    version = GetVersion(filePath);
            }

            return version;
        }

        /// <summary>
        /// Persists the supplied ResourceSet into the cache.
        /// </summary>
        /// <param name="resourceSet">The ResourceSet to cached</param>
        public void Persist(ResourceSet resourceSet)
        {
            lock (cacheLock)
            {
                // The folder is created on first write only; reads need no folder, since
                // File.Exists is false without it.
                if (!Directory.Exists(_cachePath))
                    Directory.CreateDirectory(_cachePath);

                string filePath = GetFilePath(resourceSet);
                Persist(resourceSet, filePath);
            }
        }

        /// <summary>
        /// Deletes all ResourceSets in the cache associated with the supplied library cache.
        /// </summary>
        /// <param name="resourceLibraryName"></param>
        public void DeleteFor(string resourceLibraryName)
        {
            lock (cacheLock)
            {
                // Without the folder nothing is cached, and Directory.GetFiles would throw
                // DirectoryNotFoundException.
                if (Directory.Exists(_cachePath))
                {
                    string[] filesToBeDeleted = GetFilesToBeDeleted(resourceLibraryName);
                    foreach (string filePath in filesToBeDeleted)
                        Delete(filePath);
                }
            }
        }

        private void Delete(string filePath)
        {
            // The first failed delete ends the loop in DeleteFor, leaving the remaining files in
            // place.
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                ErrorCode errorCode = ResourceManagementErrorCode.ResourceManagementDeleteFromCacheFailed;
                throw new ResourceManagementException(e, errorCode, filePath);
            }
        }

        /// <summary>
        /// Gets all cache files in the cache associated with the supplied <see cref="ResourceLibrary" />.
        /// </summary>
        /// <param name="resourceLibraryName">The <see cref="ResourceLibrary" /> name to search on.</param>
        /// <returns>String array of fully qualified file paths.</returns>
        private string[] GetFilesToBeDeleted(string resourceLibraryName)
        {
            // For "Strings" this is "Strings*.dat", which also matches the files of any library
            // whose name begins with "Strings".
            string filter = resourceLibraryName + "*." + FileNameExtension;
            return Directory.GetFiles(_cachePath, filter);
        }

        private void Persist(ResourceSet resourceSet, string filePath)
        {
            ResourceSetSerialization.Save(filePath, resourceSet);
        }

        private ResourceSet Get(string filePath)
        {
            return ResourceSetSerialization.Load(filePath);
        }

        private int GetVersion(string filePath)
        {
            return ResourceSetSerialization.GetVersion(filePath);
        }

        private string GetFilePath(string resourceLibraryName, CultureInfo cultureInfo)
        {
            StringBuilder fileNameBuilder = new StringBuilder();
            // For library "Strings" and culture en-US this gives "Strings.en-US.dat"; the culture
            // is appended through its ToString, which yields its name.
            fileNameBuilder.Append(resourceLibraryName).Append(FileNameInternalDelimiter).Append(cultureInfo).Append(FileNameInternalDelimiter).Append(FileNameExtension);

            string fileName = fileNameBuilder.ToString();
            string filePath = Path.Combine(_cachePath, fileName);

            return filePath;
        }

        private string GetFilePath(ResourceSet resourceSet)
        {
            string resourceLibraryName = resourceSet.ResourceLibraryName;
            CultureInfo cultureInfo = resourceSet.CultureInfo;

            string filePath = GetFilePath(resourceLibraryName, cultureInfo);
            return filePath;
        }

        private string GetCachePath()
        {
            string rootClientDataCachePath = CacheConfigurationValues.ClientDataCacheRootPath;
            string cachePath = Path.Combine(rootClientDataCachePath, CacheDirectoryName);

            return cachePath;
        }
    }
}
