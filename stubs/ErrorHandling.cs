// Stand-in for the product's error handling framework (BrariVan.Framework.ErrorHandling), which can't be had here.
using System;

namespace BrariVan.Framework.ErrorHandling
{
    /// <summary>
    /// A numbered error with its message format.
    /// </summary>
    public class ErrorCode
    {
        public static readonly ErrorCode ComponentInitializationError = new ErrorCode(1001, "Could not initialize {0}.");

        public ErrorCode(int code, string messageFormat)
        {
            Code = code;
            MessageFormat = messageFormat;
        }

        public int Code { get; private set; }
        public string MessageFormat { get; private set; }
    }

    /// <summary>
    /// Base of the product's exceptions: the message is the error code's format filled with the arguments.
    /// </summary>
    public class BaseException : Exception
    {
        public BaseException(ErrorCode errorCode, Exception innerException, params object[] args)
            : base(errorCode.Code + ": " + string.Format(errorCode.MessageFormat, args), innerException)
        {
        }
    }
}
