/*
 * Runs the resource component against a real SQLite database and its on-disk cache, through its
 * public calls only. Tests change the database directly with the Sql helper to show what the
 * component sees, such as changed strings and raised versions. Each test makes its rows through
 * CreateLibrary, which asks the component for the library and then inserts the resource and its
 * value as the host would. Cache files are then checked by name in the cache folder, named by
 * library and culture.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Core.ResourceManagement.ResourceManagementImpl;
using Xunit;

namespace BrariVan.Core.ResourceManagement.Tests
{
    /// <summary>
    /// Each test goes through a ResourceManagementLocal started as the example starts it, on one database made
    /// fresh from the schema file, and uses a resource library of its own.
    /// </summary>
    public class ResourceManagementTests : IDisposable
    {
        private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Cache files here are named library.culture.dat, for example Cached.en-US.dat.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(CacheConfigurationValues.ClientDataCacheRootPath, "ResourceSetCache");

        private readonly SecurityCredentials _credentials = new SecurityCredentials("Tests");
        private readonly ResourceManagementLocal _resourceManagement = new ResourceManagementLocal();

        /// <summary>
        /// Runs once, before the first test: it loads the schema and empties the cache folder.
        /// Otherwise a cache file left by an earlier run could be served for a library of the same
        /// name.
        /// </summary>
        static ResourceManagementTests()
        {
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ResourceManagement.sql")));
            if (Directory.Exists(CacheFolder))
                Directory.Delete(CacheFolder, true);
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own component, started
        /// with OnInit and then OnRegister.
        /// </summary>
        public ResourceManagementTests()
        {
            _resourceManagement.OnInit(_credentials);
            _resourceManagement.OnRegister();
        }

        /// <summary>
        /// xUnit calls this after each test, so each component is disposed before the next test
        /// makes a new one.
        /// </summary>
        public void Dispose()
        {
            _resourceManagement.Dispose();
        }

        #region Start

        [Fact]
        public void StartNamesTheConfiguredImplementationAndAnswersAfterReinitAndRelease()
        {
            Assert.Equal(ResourceManagement.ConfigurationManager.DeploymentSpec.ImplementationClass,
                         _resourceManagement.GetInstanceInformation().ImplementationClass);

            CreateLibrary("Start", "Hello");
            _resourceManagement.OnReinit(_credentials);
            _resourceManagement.OnRelease();

            // Reinit and release must not stop the component from serving a library made before
            // them.
            Assert.Equal("Hello", _resourceManagement.GetResourceSet("Start", English).Values["Text"].StringValue);
        }

        #endregion

        #region GetResourceSet

        [Fact]
        public void GetResourceSetServesTheCacheFileUntilTheDatabaseVersionRises()
        {
            // The first call reads the database and writes the cache file that the next assertion
            // finds.
            int valueId = CreateLibrary("Cached", "Hello");
            Assert.Equal("Hello", _resourceManagement.GetResourceSet("Cached", English).Values["Text"].StringValue);
            Assert.True(File.Exists(Path.Combine(CacheFolder, "Cached.en-US.dat")));

            // The string changes, but VersionCount stays 1, so the cached "Hello" must still be
            // served.
            Sql("update SystemResourceValue set DefaultString = 'Changed' where SystemResourceValueId = " + valueId);
            Assert.Equal("Hello", _resourceManagement.GetResourceSet("Cached", English).Values["Text"].StringValue);

            // Raising the version from 1 to 2 makes the cache stale: the set is read again from
            // the database and gives "Changed" and version 2.
            Sql("update SystemResourceLibrary set VersionCount = 2 where SystemResourceLibraryName = 'Cached'");
            ResourceSet resourceSet = _resourceManagement.GetResourceSet("Cached", English);
            Assert.Equal("Changed", resourceSet.Values["Text"].StringValue);
            Assert.Equal(2, resourceSet.Version);
        }

        [Fact]
        public void GetResourceSetGivesLineBreaksAndSeparatorsBackWholeFromTheCache()
        {
            // The string mixes CRLF, LF, form feed and pipe. Single and the full-string match
            // check that none of them split or cut the value on its way through the cache file.
            CreateLibrary("Lines", "first\r\nsecond\nthird\ffourth|fifth");
            _resourceManagement.GetResourceSet("Lines", English);

            // The first call wrote the cache file; this one reads the set back from it.
            ResourceSet cached = _resourceManagement.GetResourceSet("Lines", English);

            Assert.Single(cached.Values);
            Assert.Equal("first\r\nsecond\nthird\ffourth|fifth", cached.Values["Text"].StringValue);
        }

        [Fact]
        public void GetResourceSetReloadsFromTheDatabaseWhenTheCacheFileIsBroken()
        {
            CreateLibrary("Broken", "Hello");
            _resourceManagement.GetResourceSet("Broken", English);
            // Overwrites the file just cached, so the next call cannot use it and must go back to
            // the database.
            File.WriteAllText(Path.Combine(CacheFolder, "Broken.en-US.dat"), "not a cache file");

            Assert.Equal("Hello", _resourceManagement.GetResourceSet("Broken", English).Values["Text"].StringValue);
        }

        [Fact]
        public void GetResourceSetOfAnUnknownLibraryIsNull()
        {
            // An unknown library gives null here, while GetResourceLibrary throws for an unknown
            // name.
            Assert.Null(_resourceManagement.GetResourceSet("Unknown", English));
        }

        #endregion

        #region SetCustomString

        [Fact]
        public void SetCustomStringOverridesTheStringAndRaisesTheVersion()
        {
            int valueId = CreateLibrary("Custom", "Hello");
            // Fills the cache first, so the "Hi" read below also shows that the cache was
            // refreshed.
            _resourceManagement.GetResourceSet("Custom", English);

            _resourceManagement.SetCustomString(_credentials, valueId, "Hi");

            ResourceSetValue value = _resourceManagement.GetResourceSet("Custom", English).Values["Text"];
            // The custom string wins in StringValue, while DefaultStringValue keeps the stored
            // default.
            Assert.Equal("Hi", value.StringValue);
            Assert.Equal("Hello", value.DefaultStringValue);
            // The version goes from 1 to 2, and that is what makes the cache reload.
            Assert.Equal(2, _resourceManagement.GetResourceLibrary("Custom").Version);
        }

        [Fact]
        public void SetCustomStringOfAnUnknownValueThrows()
        {
            // No inserted value has the id -1.
            Assert.Throws<ResourceValueNotFoundException>(() => _resourceManagement.SetCustomString(_credentials, -1, "Hi"));
        }

        #endregion

        #region Resource libraries

        [Fact]
        public void CreatedResourceLibraryIsFoundByName()
        {
            _resourceManagement.CreateResourceLibrary(_credentials, new ResourceLibrary { Name = "Created", Version = 1 });

            ResourceLibrary resourceLibrary = _resourceManagement.GetResourceLibrary("Created");

            Assert.Equal("Created", resourceLibrary.Name);
            Assert.Equal(1, resourceLibrary.Version);
        }

        [Fact]
        public void GetResourceLibraryOfAnUnknownNameThrows()
        {
            Assert.Throws<ResourceLibraryNotFoundException>(() => _resourceManagement.GetResourceLibrary("Unknown"));
        }

        [Fact]
        public void CreatingAResourceLibraryNameTwiceThrows()
        {
            _resourceManagement.CreateResourceLibrary(_credentials, new ResourceLibrary { Name = "Twice", Version = 1 });

            // Giving a name twice fails with the general ResourceManagementException, not a
            // not-found type.
            Assert.Throws<ResourceManagementException>(
                () => _resourceManagement.CreateResourceLibrary(_credentials, new ResourceLibrary { Name = "Twice", Version = 1 }));
        }

        [Fact]
        public void UpdateResourceLibraryRaisesTheStoredVersion()
        {
            CreateLibrary("Updated", "Hello");

            // Passes back the library just read; the stored version goes from 1 to 2.
            _resourceManagement.UpdateResourceLibrary(_credentials, _resourceManagement.GetResourceLibrary("Updated"));

            Assert.Equal(2, _resourceManagement.GetResourceLibrary("Updated").Version);
        }

        [Fact]
        public void UpdateResourceLibraryOfNullThrows()
        {
            Assert.Throws<ResourceManagementException>(() => _resourceManagement.UpdateResourceLibrary(_credentials, null));
        }

        [Fact]
        public void DeleteResourceLibraryRemovesItsRowsAndCacheFiles()
        {
            int valueId = CreateLibrary("Deleted", "Hello");
            _resourceManagement.GetResourceSet("Deleted", English);
            // Only an en-US value exists, yet de-DE still gets a cache file of its own, giving two
            // files.
            _resourceManagement.GetResourceSet("Deleted", CultureInfo.GetCultureInfo("de-DE"));
            Assert.Equal(2, Directory.GetFiles(CacheFolder, "Deleted.*").Length);

            _resourceManagement.DeleteResourceLibrary(_credentials, _resourceManagement.GetResourceLibrary("Deleted"));

            Assert.Throws<ResourceLibraryNotFoundException>(() => _resourceManagement.GetResourceLibrary("Deleted"));
            // SQLite gives count(*) as a 64-bit integer, hence 0L.
            Assert.Equal(0L, Sql("select count(*) from SystemResourceValue where SystemResourceValueId = " + valueId));
            Assert.Empty(Directory.GetFiles(CacheFolder, "Deleted.*"));
        }

        #endregion

        #region Observer

        /// <summary>
        /// Overrides only the create hooks and records each call in the order it comes.
        /// </summary>
        private sealed class RecordingObserver : AbstractResourceManagementObserver
        {
            public string Calls = string.Empty;

            public override void PreCreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
            {
                Calls += "Pre " + securityCredentials.Name + " " + resourceLibrary.Name + ";";
            }

            public override void PostCreateResourceLibrary(SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary)
            {
                Calls += "Post " + securityCredentials.Name + " " + resourceLibrary.Name + ";";
            }
        }

        [Fact]
        public void ObserverSeesTheCallBeforeAndAfterWithItsArguments()
        {
            RecordingObserver observer = new RecordingObserver();
            _resourceManagement.Observer = observer;

            _resourceManagement.CreateResourceLibrary(_credentials, new ResourceLibrary { Name = "Observed", Version = 1 });

            // Pre comes before Post, and each carries the credentials' name and the library's
            // name.
            Assert.Equal("Pre Tests Observed;Post Tests Observed;", observer.Calls);
        }

        #endregion

        #region Host's part

        /// <summary>
        /// Creates the library through the component and, as the host does, one resource named Text with its
        /// en-US default string; gives the value's id.
        /// </summary>
        private int CreateLibrary(string name, string text)
        {
            // Only the library goes through the component; the resource and its value are inserted
            // directly, as the host would.
            _resourceManagement.CreateResourceLibrary(_credentials, new ResourceLibrary { Name = name, Version = 1 });
            // In one command, the first last_insert_rowid gives the new SystemResource id for the
            // value row, and the closing select gives the value's own id. It comes back from
            // SQLite as a 64-bit integer, hence the conversion.
            return Convert.ToInt32(Sql(
                "insert into SystemResource (SystemResourceLibraryId, SystemResourceName) select SystemResourceLibraryId, 'Text' " +
                "from SystemResourceLibrary where SystemResourceLibraryName = '" + name + "';" +
                "insert into SystemResourceValue (SystemResourceId, CultureName, DefaultString) values (last_insert_rowid(), 'en-US', '" + text + "');" +
                "select last_insert_rowid();"));
        }

        /// <summary>
        /// Uses a connection of its own on the component's Default connection string, outside any
        /// component session. Gives the first column of the first row, or null when no row comes
        /// back.
        /// </summary>
        private static object Sql(string sql)
        {
            // Fully qualified because the class DataAccess shares its name with its namespace.
            using (IDbConnection connection = DataAccessFactory.GetInstance().GetConnection(
                DataAccess.DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Default.ConnectionString))
            {
                connection.Open();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return command.ExecuteScalar();
                }
            }
        }

        #endregion
    }
}
