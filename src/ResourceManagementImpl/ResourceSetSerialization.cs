/*
 * Writes a ResourceSet to a text cache file and reads it back. The first line holds library id,
 * culture name, library name, version and value count separated by '|'. Each following line holds
 * resource id, value id, resource name and the three text values, which are escaped so that
 * newlines and '|' inside them cannot split a record. Load rebuilds the whole set, GetVersion
 * reads just the header, and Save overwrites the file.
 */
using System;
using System.Text;
using BrariVan.Core.BOM.ResourceManagement;
using System.IO;
using BrariVan.Utility.Common.Logging;


namespace BrariVan.Core.ResourceManagement.ResourceManagementImpl
{
    internal static class ResourceSetSerialization
    {
        #region Public Fields

        /// <summary>
        /// A CRLF inside a value is written as this form feed, and Unescape turns every raw form
        /// feed back into CRLF.
        /// </summary>
        public const string NewLineReplacement = "\f";
        public const string NewLineString = "\r\n";
        #endregion

        #region Private Fields

        static char[] DataSeperatorChar = new char[] { '|' };
        /// <summary>
        /// Passed as Split limits, so the last field keeps any extra separators instead of
        /// producing more fields.
        /// </summary>
        private const int ResourceSetRecordPartsCount = 5;
        private const int ResourceSetValueRecordPartsCount = 6;
        /// <summary>
        /// Position of the version in the header line, shared by Load and GetVersion.
        /// </summary>
        private const int ResourceSetVersionIndex = 3;
        private const string EscapeString = "\u001B";
        #endregion

        #region Public Methods

        public static ResourceSet Load(string cacheFilePath)
        {
            int cacheRecordsProcessed = 0;
            ResourceSet returnVal = null;
            // FileMode.Open requires the file to exist; a missing file throws to the caller.
            using (BufferedStream bufferedStream = new BufferedStream(new FileStream(cacheFilePath, FileMode.Open), 256))
            {
                using (StreamReader cacheReader = new StreamReader(bufferedStream))
                {
                    string cacheRecord = cacheReader.ReadLine();
                    cacheRecordsProcessed++;
                    // Header errors are not caught here: an empty file or a malformed first line
                    // throws out of Load.
                    string[] columnValues = cacheRecord.Split(DataSeperatorChar, 
                                                              ResourceSetRecordPartsCount);

                    // Header order matches Save: id, culture name, library name, version; the
                    // count field sets how many value lines are read.
                    returnVal = new ResourceSet(Int32.Parse(columnValues[0]), columnValues[1],
                                                columnValues[2], Int32.Parse(columnValues[ResourceSetVersionIndex]));
                    int resourceValueCount = Int32.Parse(columnValues[4]);
                    for (int i = 1; i <= resourceValueCount; i++)
                    {
                        try
                        {
                            // If the file ends early, ReadLine returns null and Split throws, so
                            // each missing line is logged and skipped instead of ending the load.
                            cacheRecord = cacheReader.ReadLine();
                            cacheRecordsProcessed++;
                            columnValues = cacheRecord.Split(DataSeperatorChar, 
                                                             ResourceSetValueRecordPartsCount);
                            // Save wrote null texts as empty fields, so they come back as empty
                            // strings, not null.
                            ResourceSetValue resourceValue =
                                new ResourceSetValue(returnVal, Int32.Parse(columnValues[0]),
                                                     Int32.Parse(columnValues[1]), columnValues[2],
                                                     Unescape(columnValues[3]), 
                                                     Unescape(columnValues[4]), 
                                                     Unescape(columnValues[5]));
                            returnVal.Add(resourceValue);
                        }
                        catch (Exception exception)
                        {
                            // A bad value line is logged with its 1-based line number, and the
                            // loop continues with the next line.
                            Log.Error("{0} - line {1} [{2}] ", exception.Message, cacheRecordsProcessed,
                                      cacheFilePath);
                        }
                    }
                    cacheReader.DiscardBufferedData();
                }
            }
            return returnVal;
        }

        public static int GetVersion(string cacheFilePath)
        {
            int returnVal = 0;
            // Reads only the first line, so the version can be checked without loading the values.
            using (BufferedStream bufferedStream = new BufferedStream(new FileStream(cacheFilePath, FileMode.Open), 64))
            {
                using (StreamReader cacheReader = new StreamReader(bufferedStream))
                {
                    string cacheRecord = cacheReader.ReadLine();
                    string[] columnValues = cacheRecord.Split(DataSeperatorChar,
                                                              ResourceSetRecordPartsCount);
                    returnVal = Int32.Parse(columnValues[ResourceSetVersionIndex]);
                    cacheReader.DiscardBufferedData();
                }
            }
            return returnVal;
        }

        public static void Save(string cacheFilePath, ResourceSet resourceSet)
        {
            int cacheRecordsProcessed = 0;

            try
            {
                // FileMode.Create replaces any existing file; a failure partway leaves a partly
                // written file.
                using (StreamWriter cacheWriter = new StreamWriter(new FileStream(cacheFilePath, FileMode.Create)))
                {
                    // Library and culture names are written without escaping, unlike the value
                    // texts.
                    StringBuilder recordBuilder = new StringBuilder(
                        string.Format("{0}|{1}|{2}|{3}|{4}", resourceSet.ResourceLibraryId,
                                                             resourceSet.CultureName, 
                                                             resourceSet.ResourceLibraryName,
                                                             resourceSet.Version, 
                                                             resourceSet.Values.Count));
                    cacheWriter.WriteLine(recordBuilder.ToString());
                    cacheRecordsProcessed++;

                    // The header count comes from Values.Count, matching the number of lines this
                    // loop writes.
                    foreach (ResourceSetValue resourceValue in resourceSet.Values.Values)
                    {
                        // The resource name field is not escaped; the three text fields are, and a
                        // null text becomes an empty field.
                        recordBuilder = new StringBuilder(
                            string.Format("{0}|{1}|{2}|{3}|{4}|{5}", resourceValue.ResourceId,
                                                                     resourceValue.ResourceValueId,
                                                                     resourceValue.ResourceName,
                                                                     resourceValue.StringValue != null ? 
                                                                        Escape(resourceValue.StringValue) :
                                                                        string.Empty,
                                                                         resourceValue.DefaultStringValue != null ?
                                                                        Escape(resourceValue.DefaultStringValue) :
                                                                        string.Empty,
                                                                         resourceValue.CustomStringValue != null ?
                                                                        Escape(resourceValue.CustomStringValue) :
                                                                        string.Empty));
                        cacheWriter.WriteLine(recordBuilder.ToString());
                        cacheRecordsProcessed++;
                    }
                }
            }
            catch
            {
                // The count is the number of lines already written, so the failing record is the
                // next one; the exception is rethrown.
                Log.Error("Resource Set cache file write error processing line {0}", cacheRecordsProcessed);
                throw;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Keeps a value on its line: "\r\n" becomes NewLineReplacement, and EscapeString followed by a letter
        /// stands for itself, a form feed, a bare carriage return or line feed and the separator.
        /// </summary>
        private static string Escape(string value)
        {
            // The escape char is doubled first so that later escapes are not escaped again, and
            // real form feeds are escaped before CRLF becomes a form feed. Example: "a\r\nb|c"
            // becomes "a\fb", then ESC, then "pc".
            return value.Replace(EscapeString, EscapeString + "e").Replace(NewLineReplacement, EscapeString + "f")
                        .Replace(NewLineString, NewLineReplacement).Replace("\r", EscapeString + "r")
                        .Replace("\n", EscapeString + "n").Replace("|", EscapeString + "p");
        }

        private static string Unescape(string value)
        {
            // Reverses Escape: raw form feeds, which Escape only produces from CRLF, go back to
            // CRLF before ESC f restores real form feeds, and ESC e is undone last so that the
            // escape chars it restores are not read as part of another pair.
            return value.Replace(NewLineReplacement, NewLineString).Replace(EscapeString + "f", NewLineReplacement)
                        .Replace(EscapeString + "r", "\r").Replace(EscapeString + "n", "\n")
                        .Replace(EscapeString + "p", "|").Replace(EscapeString + "e", EscapeString);
        }
        #endregion
    }
}
