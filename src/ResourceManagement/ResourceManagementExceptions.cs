/*
 * Four error codes, 3001 to 3004, each with a message format whose {0} takes one argument, back a
 * small exception hierarchy on BaseException. ResourceManagementException either wraps a failure
 * or raises a code directly. The two not-found subclasses fill {0} with the library name or the
 * value id.
 */
using System;
using BrariVan.Framework.ErrorHandling;

namespace BrariVan.Core.ResourceManagement
{
    public static class ResourceManagementErrorCode
    {
        public static readonly ErrorCode ResourceManagementFailed = new ErrorCode(3001, "ResourceManagement failed: {0}");
        public static readonly ErrorCode ResourceLibraryNotFound = new ErrorCode(3002, "Resource library '{0}' was not found.");
        public static readonly ErrorCode ResourceValueNotFound = new ErrorCode(3003, "Resource value {0} was not found.");
        /// <summary>
        /// {0} takes the path of the cache file that could not be removed.
        /// </summary>
        public static readonly ErrorCode ResourceManagementDeleteFromCacheFailed = new ErrorCode(3004, "Could not delete the cache file '{0}'.");
    }

    public class ResourceManagementException : BaseException
    {
        /// <summary>
        /// Uses the inner exception's message as the {0} of code 3001, so innerException must not
        /// be null.
        /// </summary>
        public ResourceManagementException(Exception innerException)
            : base(ResourceManagementErrorCode.ResourceManagementFailed, innerException, innerException.Message)
        {
        }

        /// <summary>
        /// Passes null as the inner exception, for errors raised without an underlying failure.
        /// </summary>
        public ResourceManagementException(ErrorCode errorCode, params object[] args)
            : base(errorCode, null, args)
        {
        }

        public ResourceManagementException(Exception innerException, ErrorCode errorCode, params object[] args)
            : base(errorCode, innerException, args)
        {
        }
    }

    public class ResourceLibraryNotFoundException : ResourceManagementException
    {
        public ResourceLibraryNotFoundException(Exception innerException, string resourceLibraryName)
            : base(innerException, ResourceManagementErrorCode.ResourceLibraryNotFound, resourceLibraryName)
        {
        }
    }

    public class ResourceValueNotFoundException : ResourceManagementException
    {
        public ResourceValueNotFoundException(Exception innerException, int resourceValueId)
            : base(innerException, ResourceManagementErrorCode.ResourceValueNotFound, resourceValueId)
        {
        }
    }
}
