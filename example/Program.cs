// The example plays the host's part (a fresh database and cache, resources put in by SQL)
// and the caller's (each operation of the component once, printing what comes back).
using System;
using System.Data;
using System.Globalization;
using System.IO;
using BrariVan.Core.BOM.ResourceManagement;
using BrariVan.Core.Configuration;
using BrariVan.Core.Credential;
using BrariVan.Core.DataAccess;
using BrariVan.Core.ResourceManagement;
using BrariVan.Core.ResourceManagement.ResourceManagementImpl;

// Builds the schema from ResourceManagement.sql in the program's base directory. The whole script
// goes out as one command text, so the provider must accept several statements in one command.
Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ResourceManagement.sql")));
string cacheFolder = Path.Combine(CacheConfigurationValues.ClientDataCacheRootPath, "ResourceSetCache");
// Deleting the folder with all its files leaves no cache file from an earlier run, so the first
// read below starts without one.
if (Directory.Exists(cacheFolder))
    Directory.Delete(cacheFolder, true);

SecurityCredentials credentials = new SecurityCredentials("Example");
using ResourceManagementLocal resourceManagement = new ResourceManagementLocal();
// OnInit gets the credentials before OnRegister and before any operation. The same object is
// passed again as the caller's credentials for each change below.
resourceManagement.OnInit(credentials);
resourceManagement.OnRegister();
Console.WriteLine("GetInstanceInformation: " + resourceManagement.GetInstanceInformation());

ResourceLibrary library = new ResourceLibrary { Name = "Greetings", Version = 1 };
resourceManagement.CreateResourceLibrary(credentials, library);
Console.WriteLine("CreateResourceLibrary: " + library.Name);

// the host's part: two resources of the new library (id 1), with values in two cultures
Sql("insert into SystemResource (SystemResourceLibraryId, SystemResourceName) values (1, 'Hello'), (1, 'Goodbye');" +
    "insert into SystemResourceValue (SystemResourceId, CultureName, DefaultString) values " +
    "(1, 'en-US', 'Hello!'), (2, 'en-US', 'Goodbye,' || char(13, 10) || 'see you soon.')," +
    "(1, 'de-DE', 'Hallo!'), (2, 'de-DE', 'Auf Wiedersehen,' || char(13, 10) || 'bis bald.');");

CultureInfo english = CultureInfo.GetCultureInfo("en-US");
Print("GetResourceSet (from the database)", resourceManagement.GetResourceSet("Greetings", english));
// The file is looked for as library name, dot, culture name, then .dat, so the en-US read of
// Greetings gives Greetings.en-US.dat.
Console.WriteLine("cache file written: " + File.Exists(Path.Combine(cacheFolder, "Greetings.en-US.dat")));
Print("GetResourceSet (from the cache file)", resourceManagement.GetResourceSet("Greetings", english));
Print("GetResourceSet de-DE", resourceManagement.GetResourceSet("Greetings", CultureInfo.GetCultureInfo("de-DE")));

// Value id 1 means the first value row inserted above, the en-US text of Hello, provided the fresh
// table numbers its rows from 1 in insert order.
resourceManagement.SetCustomString(credentials, 1, "Hi there!");
Console.WriteLine("SetCustomString: value 1 = Hi there!");
Print("GetResourceSet (version raised)", resourceManagement.GetResourceSet("Greetings", english));

library = resourceManagement.GetResourceLibrary("Greetings");
Console.WriteLine("GetResourceLibrary: " + library.Name + " version " + library.Version);
// The object just read goes back unchanged; the next GetResourceLibrary shows which version the
// update left stored.
resourceManagement.UpdateResourceLibrary(credentials, library);
Console.WriteLine("UpdateResourceLibrary: version " + resourceManagement.GetResourceLibrary("Greetings").Version);

try
{
    // An unknown library name is expected to raise ResourceLibraryNotFoundException. No other
    // exception type is caught here, so any other would end the program.
    resourceManagement.GetResourceLibrary("Nowhere");
}
catch (ResourceLibraryNotFoundException e)
{
    Console.WriteLine("GetResourceLibrary Nowhere: " + e.Message);
}
Print("GetResourceSet Nowhere", resourceManagement.GetResourceSet("Nowhere", english));

resourceManagement.DeleteResourceLibrary(credentials, library);
// Directory.GetFiles throws DirectoryNotFoundException when the folder is gone, so this line needs
// the cache folder to still exist after the delete.
Console.WriteLine("DeleteResourceLibrary: cache files left " + Directory.GetFiles(cacheFolder).Length);
Print("GetResourceSet after the delete", resourceManagement.GetResourceSet("Greetings", english));

resourceManagement.OnReinit(credentials);
resourceManagement.OnRelease();
Console.WriteLine("OnReinit, OnRelease: done");

static void Print(string title, ResourceSet resourceSet)
{
    // A null set prints as null, so a read that gives nothing back can still be shown.
    if (resourceSet == null)
    {
        Console.WriteLine(title + ": null");
        return;
    }
    Console.WriteLine(title + ": " + resourceSet.ResourceLibraryName + " " + resourceSet.CultureName + " version " + resourceSet.Version);
    foreach (ResourceSetValue value in resourceSet.Values.Values)
        Console.WriteLine("  " + value.ResourceName + " = " + value.StringValue);
}

// Each call opens its own connection from the default connection string and sets no transaction on
// the command.
static void Sql(string sql)
{
    using IDbConnection connection = DataAccessFactory.GetInstance().GetConnection(
        DataAccess.ConfigurationManager.ConnectionInformationConfiguration.Default.ConnectionString);
    connection.Open();
    using IDbCommand command = connection.CreateCommand();
    command.CommandText = sql;
    command.ExecuteNonQuery();
}
