namespace BrariVan.Core.BOM.ResourceManagement
{
    #region ResourceLibrary

    /// <summary>
    /// A named library of resources; its version rises with each change, which tells caches to reload.
    /// </summary>
    public class ResourceLibrary
    {
        public string Name { get; set; }

        public int Version { get; set; }
    }

    #endregion

    #region Resource

    /// <summary>
    /// One string of a library.
    /// </summary>
    public class Resource
    {
        public ResourceLibrary ResourceLibrary { get; set; }
    }

    #endregion

    #region ResourceValue

    /// <summary>
    /// A resource's text for one culture; its custom string overrides the default.
    /// </summary>
    public class ResourceValue
    {
        public int Id { get; set; }

        public string CustomString { get; set; }

        public Resource Resource { get; set; }
    }

    #endregion
}
