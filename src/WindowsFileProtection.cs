/*
 * Answers which operating system groups protect a given file name, using a lookup table built once
 * from an XML data file that sits beside the assembly. The first Find call forces the lazy table
 * to be built. The build hashes the file and throws WindowsFileProtectionDataFileLoadException if
 * hashing fails, or WindowsFileProtectionDataFileIntegrityException if the digest does not match.
 * It then maps each listed file name to the OR of its group flags. MatchOS tests those flags
 * against an OperatingSystems value, and ConvertToUserFriendly names a single flag for display.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    internal static class WindowsFileProtection
    {
        #region Member variables

        private const string DataFileName = "WindowsProtectedFiles.xml";

        /// <summary>
        /// Compared with the computed hash by exact, case-sensitive string equality, so the
        /// computed string must match in both case and format.
        /// </summary>
        private const string DataFileExpectedSha1HashValue = "ce2c72e1c0a9e9399744f1f0a5a1fe13c686c0b9";

        /// <summary>
        /// Null means not yet computed; DataFilePath fills it on first read and returns the cached
        /// value afterward.
        /// </summary>
        private static string dataFilePath = null;

        /// <summary>
        /// Built on the first access of Value by CreateWindowsProtectedFilesTable; with this Lazy
        /// constructor the factory runs once even across threads, and if it throws, the same
        /// exception is cached and rethrown on every later access, so a failed load is not retried.
        /// </summary>
        private static Lazy<Dictionary<string, FileProtectionOperatingSystems>> windowsProtectedFilesLookupTable = new Lazy<Dictionary<string, FileProtectionOperatingSystems>>(CreateWindowsProtectedFilesTable);

        #endregion

        #region Enumerations

        /// <summary>
        /// Single-bit values so one file can belong to several groups at once, e.g.
        /// Windows7OrServer2008R2 | Windows10 = 0x0048.
        /// </summary>
        [Flags]
        public enum FileProtectionOperatingSystems : ushort
        {
            None = 0x0000,
            Windows2000 = 0x0001,
            WindowsXP_OrServer2003 = 0x0002,
            WindowsVistaOrServer2008 = 0x0004,
            Windows7OrServer2008R2 = 0x0008,
            Windows8OrServer2012 = 0x0010,
            WindowsNextOrServerNext = 0x0020,
            Windows10 = 0x0040,
        }

        #endregion

        #region Properties

        internal static string DataFilePath
        {
            get
            {
                if (dataFilePath == null)
                {
                    // Assembly.Location is the full path of the loaded assembly file, so the data
                    // file is looked for in that same directory.
                    dataFilePath = Path.Combine(Path.GetDirectoryName(typeof(WindowsFileProtection).Assembly.Location), DataFileName);
                }

                return dataFilePath;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The first call triggers the table build and so can throw either data-file exception.
        /// Lookup ignores case because the dictionary uses OrdinalIgnoreCase. An unlisted name
        /// returns None, and a null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static FileProtectionOperatingSystems Find(string fileName)
        {
            FileProtectionOperatingSystems operatingSystems;

            if (windowsProtectedFilesLookupTable.Value.TryGetValue(fileName, out operatingSystems))
            {
                return operatingSystems;
            }

            return FileProtectionOperatingSystems.None;
        }

        /// <summary>
        /// Returns true when at least one flag in fileProtOS meets a matching system in os; each
        /// clause tests one flag and then asks OSUtility whether os includes the systems that flag
        /// covers. For example, 0x0048 with an os holding only Windows_v100_X64 fails the Windows 7
        /// clause but passes the Windows10 clause. None (0) never matches.
        /// </summary>
        public static bool MatchOS(FileProtectionOperatingSystems fileProtOS, OperatingSystems os)
        {
            // One flag at a time
            return ((fileProtOS & FileProtectionOperatingSystems.Windows2000) == FileProtectionOperatingSystems.Windows2000 && OSUtility.Contains(os, OperatingSystems.Windows2000))
                || ((fileProtOS & FileProtectionOperatingSystems.WindowsXP_OrServer2003) == FileProtectionOperatingSystems.WindowsXP_OrServer2003 && OSUtility.ContainsAny(os, OperatingSystems.WindowsXPX86 | OperatingSystems.WindowsXPX64 | OperatingSystems.WindowsServer2003X86 | OperatingSystems.WindowsServer2003IA64 | OperatingSystems.WindowsServer2003X64))
                || ((fileProtOS & FileProtectionOperatingSystems.WindowsVistaOrServer2008) == FileProtectionOperatingSystems.WindowsVistaOrServer2008 && OSUtility.ContainsAny(os, OperatingSystems.WindowsVistaX86 | OperatingSystems.WindowsVistaX64 | OperatingSystems.WindowsServer2008X86 | OperatingSystems.WindowsServer2008IA64 | OperatingSystems.WindowsServer2008X64))
                || ((fileProtOS & FileProtectionOperatingSystems.Windows7OrServer2008R2) == FileProtectionOperatingSystems.Windows7OrServer2008R2 && OSUtility.ContainsAny(os, OperatingSystems.AllWindows7andServerR2))
                || ((fileProtOS & FileProtectionOperatingSystems.Windows8OrServer2012) == FileProtectionOperatingSystems.Windows8OrServer2012 && OSUtility.ContainsAny(os, OperatingSystems.AllWindows8))
                || ((fileProtOS & FileProtectionOperatingSystems.WindowsNextOrServerNext) == FileProtectionOperatingSystems.WindowsNextOrServerNext && OSUtility.ContainsAny(os, OperatingSystems.AllWindows_v63))
                || ((fileProtOS & FileProtectionOperatingSystems.Windows10) == FileProtectionOperatingSystems.Windows10 && OSUtility.ContainsAny(os,
                    OperatingSystems.Windows_v100
                    | OperatingSystems.Windows_v100_X64
                    | OperatingSystems.WindowsServer_v100_X64
                    | OperatingSystems.WindowsServer_v100_ARM64
                    | OperatingSystems.Windows_v100_RS1
                    | OperatingSystems.Windows_v100_X64_RS1
                    | OperatingSystems.WindowsServer_v100_X64_RS1
                    | OperatingSystems.Windows_v100_RS2
                    | OperatingSystems.Windows_v100_X64_RS2
                    | OperatingSystems.WindowsServer_v100_X64_RS2
                    | OperatingSystems.Windows_v100_RS3
                    | OperatingSystems.Windows_v100_X64_RS3
                    | OperatingSystems.Windows_v100_ARM64_RS3
                    | OperatingSystems.WindowsServer_v100_X64_RS3
                    | OperatingSystems.Windows_v100_RS4
                    | OperatingSystems.Windows_v100_X64_RS4
                    | OperatingSystems.Windows_v100_ARM64_RS4
                    | OperatingSystems.WindowsServer_v100_X64_RS4
                    | OperatingSystems.WindowsServer_v100_ARM64_RS4
                    | OperatingSystems.Windows_v100_RS5
                    | OperatingSystems.Windows_v100_X64_RS5
                    | OperatingSystems.Windows_v100_ARM64_RS5
                    | OperatingSystems.WindowsServer_v100_X64_RS5
                    | OperatingSystems.WindowsServer_v100_ARM64_RS5
                    | OperatingSystems.Windows_v100_19H1
                    | OperatingSystems.Windows_v100_X64_19H1
                    | OperatingSystems.Windows_v100_ARM64_19H1
                    | OperatingSystems.Windows_v100_X64_RS2_Teams
                    | OperatingSystems.Windows_v100_VB
                    | OperatingSystems.Windows_v100_X64_VB
                    | OperatingSystems.Windows_v100_ARM64_VB));
        }

        /// <summary>
        /// Matches exact single-flag values only; a combined value such as 0x0048 falls to the
        /// default and returns "None", so several flags must be converted one at a time to get
        /// names.
        /// </summary>
        public static string ConvertToUserFriendly(FileProtectionOperatingSystems fileProtOS)
        {
            switch (fileProtOS)
            {
                case FileProtectionOperatingSystems.Windows2000:
                    return "Windows 2000";

                case FileProtectionOperatingSystems.WindowsXP_OrServer2003:
                    return "Windows XP/Windows Server 2003";

                case FileProtectionOperatingSystems.WindowsVistaOrServer2008:
                    return "Windows Vista/Windows Server 2008";

                case FileProtectionOperatingSystems.Windows7OrServer2008R2:
                    return "Windows 7/Windows Server 2008 R2";

                case FileProtectionOperatingSystems.Windows8OrServer2012:
                    return "Windows 8/Windows Server 2012";

                case FileProtectionOperatingSystems.WindowsNextOrServerNext:
                    return "Windows 6.3/Windows Server 6.3";

                case FileProtectionOperatingSystems.Windows10:
                    return "Windows 10/Windows Server 10";

                default:
                    return "None";
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The file is hashed before it is parsed, so a modified file is rejected before any entry
        /// is read. Only failures from the hashing step are wrapped as a load exception.
        /// </summary>
        private static Dictionary<string, FileProtectionOperatingSystems> CreateWindowsProtectedFilesTable()
        {
            Dictionary<string, FileProtectionOperatingSystems> windowsProtectedFilesTable =
                new Dictionary<string, FileProtectionOperatingSystems>(StringComparer.OrdinalIgnoreCase);
            string sha1HashValue;
            XmlDocument document;

            try
            {
                sha1HashValue = Utility.GetSha1FileHash(DataFilePath);
            }
            catch (Exception ex)
            {
                throw new WindowsFileProtectionDataFileLoadException(ex);
            }

            // Any difference between the computed and stored digest aborts the build, and through
            // the Lazy wrapper it aborts every later lookup too.
            if (sha1HashValue != DataFileExpectedSha1HashValue)
            {
                throw new WindowsFileProtectionDataFileIntegrityException();
            }

            document = new XmlDocument();

            document.Load(DataFilePath);

            // Each child of the WindowsProtectedFiles root names an operating system group by its
            // element name and lists files one per line in its text.
            foreach (XmlNode machineTypeNode in document.SelectSingleNode("WindowsProtectedFiles").ChildNodes)
            {
                FileProtectionOperatingSystems currentFileProtectionOperatingSystems =
                    ConvertToFileProtectionOperatingSystems(machineTypeNode.Name);

                // Children whose names do not parse to a flag are skipped with their whole file
                // list, including text or comment nodes (named "#text" or "#comment") and an
                // element literally named None.
                if (currentFileProtectionOperatingSystems == FileProtectionOperatingSystems.None)
                {
                    // Not a valid operating system type
                    continue;
                }

                // Splits on any line-break style; RemoveEmptyEntries drops the empty pieces
                // between consecutive breaks, and each remaining entry is trimmed of surrounding
                // whitespace afterward.
                foreach (string fileName in machineTypeNode.InnerText.Split(
                    new string[] { "\r\n", "\r", "\n" },
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    string fileNameTrimmed = fileName.Trim();
                    FileProtectionOperatingSystems osList;

                    // A file listed under several groups accumulates flags: listed under
                    // Windows7OrServer2008R2 (0x0008) and then Windows10 (0x0040), its entry
                    // becomes 0x0048. Keys compare without case, so differently cased spellings
                    // merge into one entry.
                    if (windowsProtectedFilesTable.TryGetValue(fileNameTrimmed, out osList))
                    {
                        windowsProtectedFilesTable[fileNameTrimmed] = osList | currentFileProtectionOperatingSystems;
                    }
                    else
                    {
                        windowsProtectedFilesTable[fileNameTrimmed] = currentFileProtectionOperatingSystems;
                    }
                }
            }

            return windowsProtectedFilesTable;
        }

        private static FileProtectionOperatingSystems ConvertToFileProtectionOperatingSystems(string osString)
        {
            FileProtectionOperatingSystems value;

            // Parsing ignores case, so an element named windows10 still maps to Windows10; a name
            // that fails to parse becomes None, which the caller skips.
            if (Enum.TryParse<FileProtectionOperatingSystems>(osString, true, out value))
            {
                return value;
            }
            else
            {
                return FileProtectionOperatingSystems.None;
            }
        }

        #endregion
    }
}
