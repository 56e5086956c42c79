/*
 * IResourceManagementSecureDelegator mirrors the ResourceManagement operations with one extra
 * first parameter, the credentials the interceptor holds. Operations that change data also take
 * the caller's credentials second, while reads take only the first. Lifecycle calls carry no
 * credentials, and the interface has no OnInit or OnReinit.
 */
using System.Globalization;
using BrariVan.Core.Credential;
using BrariVan.Core.BOM.ResourceManagement;

namespace BrariVan.Core.ResourceManagement
{
    /// <summary>
    /// The implementation as the interceptor calls it: each operation with the caller's credentials first.
    /// </summary>
    public interface IResourceManagementSecureDelegator
    {
        ResourceSet GetResourceSet(SecurityCredentials credentials, string resourceLibraryName, CultureInfo cultureInfo);

        void SetCustomString(SecurityCredentials credentials, SecurityCredentials securityCredentials, int resourceValueId, string resourceValue);

        void CreateResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        ResourceLibrary GetResourceLibrary(SecurityCredentials credentials, string name);

        void UpdateResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        void DeleteResourceLibrary(SecurityCredentials credentials, SecurityCredentials securityCredentials, ResourceLibrary resourceLibrary);

        void OnRegister();

        void OnDispose();

        void OnRelease();
    }
}
