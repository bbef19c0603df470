/*
 * Annotates a driver package XML document with how one parsed driver INF installs its files.
 * Process runs fixed steps in order: it tags source-disk sections and install sections with
 * operatingSystems attributes and collects install section names. It then resolves catalog names
 * and follows each copyfiles directive through file list, SourceDisksFiles and SourceDisksNames
 * entries to matching package file nodes, recording destination, flags, operating systems and
 * catalogs on them. Signature attributes are applied last. The found-section flags, the cached
 * source-disk XPaths and the catalog map are fields filled by earlier steps and read by later
 * ones.
 */
using System.Collections.Generic;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using InfReader;

    /// <summary>
    /// Holds the state for one INF. The private methods assume Process has already set the fields
    /// they read, so they are only meaningful when called from Process in its order.
    /// </summary>
    internal class DriverInfInfo
    {
        #region Constant and Read-only Fields

        /// <summary>
        /// Platform suffixes appended to install section names, e.g. defaultinstall.ntamd64. The
        /// bare .nt suffix covers architectures that have no suffixed section of their own.
        /// </summary>
        private const string Amd64PlatformExtension = ".ntamd64";
        private const string IA64PlatformExtension = ".ntia64";
        private const string X86PlatformExtension = ".ntx86";
        private const string NTPlatformExtension = ".nt";
        private const string ArmPlatformExtension = ".ntarm";
        private const string Arm64PlatformExtension = ".ntarm64";

        /// <summary>
        /// Suffixes for SourceDisksFiles and SourceDisksNames section names. They carry no nt
        /// prefix, so sourcedisksfiles.amd64 is the source-disk counterpart of install sections
        /// ending in .ntamd64.
        /// </summary>
        private const string SourceDisksAmd64PlatformExtension = ".amd64";
        private const string SourceDisksIA64PlatformExtension = ".ia64";
        private const string SourceDisksX86PlatformExtension = ".x86";
        private const string SourceDisksARMPlatformExtension = ".arm";
        private const string SourceDisksARM64PlatformExtension = ".arm64";

        /// <summary>
        /// Relative XPath evaluated from an INF root node. XPath name tests are case-sensitive, and
        /// every query in this class uses lowercase literals.
        /// </summary>
        private const string XPathVersionSection = "section[@name=\"version\"]";

        /// <summary>
        /// Backslash-delimited parent and current folder segments. SimplifyPath removes them where
        /// it can, and a parent segment that survives marks a path climbing above the root.
        /// </summary>
        private const string ParentFolderIndicator = "\\..\\";
        private const string CurrentFolderIndicator = "\\.\\";
        /// <summary>
        /// Largest number of install section names placed into one copyfiles XPath. Process
        /// partitions only when the collected count is above this value.
        /// </summary>
        private const int InstallSectionPartitionSize = 1000;

        /// <summary>
        /// The platform separator as a string and doubled, used to build package-relative paths and
        /// to collapse runs of separators in SimplifyPath.
        /// </summary>
        private readonly string _directorySeparatorChar;
        private readonly string _multipleDirectorySeparatorChars;

        #endregion

        #region Member Field Declarations

        /// <summary>
        /// Whole package document. Attributes and elements are created through it, and physical
        /// file nodes are searched in it.
        /// </summary>
        private XmlDocument _driverPackageXml;
        /// <summary>
        /// Root of the parsed INF, the first child of the INF file node. Its ParentNode is that
        /// package file node, which supplies the INF's name and path attributes.
        /// </summary>
        private XmlNode _driverInfXml;
        /// <summary>
        /// Created in Process before any token resolution. Every ResolveTokens and
        /// ResolveTokensInXPath call below depends on it.
        /// </summary>
        private DriverInfStringsUtility _stringsUtility;
        /// <summary>
        /// Maps each resolved absolute catalog path to the OperatingSystems flags it covers.
        /// BuildCatalogFileNameDictionary fills it and IncludeFileInCatalogs reads it.
        /// </summary>
        private ListDictionary _catalogFileNames;

        /// <summary>
        /// Set by MarkSourceDisksSections when a SourceDisksFiles section with the given suffix
        /// exists; the last flag covers the undecorated section. CreateSourceDisksSectionXPath
        /// reads them to pick which section names to query.
        /// </summary>
        private bool _foundIA64SdfSection;
        private bool _foundAmd64SdfSection;
        private bool _foundX86SdfSection;
        private bool _foundARMSdfSection;
        private bool _foundARM64SdfSection;
        private bool _foundSdfSection;

        /// <summary>
        /// Same as the flags above, for SourceDisksNames sections. They are kept apart because the
        /// two section kinds can carry different suffixes.
        /// </summary>
        private bool _foundIA64SdnSection;
        private bool _foundAmd64SdnSection;
        private bool _foundX86SdnSection;
        private bool _foundARMSdnSection;
        private bool _foundARM64SdnSection;
        private bool _foundSdnSection;

        /// <summary>
        /// Cache of generated source-disk section XPaths. The cache stays valid because the found
        /// flags no longer change once Process has marked the sections.
        /// </summary>
        private ListDictionary _xPathSourceDisks;
        /// <summary>
        /// Package root path with the INF node's path attribute appended. Catalog file names are
        /// combined onto it to form the catalog map's keys.
        /// </summary>
        private string _infAbsolutePath;
        /// <summary>
        /// The INF file node's path attribute. ConstructFilePath puts it in front of source disk
        /// paths so they can be compared with the path attributes of package file nodes.
        /// </summary>
        private string _infRelativePath;
        /// <summary>
        /// Operating systems of the whole submission. They are intersected into catalog coverage
        /// and into the installationError test.
        /// </summary>
        private OperatingSystems _operatingSystems;
        /// <summary>
        /// Fields of the destinationdirs DefaultDestDir item joined with commas. It is used when a
        /// file list section has no entry of its own, and is empty if there is no such item.
        /// </summary>
        private string _defaultDestinationDirs;

        #endregion

        #region Constructors (Instance)

        /// <summary>
        /// Only stores the inputs; all analysis happens in Process. infFileNode must have a first
        /// child holding the parsed INF.
        /// </summary>
        public DriverInfInfo(XmlDocument driverPackageXml, XmlNode infFileNode, OperatingSystems operatingSystems)
        {
            _directorySeparatorChar = Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
            _multipleDirectorySeparatorChars = _directorySeparatorChar + _directorySeparatorChar;

            _driverInfXml = infFileNode.FirstChild;
            _operatingSystems = operatingSystems;
            _driverPackageXml = driverPackageXml;
            _xPathSourceDisks = new ListDictionary();
        }

        #endregion

        #region Methods (Static)

        #region Methods (Public)

        /// <summary>
        /// Reads the file with InfReader and decides whether it looks like a driver INF. The
        /// version section needs a signature item and a class or classguid item, and a manufacturer
        /// section or a defaultinstall section with or without a platform suffix must exist. On a
        /// ParsingException or an empty read it returns false with infXml empty. Otherwise infXml
        /// holds the lowercased XML even when the result is false.
        /// </summary>
        public static bool IsDriverInf(string path, out string infXml)
        {
            bool retVal = false;
            infXml = string.Empty;

            try
            {
                using (InfReader reader = new InfReader(path, true))
                {
                    if (reader.Read())
                    {
                        infXml = reader.ReadOuterXml();
                    }
                }
            }
            catch (ParsingException)
            {
                // It is expected that ParsingException would occur while processing corrupt/ malformed inf
                // Hence do not throw.
            }

            // Everything is lowercased before loading, so the lowercase XPath literals below match
            // however the INF spelled its section and key names.
            if (infXml.Length > 0)
            {
                infXml = infXml.ToLowerInvariant();
                XmlDocument driverPackageXml = new XmlDocument();
                // With no resolver set, LoadXml does not fetch external entities or DTDs
                // referenced by the text.
                driverPackageXml.XmlResolver = null;
                driverPackageXml.LoadXml(infXml);
                XmlNode versionSection = driverPackageXml.FirstChild.SelectSingleNode(XPathVersionSection);
                if (null != versionSection)
                {
                    retVal = null != versionSection.SelectSingleNode("item[@key=\"signature\"]")
                             && null != versionSection.SelectSingleNode("item[@key=\"class\" or @key=\"classguid\"]")
                             && null
                                != driverPackageXml.FirstChild.SelectSingleNode(
                                    "section[@name=\"manufacturer\" or @name=\"defaultinstall\" or @name=\"defaultinstall.nt\" or @name=\"defaultinstall.ntx86\" or @name=\"defaultinstall.ntia64\" or @name=\"defaultinstall.ntamd64\" or @name=\"defaultinstall.ntarm\" or @name=\"defaultinstall.ntarm64\"]");
                }
            }

            return retVal;
        }

        /// <summary>
        /// True when infName equals the InfFileName of an entry in InboxDriverInf.List, compared
        /// ordinally and ignoring case.
        /// </summary>
        public static bool IsInboxDriverInf(string infName)
        {
            return null != GetInboxDriverInf(infName);
        }

        /// <summary>
        /// Throws SubmissionBuilderException with InfNotInboxDriverInf when infName is not an inbox
        /// INF. Every catalog file name listed for the INF must appear as a /driverPackage/file
        /// node with exactly that name. The first missing one sets validationFailureMessage and
        /// returns false, and an entry that lists no catalog names passes.
        /// </summary>
        public static bool ValidateInboxDriverInf(
            XmlDocument driverPackageDoc, string cachePath, string infName, out string validationFailureMessage)
        {
            InboxDriverInf inboxDriverInf = GetInboxDriverInf(infName);
            if (null == inboxDriverInf)
            {
                throw new SubmissionBuilderException(
                    ErrorCode.InfNotInboxDriverInf, 
                    string.Format(
                        CultureInfo.InvariantCulture, "{0} is not an inbox driver inf", infName));
            }

            validationFailureMessage = string.Empty;
            foreach (string fileName in inboxDriverInf.CatFileNames)
            {
                bool found = false;
                // The loop body runs only if the query returns a node, so it acts as an existence
                // test. The XPath name comparison is case-sensitive.
                foreach (XmlNode fileNode in 
                    driverPackageDoc.SelectNodes(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "/driverPackage/file[@name=\"{0}\"]",
                            fileName)))
                {
                    found = true;
                    break;
                }

                if (false == found)
                {
                    validationFailureMessage
                        = string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} not found in driver package folder for {1} inbox driver package - " +
                            "you must include the Microsoft-signed security catalog file {0} for " +
                            "{1} in your driver package",
                            fileName,
                            infName);
                    return false;
                }
            }

            // return true if all the matching CatFiles were found in the package as well
            return true;
        }

        #endregion

        #region Methods (Instance) 

        #region Methods (Public)

        /// <summary>
        /// Later steps read what earlier ones set up: the strings utility, both INF paths, the
        /// source-disk found flags, the operatingSystems attributes on install sections and the
        /// catalog map. Reordering these calls breaks those dependencies.
        /// </summary>
        public void Process()
        {
            // Read before the strings utility exists because it only joins raw fields and resolves
            // no tokens.
            _defaultDestinationDirs = FindDestinationDirectory("defaultdestdir");

            _stringsUtility = new DriverInfStringsUtility(_driverInfXml);

            _infRelativePath = _driverInfXml.ParentNode.Attributes["path"].Value;

            // Example: a package root path of C:\pkg\ and an INF path attribute of \drv give
            // C:\pkg\drv. TrimEnd keeps the root's trailing separator from doubling the one the
            // relative path brings.
            _infAbsolutePath =
                _driverPackageXml.FirstChild.Attributes[
                    "path"].Value.TrimEnd(Path.DirectorySeparatorChar) + _infRelativePath;

            // Both source-disk section kinds are tagged before any install section is processed,
            // because CreateSourceDisksSectionXPath later reads the found flags these calls set.
            MarkSourceDisksSections(true);
            MarkSourceDisksSections(false);

            // Receives the name of each install section whose copyfiles directives are to be
            // followed. The three marking calls below fill it.
            ICollection<string> installSectionNames = new List<string>();

            MarkInstallSections(
                installSectionNames, 
                InstallSectionType.ClassInstall32, 
                string.Empty);

            MarkInstallSections(
                installSectionNames, 
                InstallSectionType.DefaultInstall, 
                string.Empty);

            // Adds the install and coinstaller sections reached through the manufacturer and
            // models sections.
            MarkDeviceDriverInstallSections(installSectionNames);

            // Needs the strings utility and _infAbsolutePath set above. It must finish before the
            // first IncludeFileInCatalogs call, which iterates the map it builds.
            BuildCatalogFileNameDictionary();

            // The INF file itself is marked for every operating system and is installed under its
            // own name. It joins every catalog, with coverage limited only by the repository set
            // and the catalog's own set.
            AppendAttribute(
                _driverInfXml.ParentNode, 
                "operatingSystems", 
                OperatingSystems.All);
           
            AppendAttribute(
                _driverInfXml.ParentNode, 
                "destinationName", 
                _driverInfXml.ParentNode.Attributes["name"].Value);

            IncludeFileInCatalogs(_driverInfXml.ParentNode, OperatingSystems.All);

            // Optimization: Avoid partitioning if we have a small number (<= InstallSectionPartitionSize) of install section names to start with.
            if (installSectionNames.Count <= InstallSectionPartitionSize)
            {
                ProcessCopyFiles(installSectionNames);
            }
            else
            {
                // Optimization: Instead of creating multiple xpath expressions each containing large number of install section
                // names and then eventually concatening the results together (note: the matching element set during each xpath
                // evaluationis always disjoint) into a large set - we instead group batches of install sections (install section
                // collection is partitioned to limit number of install sections submitted during each xpath evaluation) and
                // submit each batch for processing independently. The results are identical, however this optimization avoids
                // the overhead of the concatenation of large number of elements into a large XmlNodeList - which results in
                // a considerable gain in performance.
                IEnumerable<IEnumerable<string>> installSectionPartitionLists = PartitionStringCollection(installSectionNames, InstallSectionPartitionSize);
                // Example: 2500 names are processed as batches of 1000, 1000 and 500, each with
                // its own query.
                foreach (IEnumerable<string> installSectionPartitionList in installSectionPartitionLists)
                {
                    ProcessCopyFiles(installSectionPartitionList);
                }
            }
            
            // Runs after copy-file processing because it annotates catalog nodes and reads the
            // decompressedName attributes that the copy steps add.
            MarkUpFilesWithSignatureAttributes();
        }

        #endregion

        #region Methods (Private)

        #region Methods (Static)

        /// <summary>
        /// Accepts exactly two dot-separated parts, where the first is signatureattributes in any
        /// case and the second is non-empty. Example: SignatureAttributes.HAL yields HAL. Both
        /// signatureattributes.a.b and signatureattributes. return false with attribute empty.
        /// </summary>
        private static bool TryParseAttributeType(string attributeString, out string attribute)
        {
            attribute = string.Empty;
            if (string.IsNullOrEmpty(attributeString))
            {
                return false;
            }

            // Validate general format and requirements of specification
            string[] pieces = attributeString.Split('.');
            if (pieces.Length != 2)
            {
                return false;
            }

            if (!string.Equals(pieces[0], "signatureattributes", StringComparison.OrdinalIgnoreCase))
            {
               return false;
            }

            if (string.IsNullOrEmpty(pieces[1]))
            {
                return false;
            }

            attribute = pieces[1];
            return true;
        }

        /// <summary>
        /// Linear search of InboxDriverInf.List by INF file name, ignoring case. Returns null when
        /// no entry matches.
        /// </summary>
        private static InboxDriverInf GetInboxDriverInf(string infName)
        {
            foreach (InboxDriverInf inboxDriverInf in InboxDriverInf.List)
            {
                if (string.Equals(infName, inboxDriverInf.InfFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return inboxDriverInf;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits the names into consecutive lists of partitionMaxSize and puts whatever is left
        /// into the final list. The loop runs only while more than partitionMaxSize items remain,
        /// so 2000 names give two lists of 1000. An empty input yields one empty list.
        /// </summary>
        private static IEnumerable<IEnumerable<string>> PartitionStringCollection(IEnumerable<string> collectionToPartition, int partitionMaxSize)
        {
            ICollection<IEnumerable<string>> installSectionLists = new List<IEnumerable<string>>();

            List<string> installSections = collectionToPartition.ToList();
            int i = 0;
            while (i<installSections.Count - partitionMaxSize)
            {
                installSectionLists.Add(installSections.GetRange(i, partitionMaxSize));
                i += partitionMaxSize;
            }

            installSectionLists.Add(installSections.GetRange(i, installSections.Count - i));

            return installSectionLists;
        }

        /// <summary>
        /// Returns a composite format string whose {0} later receives a platform suffix such as
        /// .ntamd64 or an empty string. Coinstaller sections put the suffix before .coinstallers,
        /// so inst yields inst.ntamd64.coinstallers. Unknown enum values throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetInstallSectionNameFormat(InstallSectionType installSectionType, string installSectionName)
        {
            string installSectionNameFormat;

            switch (installSectionType)
            {
                case InstallSectionType.DefaultInstall:

                    installSectionNameFormat = "defaultinstall{0}";

                    break;

                case InstallSectionType.ClassInstall32:

                    installSectionNameFormat = "classinstall32{0}";

                    break;

                case InstallSectionType.DeviceDriver:

                    installSectionNameFormat = EncodeForStringFormat(installSectionName) + "{0}";

                    break;

                case InstallSectionType.DeviceDriverCoInstaller:

                    installSectionNameFormat = EncodeForStringFormat(installSectionName) + "{0}.coinstallers";
                    
                    break;

                default:

                    throw new ArgumentOutOfRangeException(
                        "installSectionType",
                        installSectionType,
                        "Unexpected installation section type.");
            }

            return installSectionNameFormat;
        }

        /// <summary>
        /// Doubles braces so that a name embedded in a format string is taken literally. Example:
        /// inst{x} becomes inst{{x}}, which string.Format later turns back into inst{x}.
        /// </summary>
        private static string EncodeForStringFormat(string format)
        {
            return format.Replace("{", "{{").Replace("}", "}}");
        }

        private static string CreateCopyFilesDirectivesXPath(IEnumerable<string> installSectionNames)
        {
            StringBuilder xPath = new StringBuilder(256);

            if (installSectionNames.Count() > 0)
            {
                xPath.Append("section[");

                foreach (string installSectionName in installSectionNames)
                {
                    xPath.Append("@name=\"" + installSectionName + "\" or ");
                }

                xPath.Remove(xPath.Length - 4, 4);
                xPath.Append("]/item[@key=\"copyfiles\"]");
            }

            return xPath.ToString();
        }

        /// <summary>
        /// Field 0 is read as the destination name, field 1 as the source name and field 3 as the
        /// copy flag. Missing fields become empty strings or 0.
        /// </summary>
        private static void ParseFileListSectionItem(
            XmlNode fileListSectionItem, out string destinationFileName, out string sourceFileName, out int fileCopyflag)
        {
            destinationFileName = fileListSectionItem.ChildNodes.Count > 0 ? fileListSectionItem.ChildNodes[0].InnerText : string.Empty;
            sourceFileName = fileListSectionItem.ChildNodes.Count > 1 ? fileListSectionItem.ChildNodes[1].InnerText : string.Empty;
            if (fileListSectionItem.ChildNodes.Count > 3)
            {
                if (fileListSectionItem.ChildNodes[3].InnerText.Length > 0)
                {
                    string flag = fileListSectionItem.ChildNodes[3].InnerText;

                    // Text containing x is parsed as base 16, where Convert also accepts a 0x
                    // prefix, so 0x4000 gives 16384; other text is parsed as decimal, so 2 gives
                    // 2. Text that is not a number in the chosen base gives 0.
                    try
                    {
                        // Look for hex in the flag
                        if (flag.IndexOf('x') >= 0)
                        {
                            fileCopyflag = Convert.ToInt32(flag, 16);
                        }
                        else
                        {
                            fileCopyflag = Convert.ToInt32(flag, 10);
                        }
                    }
                    catch (FormatException)
                    {
                        fileCopyflag = 0;
                    }
                }
                else
                {
                    fileCopyflag = 0;
                }
            }
            else
            {
                fileCopyflag = 0;
            }

            // If the source disks file's name field is empty, assume that it is identical to destination file's name except that it ends in underscore.
            if (sourceFileName.Length == 0 && destinationFileName.Length > 0)
            {
                // Examples: drv.sys becomes drv.sy_ and a.ab becomes a.ab_. For readme,
                // LastIndexOf returns -1, so extensionStart is 0 and the name becomes readme._.
                int extensionStart = destinationFileName.LastIndexOf('.') + 1;
                if (extensionStart > 0)
                {
                    // if the file has an extension, it can have 3 chars maximum per the filename generation CRT
                    if (destinationFileName.Length - extensionStart < 3)
                    {
                        // The extension is shorter than 3 chars so append the underscore to it
                        sourceFileName = destinationFileName + "_";
                    }
                    else
                    {
                        // Want to replace what should be the last character in the extension with the underscore
                        sourceFileName = destinationFileName.Substring(0, destinationFileName.Length - 1) + "_";
                    }
                }
                else
                {
                    // No extension so just add the underscore
                    sourceFileName = destinationFileName + "._";
                }
            }
        }

        /// <summary>
        /// Field 0 is the disk id that is looked up in SourceDisksNames, and field 1 is the
        /// subdirectory on that disk. Missing fields are empty.
        /// </summary>
        private static void ParseSourceDisksFilesItem(
            XmlNode sourceDisksFilesItem, out string diskId, out string subdirectory)
        {
            diskId = sourceDisksFilesItem.ChildNodes.Count > 0 ? sourceDisksFilesItem.ChildNodes[0].InnerText : string.Empty;
            subdirectory = sourceDisksFilesItem.ChildNodes.Count > 1 ? sourceDisksFilesItem.ChildNodes[1].InnerText : string.Empty;
        }

        /// <summary>
        /// A missing field yields an empty path, so ConstructFilePath places the file directly
        /// under the INF path and subdirectory.
        /// </summary>
        private static void ParseSourceDisksNamesItem(
            XmlNode sourceDisksNamesItem, out string path)
        {
            // try to read the path from field 4 of the source disk names item
            path = sourceDisksNamesItem.ChildNodes.Count > 3 ? sourceDisksNamesItem.ChildNodes[3].InnerText : string.Empty;
        }

        private static string CreatePhysicalFileXPath(
            string destinationFileName, string sourceFileName, string path, bool isInCabinet)
        {
            StringBuilder xPath = new StringBuilder(256);

            // Query this statement within all files in main package if indicated otherwise query through all source names already resolved into cabinets.
            xPath.Append(isInCabinet ? ".//file/file[(@name=\"" : "driverPackage/file[(@name=\"");
            xPath.Append(destinationFileName);
            xPath.Append("\" or @name=\"");
            xPath.Append(sourceFileName);

            if (false == sourceFileName.EndsWith("_", StringComparison.OrdinalIgnoreCase))
            {
                xPath.Append("\" or @name=\"");

                // Additionally match the compressed form of the source file name (last character replaced by '_').
                xPath.Append(sourceFileName.Substring(0, sourceFileName.Length - 1) + '_');
            }

            xPath.Append("\") and (@path=\"");
            xPath.Append(path);
            xPath.Append("\")]");

            return xPath.ToString();
        }
        
        #endregion

        /// <summary>
        /// XmlAttributeCollection.Append replaces an existing attribute of the same name, so
        /// repeated calls overwrite rather than accumulate. The value is stored through ToString,
        /// so OperatingSystems values are kept as their enum text.
        /// </summary>
        private void AppendAttribute(
            XmlNode node, string key, object value)
        {
            XmlAttribute attribute = _driverPackageXml.CreateAttribute(key);
            attribute.Value = value.ToString();
            node.Attributes.Append(attribute);
        }

        /// <summary>
        /// Chooses one catalog per architecture: an architecture-specific catalogfile.ntxxx item
        /// wins, then catalogfile.nt, then plain catalogfile. An architecture left with an empty
        /// name gets no catalog, and names shared by several architectures have their flags OR-ed.
        /// Example: catalogfile=a.cat with catalogfile.ntamd64=b.cat maps a.cat to
        /// AllX86|AllIA64|AllARM|AllARM64 and b.cat to AllX64.
        /// </summary>
        private void BuildCatalogFileNameDictionary()
        {
            XmlNode versionSectionItem;
            // Assumes a version section exists, which IsDriverInf requires. Only the first field
            // of each catalog item is used.
            XmlNode versionSection = _driverInfXml.SelectSingleNode(XPathVersionSection);
            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile\"]");
            string catalogFile = (versionSectionItem == null) ? string.Empty : versionSectionItem.FirstChild.InnerText;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.nt\"]");
            string catalogFileNT = (versionSectionItem == null) ? string.Empty : versionSectionItem.FirstChild.InnerText;

            string bestPossibleCatalogFile = catalogFileNT.Length == 0 ? catalogFile : catalogFileNT;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.ntx86\"]");
            string catalogFileNTX86 = (versionSectionItem == null) ? bestPossibleCatalogFile : versionSectionItem.FirstChild.InnerText;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.ntia64\"]");
            string catalogFileNTIA64 = (versionSectionItem == null) ? bestPossibleCatalogFile : versionSectionItem.FirstChild.InnerText;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.ntamd64\"]");
            string catalogFileNTAMD64 = (versionSectionItem == null) ? bestPossibleCatalogFile : versionSectionItem.FirstChild.InnerText;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.ntarm\"]");
            string catalogFileNTArm = (versionSectionItem == null) ? bestPossibleCatalogFile : versionSectionItem.FirstChild.InnerText;

            versionSectionItem = versionSection.SelectSingleNode("item[@key=\"catalogfile.ntarm64\"]");
            string catalogFileNTArm64 = (versionSectionItem == null) ? bestPossibleCatalogFile : versionSectionItem.FirstChild.InnerText;

            ListDictionary uniqueCatalogFileNames = new ListDictionary();

            if (catalogFileNTX86.Length > 0)
            {
                uniqueCatalogFileNames.Add(catalogFileNTX86, OperatingSystems.AllX86);
            }

            if (catalogFileNTIA64.Length > 0)
            {
                // ListDictionary.Add throws on a duplicate key, so a name that is already present
                // gets its flags OR-ed in place instead.
                if (uniqueCatalogFileNames.Contains(catalogFileNTIA64))
                {
                    uniqueCatalogFileNames[catalogFileNTIA64] = (OperatingSystems)
                        uniqueCatalogFileNames[catalogFileNTIA64] | OperatingSystems.AllIA64;
                }
                else
                {
                    uniqueCatalogFileNames.Add(catalogFileNTIA64, OperatingSystems.AllIA64);
                }
            }

            if (catalogFileNTAMD64.Length > 0)
            {
                if (uniqueCatalogFileNames.Contains(catalogFileNTAMD64))
                {
                    uniqueCatalogFileNames[catalogFileNTAMD64] = (OperatingSystems)
                        uniqueCatalogFileNames[catalogFileNTAMD64] | OperatingSystems.AllX64;
                }
                else
                {
                    uniqueCatalogFileNames.Add(catalogFileNTAMD64, OperatingSystems.AllX64);
                }
            }

            if (catalogFileNTArm.Length > 0)
            {
                if (uniqueCatalogFileNames.Contains(catalogFileNTArm))
                {
                    uniqueCatalogFileNames[catalogFileNTArm] = (OperatingSystems)
                        uniqueCatalogFileNames[catalogFileNTArm] | OperatingSystems.AllARM;
                }
                else
                {
                    uniqueCatalogFileNames.Add(catalogFileNTArm, OperatingSystems.AllARM);
                }
            }

            if (catalogFileNTArm64.Length > 0)
            {
                if (uniqueCatalogFileNames.Contains(catalogFileNTArm64))
                {
                    uniqueCatalogFileNames[catalogFileNTArm64] = (OperatingSystems)
                        uniqueCatalogFileNames[catalogFileNTArm64] | OperatingSystems.AllARM64;
                }
                else
                {
                    uniqueCatalogFileNames.Add(catalogFileNTArm64, OperatingSystems.AllARM64);
                }
            }

            _catalogFileNames = new ListDictionary();
            StringCollection resolvedCatalogFileNames;
            foreach (string catalogFileName in uniqueCatalogFileNames.Keys)
            {
                // Tokens in a catalog name may resolve to several names, and each becomes its own
                // key with the same flags. The leading separator is trimmed because Path.Combine
                // drops its first argument when the second one is rooted.
                resolvedCatalogFileNames = _stringsUtility.ResolveTokens(catalogFileName, true);
                foreach (string resolvedCatalogFileName in resolvedCatalogFileNames)
                {
                    _catalogFileNames.Add(
                        Path.Combine(_infAbsolutePath, resolvedCatalogFileName.TrimStart(Path.DirectorySeparatorChar)),
                        uniqueCatalogFileNames[catalogFileName]);
                }
            }
        }

        /// <summary>
        /// Joins every field of the destinationdirs item keyed by the given name with commas, so
        /// fields 12 and drivers give 12,drivers. Returns an empty string when no such item exists.
        /// </summary>
        private string FindDestinationDirectory(string fileListSectionName)
        {
            StringBuilder destinationDirectoryBuilder = new StringBuilder(128);

            XmlNode destinationDirectoryNode = _driverInfXml.SelectSingleNode(
                string.Format(
                    CultureInfo.InvariantCulture, 
                    "section[@name=\"destinationdirs\"]/item[@key=\"{0}\"]", 
                    fileListSectionName));

            if (null != destinationDirectoryNode)
            {
                for (int i = 0; i < destinationDirectoryNode.ChildNodes.Count; i++)
                {
                    if (i > 0)
                    {
                        destinationDirectoryBuilder.Append(',');
                    }

                    destinationDirectoryBuilder.Append(destinationDirectoryNode.ChildNodes[i].InnerText);
                }
            }

            return destinationDirectoryBuilder.ToString();
        }

        /// <summary>
        /// For each catalog in the map, ensures the file node has one catalog child of that name.
        /// Its operatingSystems becomes the intersection of the repository, file and catalog sets.
        /// Example: a repository covering AllX64, a file for AllX64|AllX86 and a catalog for AllX64
        /// give AllX64. A later call overwrites that value, so callers pass the file's accumulated
        /// set.
        /// </summary>
        private void IncludeFileInCatalogs(XmlNode file, OperatingSystems fileOperatingSystems)
        {
            foreach (string catalogFileName in _catalogFileNames.Keys)
            {
                XmlNode catalogNode = file.SelectSingleNode(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "catalog[@name=\"{0}\"]", catalogFileName));

                // Check if a catalog is already leveraged by this file (i.e. catalog reuse by multiple INF sections)
                // If not create a new node by that catalog name and append it to the original file node.
                if (null == catalogNode)
                {
                    catalogNode = _driverPackageXml.CreateElement("catalog");
                    AppendAttribute(catalogNode, "name", catalogFileName);
                    file.AppendChild(catalogNode);
                }

                // The catalog covers this file for the operating systems common to the repository,
                // the file and the catalog declaration.
                AppendAttribute(
                    catalogNode, 
                    "operatingSystems", 
                    _operatingSystems & fileOperatingSystems & (OperatingSystems)_catalogFileNames[catalogFileName]);
            }
        }
        
        /// <summary>
        /// Tags every catalog node with CatalogIdentifierAttribute and with each enabled global
        /// attribute. Each package file then receives at most one signatureAttribute, looked up
        /// first by its name and, only when that finds no entry, by its decompressedName.
        /// </summary>
        private void MarkUpFilesWithSignatureAttributes()
        {
            // SignatureAttributes can be declared in a global fashion
            // in signatureAttributes sections that are not subject to a
            // specific file.
            ICollection<string> globalAttributes = new Collection<string>();

            ICollection<string> generalFileAttributes = new Collection<string>();

            // File-specific attributes, keyed case-insensitively by file name.
            IDictionary<string, ICollection<string>> fileSpecificAttributes 
                = new Dictionary<string, ICollection<string>>(StringComparer.OrdinalIgnoreCase);

            GetInfCatalogFiles(globalAttributes, generalFileAttributes, fileSpecificAttributes, _driverInfXml);

            XmlNodeList catalogNodes = _driverPackageXml.FirstChild.SelectNodes(Constants.XPathCatalogNodes);

            foreach (XmlNode catalogNode in catalogNodes)
            {
                AppendAttribute(catalogNode, "CatalogIdentifierAttribute", bool.TrueString);

                foreach (string catalogAttribute in globalAttributes)
                {
                    if (Constants.GlobalInfAttributeToCatalogAttribute.ContainsKey(catalogAttribute))
                    {
                        AppendAttribute(catalogNode, catalogAttribute, bool.TrueString);
                    }
                }
            }

            // Now for each of the driver package files, see if the name is included in the per-file 
            // signature attribute entries. If so, add the attributes identified to the package.
            foreach (XmlNode node in _driverPackageXml.SelectNodes("/driverPackage/file"))
            {
                ICollection<string> fileAttributes;
                // Check the original name (that is the one referenced from INF).
                string fileName = node.Attributes["name"].Value;
                // The lookup ignores case because the dictionary uses OrdinalIgnoreCase. An entry
                // whose first value is empty adds nothing.
                if (fileSpecificAttributes.TryGetValue(fileName, out fileAttributes))
                {
                    // Only one attribute is applied per file.
                    string attrib = fileAttributes.FirstOrDefault();

                    if (string.IsNullOrEmpty(attrib))
                    {
                        continue;
                    }

                    AppendAttribute(node, "signatureAttribute", attrib);
                }
                else if (null != node.Attributes["decompressedName"])
                {
                    // Check the decompressed name if present.
                    string decompressedName = node.Attributes["decompressedName"].Value;
                    // decompressedName is set during copy processing on files whose type ends with
                    // an underscore, so such files can be matched by their expanded name.
                    if (fileSpecificAttributes.TryGetValue(decompressedName, out fileAttributes))
                    {
                        string attrib = fileAttributes.FirstOrDefault();
                        if (string.IsNullOrEmpty(attrib))
                        {
                            continue;
                        }
                        AppendAttribute(node, "signatureAttribute", attrib);
                    }
                }
            }
        }

        /// <summary>
        /// Fills globalAttributes from the signatureattributes.* sections and
        /// fileSpecificAttributes from the signatureattributes section. It throws when a global
        /// value is not a boolean, when a file uses the drm attribute without a numeric drmlevel,
        /// or when a file attribute lacks the signatureattributes. prefix.
        /// </summary>
        private void GetInfCatalogFiles(
            ICollection<string> globalAttributes,
            ICollection<string> generalFileAttributes,
            IDictionary<string, ICollection<string>> fileSpecificAttributes, 
            XmlNode infNode)
        {
            // First, get the drmlevel in case attribute definition
            // uses it.
            XmlNode drmlevelNode = infNode.SelectSingleNode("section/item[@key='drmlevel']");
            // Takes the first drmlevel item in any section. InnerText joins all of the item's
            // fields, so it parses only when the item holds a single integer.
            int drmlevel = -1;
            bool hasValidDrmLevel = (null != drmlevelNode) 
                && int.TryParse(drmlevelNode.InnerText, out drmlevel);

            // Under the [signatureAttributes.*] sections, package level
            // attributes are defined.
            XmlNodeList signatureAttributesNode =
                infNode.SelectNodes("section[starts-with(@name, 'signatureattributes.')]/item[@key]");

            foreach (XmlNode signatureAttribute in signatureAttributesNode)
            {
                string signatureAttributeName = signatureAttribute.Attributes["key"].Value;
               
                // Each field of the item is checked. A key missing from
                // Constants.GlobalInfAttributeToCatalogAttribute is ignored, true adds the key,
                // and false adds nothing. A key given as true more than once is added more than
                // once.
                foreach (XmlNode signatureAttributeField in signatureAttribute)
                {
                    if (Constants.GlobalInfAttributeToCatalogAttribute.ContainsKey(signatureAttributeName))
                    {
                        bool attributeValue;
                        if(bool.TryParse(signatureAttributeField.InnerText, out attributeValue))
                        {                
                            if(attributeValue)
                            {
                                globalAttributes.Add(signatureAttributeName);
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Inf signature attribute {0} must be 'true' "
                                + "or 'false", signatureAttributeName);
                        }
                    }
                }
            }

            // Within the [signatureAtrributes] section, per-file
            // attributes are defined.
            XmlNodeList generalFileSignatureAttributes = 
                infNode.SelectNodes("section[@name = 'signatureattributes']/item[@key]");

            foreach (XmlNode attribute in generalFileSignatureAttributes)
            {
                string attributeFilename = attribute.Attributes["key"].Value;
                ICollection<string> attributeValues = new List<string>();
                foreach (XmlNode attributeNode in attribute)
                {
                    string attributeString = attributeNode.InnerText;
                    // Example: with a drmlevel of 1300, signatureattributes.drm becomes
                    // drmlevel1300.
                    if (attributeString.Equals("signatureattributes.drm", StringComparison.OrdinalIgnoreCase))
                    {
                        if (hasValidDrmLevel)
                        {
                            attributeValues.Add("drmlevel" + Convert.ToString(drmlevel));
                        }
                        else
                        {
                            throw new FormatException(
                                string.Format("Inf does not contain a definition for drm attribute but uses it for file: {0}", attributeFilename));
                        }
                    }
                    else
                    {
                        // Parse the file signature attribute name from its
                        // 'signatureattributes.' prefixed form.
                        string parsedAttributeString;
                        // Example: signatureattributes.hal becomes hal. Any other shape throws
                        // instead of being skipped.
                        if (!TryParseAttributeType(attributeString, out parsedAttributeString))
                        {
                            throw new ArgumentException(
                                string.Format(
                                    "AttributeString {0} must be in the form 'signatureattributes.attributetype' ", attributeString));
                        }
                        attributeValues.Add(parsedAttributeString);
                    }
                }

                // The first item for a file name wins. Later items with the same name, compared
                // ignoring case, are dropped.
                if (!fileSpecificAttributes.ContainsKey(attributeFilename))
                {
                    fileSpecificAttributes.Add(attributeFilename, attributeValues);
                }
            }        
        }

        /// <summary>
        /// Tags each SourceDisksFiles section (true) or SourceDisksNames section (false) with the
        /// architectures it serves and records which suffixed sections exist. Suffixed sections get
        /// their own architecture. The undecorated section gets every architecture that has no
        /// suffixed section of the same kind. Example: sourcedisksfiles.amd64 plus sourcedisksfiles
        /// gives the latter AllARM64|AllARM|AllIA64|AllX86.
        /// </summary>
        private void MarkSourceDisksSections(bool isSourceDisksFilesSection)
        {
            XmlNodeList sourceDisksSectionNodes;

            // Yields a second format such as section[@name="sourcedisksfiles{0}"], which is filled
            // with each suffix below. Exact name equality keeps .arm and .arm64 apart.
            string xPathSourceDisksSections = string.Format(
                CultureInfo.InvariantCulture,
                "section[@name=\"{0}\"]",
                isSourceDisksFilesSection
                    ? "sourcedisksfiles{0}"
                    : "sourcedisksnames{0}");

            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    xPathSourceDisksSections,
                    SourceDisksARM64PlatformExtension));

            if (sourceDisksSectionNodes.Count > 0)
            {
                if (isSourceDisksFilesSection)
                {
                    _foundARM64SdfSection = true;
                }
                else
                {
                    _foundARM64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(
                        sourceDisksSectionNode, 
                        "operatingSystems", 
                        OperatingSystems.AllARM64);
                }
            }

            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    xPathSourceDisksSections,
                    SourceDisksARMPlatformExtension));

            if (sourceDisksSectionNodes.Count > 0)
            {
                if (isSourceDisksFilesSection)
                {
                    _foundARMSdfSection = true;
                }
                else
                {
                    _foundARMSdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(
                        sourceDisksSectionNode, "operatingSystems", OperatingSystems.AllARM);
                }
            }

            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    xPathSourceDisksSections,
                    SourceDisksIA64PlatformExtension));

            if (sourceDisksSectionNodes.Count > 0)
            {
                if (isSourceDisksFilesSection)
                {
                    _foundIA64SdfSection = true;
                }
                else
                {
                    _foundIA64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(
                        sourceDisksSectionNode, "operatingSystems", OperatingSystems.AllIA64);
                }
            }

            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    xPathSourceDisksSections,
                    SourceDisksAmd64PlatformExtension));

            if (sourceDisksSectionNodes.Count > 0)
            {
                if (isSourceDisksFilesSection)
                {
                    _foundAmd64SdfSection = true;
                }
                else
                {
                    _foundAmd64SdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(
                        sourceDisksSectionNode, "operatingSystems", OperatingSystems.AllX64);
                }
            }

            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    xPathSourceDisksSections,
                    SourceDisksX86PlatformExtension));

            if (sourceDisksSectionNodes.Count > 0)
            {
                if (isSourceDisksFilesSection)
                {
                    _foundX86SdfSection = true;
                }
                else
                {
                    _foundX86SdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(
                        sourceDisksSectionNode, "operatingSystems", OperatingSystems.AllX86);
                }
            }

            // The undecorated section is examined last so all suffix flags for this section kind
            // are already known.
            sourceDisksSectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture, xPathSourceDisksSections, string.Empty));

            if (sourceDisksSectionNodes.Count > 0)
            {
                OperatingSystems osSupported = OperatingSystems.None;
            
                if (isSourceDisksFilesSection ? !_foundARM64SdfSection : !_foundARM64SdnSection)
                {
                    osSupported |= OperatingSystems.AllARM64;
                }
            
                if (isSourceDisksFilesSection ? !_foundARMSdfSection : !_foundARMSdnSection)
                {
                    osSupported |= OperatingSystems.AllARM;
                }
            
                if (isSourceDisksFilesSection ? !_foundIA64SdfSection : !_foundIA64SdnSection)
                {
                    osSupported |= OperatingSystems.AllIA64;
                }
            
                if (isSourceDisksFilesSection ? !_foundAmd64SdfSection : !_foundAmd64SdnSection)
                {
                    osSupported |= OperatingSystems.AllX64;
                }
            
                if (isSourceDisksFilesSection ? !_foundX86SdfSection : !_foundX86SdnSection)
                {
                    osSupported |= OperatingSystems.AllX86;
                }

                // Set even when osSupported is None, so CreateSourceDisksSectionXPath still
                // includes the undecorated section in its queries.
                if (isSourceDisksFilesSection)
                {
                    _foundSdfSection = true;
                }
                else
                {
                    _foundSdnSection = true;
                }

                foreach (XmlNode sourceDisksSectionNode in sourceDisksSectionNodes)
                {
                    AppendAttribute(sourceDisksSectionNode, "operatingSystems", osSupported);
                }
            }
        }

        /// <summary>
        /// Tags the variants of one install section name with operatingSystems and collects each
        /// variant that applies to some architecture. Suffixed variants come first. The .nt variant
        /// covers architectures without a suffixed variant, and the undecorated one covers them
        /// only when no .nt variant exists; otherwise it gets None and is not collected. Example:
        /// defaultinstall.ntamd64 plus defaultinstall.nt gives .nt AllARM64|AllARM|AllIA64|AllX86
        /// and leaves defaultinstall at None.
        /// </summary>
        private void MarkInstallSections(ICollection<string> installSectionNames, InstallSectionType installSectionType, string installSectionName)
        {
            XmlNodeList sectionNodes;
            string installSectionNameFormat = GetInstallSectionNameFormat(installSectionType, installSectionName);

            // Factored out argument format for common string format construct
            string sectionXPathFormat = string.Format(
                CultureInfo.InvariantCulture,
                "section[@name=\"{0}\"]", 
                installSectionNameFormat);

            bool foundArm64InstallSection = false;
            bool foundArmInstallSection = false;
            bool foundIA64InstallSection = false;
            bool foundAmd64InstallSection = false;
            bool foundX86InstallSection = false;
            bool foundNTInstallSection = false;

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    Arm64PlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundArm64InstallSection = true;

                // Only the first node's name is added. All matches share that name, and the
                // copyfiles XPath selects every section carrying it.
                installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", OperatingSystems.AllARM64);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    ArmPlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundArmInstallSection = true;

                installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", OperatingSystems.AllARM);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    IA64PlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundIA64InstallSection = true;

                installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", OperatingSystems.AllIA64);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    Amd64PlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundAmd64InstallSection = true;

                installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", OperatingSystems.AllX64);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    X86PlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundX86InstallSection = true;

                installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", OperatingSystems.AllX86);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    NTPlatformExtension));
            if (sectionNodes.Count > 0)
            {
                foundNTInstallSection = true;

                OperatingSystems ntSectionOperatingSystems = OperatingSystems.None;

                if (false == foundArm64InstallSection)
                {
                    ntSectionOperatingSystems |= OperatingSystems.AllARM64;
                }

                // Make sure the '.NT' install sections can never resolve the .ntarm specific
                // files
                if (false == foundArmInstallSection)
                {
                    ntSectionOperatingSystems |= OperatingSystems.AllARM;
                }
                
                if (false == foundIA64InstallSection)
                {
                    ntSectionOperatingSystems |= OperatingSystems.AllIA64;
                }

                if (false == foundAmd64InstallSection)
                {
                    ntSectionOperatingSystems |= OperatingSystems.AllX64;
                }

                if (false == foundX86InstallSection)
                {
                    ntSectionOperatingSystems |= OperatingSystems.AllX86;
                }

                // When every architecture has a suffixed section, the .nt variant is tagged None
                // and left out of the list.
                if (ntSectionOperatingSystems != OperatingSystems.None)
                {
                    installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);
                }

                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, "operatingSystems", ntSectionOperatingSystems);
                }
            }

            sectionNodes = _driverInfXml.SelectNodes(
                string.Format(
                    CultureInfo.InvariantCulture,
                    sectionXPathFormat,
                    string.Empty));
            if (sectionNodes.Count > 0)
            {
                OperatingSystems noArchitectureExtensionInstallSectionOperatingSystems =
                    OperatingSystems.None;

                if (false == foundNTInstallSection)
                {
                    if (false == foundArm64InstallSection)
                    {
                        noArchitectureExtensionInstallSectionOperatingSystems |= OperatingSystems.AllARM64;
                    }

                    // Make sure the 'dot' install sections can never resolve the .ntarm specific
                    // files
                    if (false == foundArmInstallSection)
                    {
                        noArchitectureExtensionInstallSectionOperatingSystems |= OperatingSystems.AllARM;
                    }

                    if (false == foundIA64InstallSection)
                    {
                        noArchitectureExtensionInstallSectionOperatingSystems |= OperatingSystems.AllIA64;
                    }

                    if (false == foundAmd64InstallSection)
                    {
                        noArchitectureExtensionInstallSectionOperatingSystems |= OperatingSystems.AllX64;
                    }

                    if (false == foundX86InstallSection)
                    {
                        noArchitectureExtensionInstallSectionOperatingSystems |= OperatingSystems.AllX86;
                    }

                    if (noArchitectureExtensionInstallSectionOperatingSystems != OperatingSystems.None)
                    {
                        installSectionNames.Add(sectionNodes[0].Attributes["name"].Value);
                    }
                }

                // Every matched section gets the attribute, even None, because ProcessCopyFiles
                // reads it from the parent of each selected directive and skips sections tagged
                // None.
                foreach (XmlNode sectionNode in sectionNodes)
                {
                    AppendAttribute(
                        sectionNode, 
                        "operatingSystems", 
                        noArchitectureExtensionInstallSectionOperatingSystems);
                }
            }
        }

        /// <summary>
        /// Follows each manufacturer entry to its models sections and tags any models section that
        /// has no type as models. It then marks the install and coinstaller sections named by the
        /// first field of each entry. The raw first field is remembered, so a name shared by many
        /// entries is resolved and marked once. Entries with no fields are skipped.
        /// </summary>
        private void MarkDeviceDriverInstallSections(ICollection<string> installSectionNames)
        {
            XmlNodeList manufacturerSectionEntries = _driverInfXml.SelectNodes(
                "section[@name=\"manufacturer\"]/item");

            // Model section names already processed.
            StringCollection modelsSectionNameTokens = new StringCollection();

            foreach (XmlNode manufacturerSectionEntry in manufacturerSectionEntries)
            {
                string xPathModelsSectionEntries = CreateModelsSectionEntryXPath(manufacturerSectionEntry);

                XmlNodeList modelsSectionEntries = _driverInfXml.SelectNodes(xPathModelsSectionEntries);

                foreach (XmlNode modelsSectionEntry in modelsSectionEntries)
                {
                    if (null == modelsSectionEntry.ParentNode.Attributes["type"])
                    {
                        AppendAttribute(
                            modelsSectionEntry.ParentNode,
                            "type",
                            "models");
                    }

                    if (0 == modelsSectionEntry.ChildNodes.Count)
                    {
                        continue;
                    }
                    string modelNames = modelsSectionEntry.FirstChild.InnerText;

                    if (modelsSectionNameTokens.Contains(modelNames))
                    {
                        continue;
                    }

                    modelsSectionNameTokens.Add(modelNames);

                    // Resolve tokens in each model section name, and then mark up the
                    // corresponding install sections for processing.
                    StringCollection resolvedModelsSectionNames
                        = _stringsUtility.ResolveTokens(modelNames, true);

                    foreach (string resolvedModelsSectionName in resolvedModelsSectionNames)
                    {
                        MarkInstallSections(
                            installSectionNames,
                            InstallSectionType.DeviceDriver,
                            resolvedModelsSectionName);
                        MarkInstallSections(
                            installSectionNames,
                            InstallSectionType.DeviceDriverCoInstaller,
                            resolvedModelsSectionName);
                    }
                }
            }
        }

        private string CreateModelsSectionEntryXPath(XmlNode manufacturerSectionEntry)
        {
            string manufacturerSectionNameToken = manufacturerSectionEntry.FirstChild.InnerText;

            StringBuilder xPath = new StringBuilder(128);

            xPath.Append("section[@name=\"");
            xPath.Append(manufacturerSectionNameToken);
            xPath.Append('"');

            for (int i = 1; i < manufacturerSectionEntry.ChildNodes.Count; i++)
            {
                xPath.Append(" or @name=\"");
                xPath.Append(manufacturerSectionNameToken);
                xPath.Append('.');
                xPath.Append(manufacturerSectionEntry.ChildNodes[i].InnerText);
                xPath.Append('"');
            }

            xPath.Append("]/item");

            return _stringsUtility.ResolveTokensInXPath(xPath.ToString());
        }

        /// <summary>
        /// Selects the copyfiles items of all given install sections in one query and follows each
        /// file list section they name. Each section's operatingSystems attribute becomes the set
        /// passed down the chain. An empty collection returns before any XPath is built.
        /// </summary>
        private void ProcessCopyFiles(IEnumerable<string> installSectionNames)
        {
            // Return without constructing any xPath if we do not have any install sections to operate upon
            OperatingSystems installSectionOperatingSystems;
            XmlNodeList copyFilesDirectives;
            if (installSectionNames.Count() > 0)
            {
                copyFilesDirectives = _driverInfXml.SelectNodes(
                CreateCopyFilesDirectivesXPath(installSectionNames));
            }
            else
            {
                return;
            }

            foreach (XmlNode copyFilesDirective in copyFilesDirectives)
            {
                // Requires the parent section to carry operatingSystems. MarkInstallSections sets
                // it on every section whose name it collects.
                installSectionOperatingSystems = OSUtility.Parse(
                    copyFilesDirective.ParentNode.Attributes["operatingSystems"].Value);

                // Skip the copyFiles directive if its install section applies to no operating system.
                if (OperatingSystems.None == installSectionOperatingSystems)
                {
                    continue;
                }

                // Runs before the fields are read, so that @file entries have a matching one-item
                // section to look up below.
                NormalizeCopyFilesDirective(copyFilesDirective);

                foreach (XmlNode copyFilesDirectiveChildNode in copyFilesDirective.ChildNodes)
                {
                    // A field can resolve to several section names, and each one is processed on
                    // its own.
                    StringCollection copyFileNames = _stringsUtility.ResolveTokens(
                                        copyFilesDirectiveChildNode.InnerText, true);

                    foreach (string copyFileSectionName in copyFileNames)
                    {
                        // Example: a section with no destinationdirs entry falls back to the
                        // DefaultDestDir value read at the start of Process.
                        string destinationDirectory = FindDestinationDirectory(copyFileSectionName);
                        if (0 == destinationDirectory.Length)
                        {
                            destinationDirectory = _defaultDestinationDirs;
                        }

                        XmlNodeList fileListSectionItems = _driverInfXml.SelectNodes(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "section[@name=\"{0}\"]/item",
                                copyFileSectionName));

                        ProcessFileListSectionItems(
                            installSectionOperatingSystems,
                            destinationDirectory,
                            fileListSectionItems);
                    }
                }
            }
        }

        /// <summary>
        /// For each file list item, finds SourceDisksFiles items keyed by its destination or source
        /// name, searching only the sections that apply to the install section's architectures.
        /// When no section applies or nothing matches, the item gets sourceDisksFilesError=1 and is
        /// skipped.
        /// </summary>
        private void ProcessFileListSectionItems(
            OperatingSystems installSectionOS, string destinationDirectory, XmlNodeList fileListSectionItems)
        {
            string destinationFileName;
            string sourceFileName;
            int fileCopyFlag;

            foreach (XmlNode fileListSectionItem in fileListSectionItems)
            {
                ParseFileListSectionItem(
                    fileListSectionItem, out destinationFileName, out sourceFileName, out fileCopyFlag);

                XmlNodeList sourceDisksFilesItems = null;

                // Requested once per item, but served from the cache after the first request for
                // this operating-system set.
                string xPathSourceDisksFiles = GetSourceDisksSectionXPath(installSectionOS, true);

                if (xPathSourceDisksFiles.Length > 0)
                {
                    // Both names are tested because SourceDisksFiles may list a file under either
                    // its destination name or its source name.
                    xPathSourceDisksFiles += _stringsUtility.ResolveTokensInXPath(
                        string.Format(
                            CultureInfo.InvariantCulture, 
                            "/item[@key=\"{0}\" or @key=\"{1}\"]", 
                            destinationFileName, 
                            sourceFileName));
                    sourceDisksFilesItems = _driverInfXml.SelectNodes(xPathSourceDisksFiles);
                }

                if (null == sourceDisksFilesItems || 0 == sourceDisksFilesItems.Count)
                {
                    AppendAttribute(
                        fileListSectionItem, "sourceDisksFilesError", 1);
                    continue;
                }
                
                ProcessSourceDisksFilesItems(
                    installSectionOS,
                    destinationDirectory,
                    fileListSectionItem,
                    destinationFileName,
                    sourceFileName,
                    fileCopyFlag,
                    sourceDisksFilesItems);
            }
        }

        /// <summary>
        /// For each matching SourceDisksFiles item, looks up its disk id in the applicable
        /// SourceDisksNames sections; a miss tags the item with sourceDisksNamesError=1. The item's
        /// own section set is carried on as sdfOS for the installationError test.
        /// </summary>
        private void ProcessSourceDisksFilesItems(
            OperatingSystems installSectionOS,
            string destinationDirectory,
            XmlNode fileListSectionItem,
            string destinationFileName,
            string sourceFileName,
            int fileCopyFlag,
            XmlNodeList sdfItems)
        {
            OperatingSystems sdfOS;
            string diskId;
            string sourceSubDirectory;
            foreach (XmlNode sourceDisksFilesItem in sdfItems)
            {
                sdfOS = OSUtility.Parse(sourceDisksFilesItem.ParentNode.Attributes["operatingSystems"].Value);
                ParseSourceDisksFilesItem(
                    sourceDisksFilesItem, out diskId, out sourceSubDirectory);

                XmlNodeList sourceDisksNamesItems = null;

                string xpathSourceDisksNames = GetSourceDisksSectionXPath(installSectionOS, false);

                if (xpathSourceDisksNames.Length > 0)
                {
                    xpathSourceDisksNames += _stringsUtility.ResolveTokensInXPath(
                        string.Format(
                            CultureInfo.InvariantCulture, "/item[@key=\"{0}\"]", diskId));

                    sourceDisksNamesItems = _driverInfXml.SelectNodes(xpathSourceDisksNames);
                }

                if (null == sourceDisksNamesItems || 0 == sourceDisksNamesItems.Count)
                {
                    AppendAttribute(
                        sourceDisksFilesItem, "sourceDisksNamesError", 1);
                    continue;
                }

                ProcessSourceDisksNamesItems(
                    installSectionOS,
                    destinationDirectory,
                    fileListSectionItem,
                    destinationFileName,
                    sourceFileName,
                    fileCopyFlag,
                    sdfOS,
                    sourceSubDirectory,
                    sourceDisksNamesItems);
            }
        }

        /// <summary>
        /// Combines each disk path with the subdirectory into a package path and finds the package
        /// file nodes it refers to. It then records destination name, folder, copy flag, operating
        /// systems and catalogs on those nodes.
        /// </summary>
        private void ProcessSourceDisksNamesItems(
            OperatingSystems installSectionOS,
            string destinationDirectory,
            XmlNode fileListSectionItem,
            string destinationFileName,
            string sourceFileName,
            int fileCopyFlag,
            OperatingSystems sdfOS,
            string sdfPath,
            XmlNodeList sdnItems)
        {
            OperatingSystems sdnOS;
            string sdnPath;
            string filePath;
            string xPathPhysicalFile;
            foreach (XmlNode sourceDisksNamesItem in sdnItems)
            {
                sdnOS = OSUtility.Parse(sourceDisksNamesItem.ParentNode.Attributes["operatingSystems"].Value);
                ParseSourceDisksNamesItem(
                    sourceDisksNamesItem, out sdnPath);
                 filePath = ConstructFilePath(sdnPath, sdfPath);

                // A parent segment left after simplification means the path climbs above the root.
                // For example, \drv with disk path \..\.. ends as \..\. Such disks get
                // directoryExcursionError=1 and no file is matched.
                if (filePath.IndexOf(ParentFolderIndicator, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    AppendAttribute(
                        sourceDisksNamesItem, "directoryExcursionError", 1);
                    continue;
                }

                // Targeting the file by its path within the main package first.
                xPathPhysicalFile = CreatePhysicalFileXPath(
                    destinationFileName, sourceFileName, filePath, false);

                // Tokens are resolved before the path is simplified, because resolution can bring
                // separators or dot segments into the path value.
                xPathPhysicalFile = _stringsUtility.ResolveTokensInXPath(xPathPhysicalFile);

                xPathPhysicalFile = SimplifyPhysicalFileXPath(xPathPhysicalFile);

                XmlNodeList physicalFiles = _driverPackageXml.SelectNodes(xPathPhysicalFile);

                // If not found, look for the file inside cabinets.

                if (physicalFiles.Count == 0)
                {
                    // Targeting the file by its location
                    xPathPhysicalFile = CreatePhysicalFileXPath(
                        destinationFileName, sourceFileName, _directorySeparatorChar, true);

                    // Cabinet contents are matched at a path of a single separator under any file
                    // node, whatever the disk path was.
                    physicalFiles = _driverPackageXml.SelectNodes(_stringsUtility.ResolveTokensInXPath(xPathPhysicalFile));
                    if (physicalFiles.Count == 0)
                    {
                        // installationError is set only when the file is needed on some
                        // architecture shared by the repository, install section, SourceDisksFiles
                        // section and SourceDisksNames section. A file missing only for excluded
                        // architectures is not flagged.
                        if (
                            0
                            != (_operatingSystems & installSectionOS & sdfOS & sdnOS))
                        {
                            AppendAttribute(
                                fileListSectionItem, "installationError", 1);
                        }
                    }
                }

                StringCollection copiedFileNames;
                OperatingSystems copyInfOS;

                // When nothing matched, this loop does nothing. Each matched file node must
                // already carry an operatingSystems attribute, because it is read back below.
                foreach (XmlNode physicalFile in physicalFiles)
                {
                    // A tokenized destination name can resolve to several names. The attributes
                    // set per name overwrite each other, so the last name wins for
                    // destinationName, destinationDirs and copyFlag.
                    copiedFileNames = _stringsUtility.ResolveTokens(
                        destinationFileName, true);
                    foreach (string copiedFileName in copiedFileNames)
                    {
                        if (copiedFileName.EndsWith(
                                            ".inf", 
                                            StringComparison.OrdinalIgnoreCase))
                        {
                            if (null == physicalFile.Attributes["copyInf"])
                            {
                                copyInfOS = OperatingSystems.None;
                            }
                            else
                            {
                                copyInfOS = OSUtility.Parse(physicalFile.Attributes["copyInf"].Value);
                            }

                            // copyInf accumulates across calls: the previous value is OR-ed with
                            // the install section set limited to the repository.
                            copyInfOS |= installSectionOS & _operatingSystems;
                            
                            AppendAttribute(
                                physicalFile, "copyInf", copyInfOS);
                        }

                        AppendAttribute(
                            physicalFile, "destinationDirs", destinationDirectory);

                        AppendAttribute(
                            physicalFile, "destinationName", copiedFileName);
                        AppendAttribute(
                            physicalFile, "copyFlag", fileCopyFlag);

                        // Handle case in which file was compressed into a CAB: the type ends with '_'.
                        if (null != physicalFile.Attributes["type"])
                        {
                            string fileType = physicalFile.Attributes["type"].Value; 
                            // Example: a file named drv.sy_ copied as drv.sys gets
                            // decompressedName drv.sys from Path.ChangeExtension.
                            if (fileType.EndsWith("_"))
                            {
                                string cabinetFileName = physicalFile.Attributes["name"].Value;
                                AppendAttribute(
                                    physicalFile,
                                    "decompressedName",
                                    Path.ChangeExtension(cabinetFileName, Path.GetExtension(copiedFileName)));
                            }
                        }

                        // The file's set grows with each install section that copies it, and its
                        // catalog coverage is recomputed from the grown set.
                        copyInfOS = OSUtility.Parse(physicalFile.Attributes["operatingSystems"].Value);
                        copyInfOS |= installSectionOS;
                        AppendAttribute(
                            physicalFile, "operatingSystems", copyInfOS);

                        IncludeFileInCatalogs(physicalFile, copyInfOS);
                    }
                }
            }
        }

        private void NormalizeCopyFilesDirective(XmlNode copyFilesDirective)
        {
            foreach (XmlNode fileListSectionNameNode in copyFilesDirective.ChildNodes)
            {
                if (fileListSectionNameNode.InnerText.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    // A copyFiles entry preceded by '@' names a single file directly. Normalize it into
                    // a file list section so that the next steps can handle it uniformly.
                    XmlElement fakeSection = _driverPackageXml.CreateElement("section");
                    AppendAttribute(fakeSection, "name", fileListSectionNameNode.InnerText);
                    
                    XmlElement fakeItem = _driverPackageXml.CreateElement("item");
                    
                    XmlElement fakeField = _driverPackageXml.CreateElement("field");
                    fakeItem.AppendChild(fakeField);

                    fakeSection.AppendChild(fakeItem);
                    
                    _driverInfXml.AppendChild(fakeSection);

                    // Remove @
                    fakeField.InnerText = fileListSectionNameNode.InnerText.Substring(1);
                }
            }
        }

        /// <summary>
        /// Returns the cached section XPath for this operating-system set and section kind,
        /// building it on first use. The key joins the set's text with True or False.
        /// </summary>
        private string GetSourceDisksSectionXPath(
            OperatingSystems installSectionOperatingSystems,
            bool isSourceDisksFilesSection)
        {
            string mapKey = installSectionOperatingSystems.ToString() + isSourceDisksFilesSection.ToString(CultureInfo.InvariantCulture);

            string xPath = (string)_xPathSourceDisks[mapKey];
            if (null == xPath)
            {
                xPath = CreateSourceDisksSectionXPath(installSectionOperatingSystems, isSourceDisksFilesSection);

                _xPathSourceDisks.Add(mapKey, xPath);
            }

            return xPath;
        }

        private string CreateSourceDisksSectionXPath(
            OperatingSystems installSectionOperatingSystems,
            bool isSourceDisksFilesSection)
        {
            string sourceDiskSectionType;
            bool foundAmd64SdSection;
            bool foundARM64SdSection;
            bool foundARMSdSection;
            bool foundIA64SdSection;
            bool foundX86SdSection;
            bool foundSdSection;

            if (isSourceDisksFilesSection)
            {
                foundARM64SdSection = _foundARM64SdfSection;
                foundARMSdSection = _foundARMSdfSection;
                foundAmd64SdSection = _foundAmd64SdfSection;
                foundIA64SdSection = _foundIA64SdfSection;
                foundX86SdSection = _foundX86SdfSection;
                foundSdSection = _foundSdfSection;
                sourceDiskSectionType = "sourcedisksfiles";
            }
            else
            {
                foundARM64SdSection = _foundARM64SdnSection;
                foundARMSdSection = _foundARMSdnSection;
                foundAmd64SdSection = _foundAmd64SdnSection;
                foundIA64SdSection = _foundIA64SdnSection;
                foundX86SdSection = _foundX86SdnSection;
                foundSdSection = _foundSdnSection;
                sourceDiskSectionType = "sourcedisksnames";
            }

            StringBuilder xPath = new StringBuilder(164);

            if (OSUtility.Contains(installSectionOperatingSystems, OperatingSystems.AllARM64))
            {
                if (foundARM64SdSection)
                {
                    xPath.Append("@name=\"");
                    xPath.Append(sourceDiskSectionType);
                    xPath.Append(SourceDisksARM64PlatformExtension);
                    xPath.Append("\" or ");
                }
            }

            if (OSUtility.Contains(installSectionOperatingSystems, OperatingSystems.AllARM))
            {
                if (foundARMSdSection)
                {
                    xPath.Append("@name=\"");
                    xPath.Append(sourceDiskSectionType);
                    xPath.Append(SourceDisksARMPlatformExtension);
                    xPath.Append("\" or ");
                }
            }

            if (OSUtility.Contains(installSectionOperatingSystems, OperatingSystems.AllX64))
            {
                if (foundAmd64SdSection)
                {
                    xPath.Append("@name=\"");
                    xPath.Append(sourceDiskSectionType);
                    xPath.Append(SourceDisksAmd64PlatformExtension);
                    xPath.Append("\" or ");
                }
            }

            if (OSUtility.Contains(installSectionOperatingSystems, OperatingSystems.AllIA64))
            {
                if (foundIA64SdSection)
                {
                    xPath.Append("@name=\"");
                    xPath.Append(sourceDiskSectionType);
                    xPath.Append(SourceDisksIA64PlatformExtension);
                    xPath.Append("\" or ");
                }
            }

            if (OSUtility.Contains(installSectionOperatingSystems, OperatingSystems.AllX86))
            {
                if (foundX86SdSection)
                {
                    xPath.Append("@name=\"");
                    xPath.Append(sourceDiskSectionType);
                    xPath.Append(SourceDisksX86PlatformExtension);
                    xPath.Append("\" or ");
                }
            }

            if (foundSdSection)
            {
                xPath.Append("@name=\"");
                xPath.Append(sourceDiskSectionType);
                xPath.Append("\" or ");
            }

            // The section[ prefix and the closing bracket are added only when some name was
            // appended, and the trailing " or " is removed first.
            if (xPath.Length > 0)
            {
                xPath.Insert(0, "section[");
                xPath.Remove(xPath.Length - 4, 4);
                xPath.Append(']');
            }

            return xPath.ToString();
        }
        
        /// <summary>
        /// Joins the INF path, the disk path and the subdirectory with separators after the last
        /// two, then simplifies. Example: \drv, \disk1 and x86 give \drv\disk1\x86\.
        /// </summary>
        private string ConstructFilePath(string sdnPath, string sdfPath)
        {
            // A separator is inserted between the source disk path and the subdirectory,
            // and an extra one is added at the end, in order to facilitate handling ..\ and .\ cases.
            string filePath = string.Format(
                    CultureInfo.InvariantCulture,
                    "{1}{2}{0}{3}{0}",
                    _directorySeparatorChar,
                    _infRelativePath,
                    sdnPath,
                    sdfPath);

            return SimplifyPath(filePath);
        }
        
        /// <summary>
        /// Collapses doubled separators, removes each parent segment together with the folder
        /// before it, replaces current-folder segments, then collapses again. Example: \drv\..\
        /// becomes \ and \a\.\b\\ becomes \a\b\. A parent segment at the start, or with no folder
        /// before it, is left in place and ends the loop.
        /// </summary>
        private string SimplifyPath(string path)
        {
            // Remove all multiple consecutive separator chars
            while (path.IndexOf(_multipleDirectorySeparatorChars, StringComparison.OrdinalIgnoreCase) > -1)
            {
                // Three separators in a row become two after one Replace, which is why this runs
                // in a loop.
                path = path.Replace(_multipleDirectorySeparatorChars, _directorySeparatorChar);
            }

            int parentFolderIndicatorIndex;
            int indexOfPreviousFolderName;
            while ((parentFolderIndicatorIndex = path.IndexOf(ParentFolderIndicator, StringComparison.OrdinalIgnoreCase)) > -1)
            {
                if (parentFolderIndicatorIndex == 0)
                {
                    // We cannot go above the root of the path.
                    break;
                }

                // Searches backward from just before the parent segment to find the start of the
                // folder it cancels.
                indexOfPreviousFolderName = path.LastIndexOf(_directorySeparatorChar, parentFolderIndicatorIndex - 1, StringComparison.OrdinalIgnoreCase);
                if (indexOfPreviousFolderName < 0)
                {
                    break;
                }

                // 3 represents length of "\..\" - leaving on the trailing "\" here
                path = path.Remove(indexOfPreviousFolderName, parentFolderIndicatorIndex + 3 - indexOfPreviousFolderName);
            }

            // A loop is needed because overlapping segments such as \.\.\ leave a new \.\ after
            // one pass.
            while (path.IndexOf(CurrentFolderIndicator, StringComparison.OrdinalIgnoreCase) > -1)
            {
                path = path.Replace(CurrentFolderIndicator, _directorySeparatorChar);
            }

            while (path.IndexOf(_multipleDirectorySeparatorChars, StringComparison.OrdinalIgnoreCase) > -1)
            {
                path = path.Replace(_multipleDirectorySeparatorChars, _directorySeparatorChar);
            }

            return path;
        }

        private string SimplifyPhysicalFileXPath(string xPath)
        {
            int filePathValueStartIndex = 0;
            while ((filePathValueStartIndex = xPath.IndexOf("@path=", filePathValueStartIndex, StringComparison.OrdinalIgnoreCase)) > -1)
            {
                // 7 is length of "@path=\"" string.
                filePathValueStartIndex = filePathValueStartIndex + 7;
                int filePathValueEndIndex = xPath.IndexOf("\"", filePathValueStartIndex, StringComparison.OrdinalIgnoreCase);
                string filePathValue = xPath.Substring(filePathValueStartIndex, filePathValueEndIndex - filePathValueStartIndex);
                string simplifiedFilePath = SimplifyPath(filePathValue);
                if (filePathValue != simplifiedFilePath)
                {
                    xPath = xPath.Substring(0, filePathValueStartIndex) + simplifiedFilePath + xPath.Substring(filePathValueEndIndex);
                }
            }

            return xPath;
        }

        #endregion

        #endregion

        #endregion

        #region Nested Types

        /// <summary>
        /// Selects the section name format in GetInstallSectionNameFormat. DefaultInstall and
        /// ClassInstall32 use fixed names, while device sections and their coinstaller variants use
        /// the name the caller passes.
        /// </summary>
        private enum InstallSectionType
        {
            DefaultInstall,
            ClassInstall32,
            DeviceDriver,
            DeviceDriverCoInstaller
        }

        #endregion
    }
}
