// Stand-in for the product's credentials and security (BrariVan.Core.Credential, BrariVan.Core.Security), which can't be had here.
// Sign-in is not rebuilt: Authenticate hands out credentials for the name it is given.
using System;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Core.Credential;

namespace BrariVan.Core.Credential
{
    public sealed record SecurityCredentials(string Name);

    public sealed record ComponentName(string Name, string Password);

    public static class CredentialsErrorCode
    {
        public static readonly ErrorCode NoCredentialsInContext = new ErrorCode(2001, "No credentials in the current thread's context.");
    }

    public class CredentialsNotInContextException : BaseException
    {
        public CredentialsNotInContextException(ErrorCode errorCode)
            : base(errorCode, null)
        {
        }
    }
}

namespace BrariVan.Core.Security
{
    public class Security : IDisposable
    {
        public SecurityCredentials Authenticate(ComponentName componentName)
        {
            return new SecurityCredentials(componentName.Name);
        }

        public void Dispose()
        {
        }
    }

    public static class SecurityFactory
    {
        public static Security GetInstance()
        {
            return new Security();
        }
    }
}
