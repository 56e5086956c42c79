// Stand-in for the product's utilities (BrariVan.Utility), which can't be had here. Log writes to standard error.
using System;
using System.Security.Cryptography;
using System.Text;
using BrariVan.Utility.Common;

namespace BrariVan.Utility.Common
{
    public class Stopwatch : System.Diagnostics.Stopwatch
    {
    }

    public static class SystemUtility
    {
        public static int CurrentThreadId
        {
            get { return Environment.CurrentManagedThreadId; }
        }

        public static string GetAssemblyVersionAsString(object instance)
        {
            return instance.GetType().Assembly.GetName().Version.ToString();
        }
    }

    public static class ValueUtility
    {
        public static bool IsNotEmptyOrNullString(string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}

namespace BrariVan.Utility.Common.Logging
{
    public sealed record LoggingCategory(string Name);

    public static class Log
    {
        public static void Error(string format, params object[] args)
        {
            Write("ERROR", null, null, string.Format(format, args));
        }

        public static void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", null, exception, string.Format(format, args));
        }

        public static void Warn(LoggingCategory category, string message)
        {
            Write("WARN", category, null, message);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", null, null, string.Format(format, args));
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", null, exception, string.Format(format, args));
        }

        public static void InfoForce(LoggingCategory category, string message)
        {
            Write("INFO", category, null, message);
        }

        public static void Debug(LoggingCategory category, string message)
        {
            Write("DEBUG", category, null, message);
        }

        public static Stopwatch TraceIn(LoggingCategory category)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            return stopwatch;
        }

        public static void TraceOut(LoggingCategory category, Stopwatch stopwatch)
        {
            Write("TRACE", category, null, stopwatch.ElapsedMilliseconds + " ms");
        }

        private static void Write(string level, LoggingCategory category, Exception exception, string message)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}{4}", DateTime.Now, level, category == null ? "-" : category.Name,
                                    message, exception == null ? string.Empty : " (" + exception.Message + ")");
        }
    }
}

namespace BrariVan.Utility.Encryption
{
    public static class ComponentEncryption
    {
        /// <summary>
        /// The component's password, derived from its name.
        /// </summary>
        public static string CreateComponentPassword(string componentName)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(componentName)));
        }
    }
}
