namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;
    using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;

    /// <summary>
    /// Test Results info class.
    /// </summary>
    public class TestResultsInfo
    {
        /// <summary>
        /// Operating system.
        /// </summary>
        private string _operatingSystem;

        /// <summary>
        /// Operating system enum.
        /// </summary>
        private OperatingSystems _osEnum;

        /// <summary>
        /// Architecture.
        /// </summary>
        private bool _architectureIs64;

        /// <summary>
        /// Category.
        /// </summary>
        private string _category;

        /// <summary>
        /// Subcategory.
        /// </summary>
        private string _subcategory;

        /// <summary>
        /// Qualification level.
        /// </summary>
        private string _qualificationLevel;

        /// <summary>
        /// Addl qualifications.
        /// </summary>
        private Collection<string> _addlQualifications = new Collection<string>();

        /// <summary>
        /// Is inbox.
        /// </summary>
        private bool _isInbox;

        /// <summary>
        /// Path.
        /// </summary>
        private string _path;

        /// <summary>
        /// Version.
        /// </summary>
        private string _version;

        /// <summary>
        /// DTM version number.
        /// </summary>
        private KnownDTMVersion _dtmVersion = KnownDTMVersion.Unknown;

        /// <summary>
        /// driver path.
        /// </summary>
        private string _driverPath;

        /// <summary>
        /// driver locales.
        /// </summary>
        private StringCollection _driverLocales;

        /// <summary>
        /// symbols path.
        /// </summary>
        private string _symbolsPath;

        /// <summary>
        /// package of the driver.
        /// </summary>
        private DriverPackageInfo _package;

        /// <summary>
        /// Minimum acceptable minor version of the DTM build (inclusive).
        /// MAJOR.MINOR.BUILD.PRIVATE
        /// DTM v1.6 RTM build 8318
        /// </summary>
        private static Version v16minInc = new Version(1, 6, 8318, 0);
        /// <summary>
        /// Exclusive upper bound, so any 1.6 build from 8318 up is accepted and every 1.7 or later
        /// version is rejected by SetVersion.
        /// </summary>
        private static Version v16max = new Version(1, 7, 0, 0);

        /// <summary>
        /// enum to identify DTM versions that this tool may work with
        /// </summary>
        public enum KnownDTMVersion {
            /// <summary>
            /// Unknown value, being worked out
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Everything that isn't DTM 1.6.
            /// </summary>
            VersionUnsupported,

            /// <summary>
            /// This tool's version
            /// </summary>
            Version16,
        };

        /// <summary>
        /// Initialize the object via arguments.
        /// </summary>
        /// <param name="version">The version of DTM used</param>
        /// <param name="operatingSystem">Operating system.</param>
        /// <param name="category">Category.</param>
        /// <param name="subcategory">Subcategory.</param>
        /// <param name="qualificationLevel">Qualification level.</param>
        /// <param name="isInbox">Is inbox.</param>
        /// <param name="path">Path.</param>
        public TestResultsInfo(string version, string operatingSystem, string category, string subcategory, string qualificationLevel, bool isInbox, string path)
        {
            // These defaults are set before any validation, so the collections and paths are never
            // null even on the paths that go on to throw.
            _driverLocales = new StringCollection();
            _driverPath = string.Empty;
            _symbolsPath = string.Empty;

            if (String.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException("version", "version cannot be null or empty.");
            }

            // Parsing runs before the other arguments are checked, so a malformed version string
            // fails here as CorruptCpkFile rather than as an argument error. Because the last
            // argument is false, an older build is recorded as VersionUnsupported instead of
            // throwing.
            SetVersion(version, path, false);

            if (operatingSystem == null)
            {
                throw new ArgumentNullException("operatingSystem", "operatingSystem cannot be null.");
            }

            if (operatingSystem.Length == 0)
            {
                throw new ArgumentException("operatingSystem cannot be empty.", "operatingSystem");
            }

            // Converts the friendly name into both the enum flag and the canonical display string;
            // the 64-bit flag below must be computed after this, since it reads _osEnum.
            OSUtility.ConvertUserFriendlyEx(operatingSystem, out _osEnum, out _operatingSystem);
            _architectureIs64 = OSUtility.Is64BitArchitecture(_osEnum);

            if (category == null)
            {
                throw new ArgumentNullException("category", "category cannot be null.");
            }

            if (category.Length == 0)
            {
                throw new ArgumentException("category cannot be empty.", "category");
            }

            _category = category;

            if (subcategory == null)
            {
                throw new ArgumentNullException("subcategory", "subcategory cannot be null.");
            }

            if (subcategory.Length == 0)
            {
                throw new ArgumentException("subcategory cannot be empty.", "subcategory");
            }

            _subcategory = subcategory;

            if (qualificationLevel == null)
            {
                throw new ArgumentNullException("qualificationLevel", "qualificationLevel cannot be null.");
            }

            if (qualificationLevel.Length == 0)
            {
                throw new ArgumentException("qualificationLevel cannot be empty.", "qualificationLevel");
            }

            _qualificationLevel = qualificationLevel;
            _isInbox = isInbox;

            if (path != null)
            {
                // Trailing separators are trimmed so that later comparisons of Path in
                // SameTestResults don't differ only by a final backslash.
                _path = path.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar });
            }
            else
            {
                _path = string.Empty;
            }
        }

        /// <summary>
        /// Initialize the object via .cpk file.
        /// </summary>
        /// <param name="filePath">Location of .cpk file to read from.</param>
        public TestResultsInfo(string filePath)
        {
            _driverLocales = new StringCollection();
            _driverPath = string.Empty;
            _symbolsPath = string.Empty;
            // Defaults to inbox; only a Device package whose SubmissionType is "Driver" clears
            // this further down, so Systems and cluster packages always stay inbox.
            _isInbox = true;

            if (filePath == null)
            {
                throw new ArgumentNullException("filePath", "filePath cannot be null.");
            }

            if (filePath.Length == 0)
            {
                throw new ArgumentException("filePath cannot be empty.", "filePath");
            }

            // A fresh folder under the temp path is used for each package so extractions from
            // different files can't collide; the finally block removes it on every exit path.
            string tempPath = Utility.CreateTempPath();

            try
            {
                CabinetInfo cpkFile = new CabinetInfo(filePath);

                if (!cpkFile.Exists)
                {
                    throw new FileNotFoundException(filePath + " doesn't exist.");
                }

                if (!cpkFile.IsValid())
                {
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, filePath + " is not a valid .cpk file.");
                }

                // tempPath ends with a separator from CreateTempPath, so plain concatenation yields
                // a file inside that folder.
                cpkFile.ExtractFile("SubmissionInfo.xml", tempPath + "SubmissionInfo.xml");

                if (!File.Exists(tempPath + "SubmissionInfo.xml"))
                {
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, filePath + " file doesn't have SubmissionInfo.xml.");
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(tempPath + "SubmissionInfo.xml");
                XmlNode node;

                // get the DTM version used
                node = xmlDoc.SelectSingleNode("Submission/DTMResults/DTMVersion");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "DTM Version node missing from " + filePath + "'s SubmissionInfo.xml");
                }
                else
                {
                    if (node.InnerText.Length == 0)
                    {
                        throw new SubmissionBuilderException(ErrorCode.MissingFields, "DTM Version is empty in " + filePath + "'s SubmissionInfo.xml");
                    }

                    // Here the last argument is true: a package built with a kit older than 1.6
                    // build 8318 is rejected with OldDtmBuild, not merely flagged.
                    SetVersion(node.InnerText, filePath, true);
                }

                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/OS");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "OS node missing from " + filePath + "'s SubmissionInfo.xml");
                }

                if (node.InnerText.Length == 0)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "OS is empty in " + filePath + "'s SubmissionInfo.xml");
                }

                try
                {
                    // Only ArgumentOutOfRangeException is rewrapped as a corrupt package; other
                    // exceptions from the conversion pass through unchanged.
                    OSUtility.ConvertUserFriendlyEx(node.InnerText, out _osEnum, out _operatingSystem);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, "Something wrong with the OS " + filePath + "'s SubmissionInfo.xml", e);
                }

                _architectureIs64 = OSUtility.Is64BitArchitecture(_osEnum);

                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/Category");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Category node missing from " + filePath + "'s SubmissionInfo.xml");
                }

                // The package category label is mapped onto the shorter internal name; any other
                // value, including an empty one, is rejected.
                if (string.Equals(node.InnerText, "Device Logo", StringComparison.OrdinalIgnoreCase))
                {
                    _category = "Device";
                }
                else if (string.Equals(node.InnerText, "Systems Logo", StringComparison.OrdinalIgnoreCase))
                {
                    _category = "Systems";
                }
                else if (string.Equals(node.InnerText, "Failover Cluster Solution", StringComparison.OrdinalIgnoreCase))
                {
                    _category = "Failover Cluster Solution";
                }
                else
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Category not correct in " + filePath + "'s SubmissionInfo.xml");
                }

                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/SubCategory");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "SubCategory node missing from " + filePath + "'s SubmissionInfo.xml");
                }

                if (node.InnerText.Length == 0)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "SubCategory is empty in " + filePath + "'s SubmissionInfo.xml");
                }

                _subcategory = node.InnerText;

                // work around for the subcategory "Standard" for server systems
                if (_category == "Systems" && string.Equals(_subcategory, "Standard", StringComparison.OrdinalIgnoreCase))
                {
                    _subcategory = "Server";
                }

                // This check must come after the OS has been parsed and the category set, since
                // both feed into it.
                if (IsCategoryEqualTo("Systems") &&
                    IsOperatingSystemServer2003)
                {
                     throw new SubmissionBuilderException(ErrorCode.Server2003SystemSubmissionsNoLongerAccepted, "System submissions for Windows Server 2003 are no longer accepted");
                }

                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/Qualification");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Qualification node missing from " + filePath + "'s SubmissionInfo.xml");
                }

                if (node.InnerText.Length == 0)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Qualification is empty in " + filePath + "'s SubmissionInfo.xml");
                }

                // Accept 1.6 Qualification value "Unclassified Signature"
                // Accept 1.6 Subcategory value "Server Virtualization Validation"
                // Adjust the qualification level for XP, Server 2003 and Server 2008
                bool qualSet = false;  // looking for a match
                // Order matters: the Supported subcategory overrides everything, then
                // "Unclassified Signature", then the XP/2003/2008 adjustment, and only then the
                // lookup against the known levels.
                _qualificationLevel = node.InnerText; // init with the default value
                
                if (IsSubcategoryEqualTo("Supported") || IsSubcategoryEqualTo("Server Virtualization Validation"))
                {
                    _qualificationLevel = "Supported";
                    qualSet = true;
                }
                else if (_qualificationLevel == "Unclassified Signature")
                {
                    _qualificationLevel = Constants.QualificationLevels[0];
                    qualSet = true;
                }
                else if (OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsXP | OperatingSystems.AllWindowsServer2003 | OperatingSystems.AllWindowsServer2008))
                {
                    // On these older OSes, any level other than entries 2 and 3 of
                    // Constants.QualificationLevels, including "Unknown", is forced to entry 1.
                    // Entries 2 and 3 fall through to the table lookup below, which normalises
                    // their case.
                    if ((!string.Equals(_qualificationLevel, Constants.QualificationLevels[2], StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(_qualificationLevel, Constants.QualificationLevels[3], StringComparison.OrdinalIgnoreCase)) ||
                         string.Equals(_qualificationLevel, "Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        _qualificationLevel = Constants.QualificationLevels[1];
                        qualSet = true;
                    }
                }
                else if (string.Equals(_qualificationLevel, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Qualification not correct in " + filePath + "'s SubmissionInfo.xml");
                }

                if (!qualSet)
                {
                    // Case-insensitive match against the raw node text, storing the canonical
                    // spelling from the table.
                    for (int i = 0; i < Constants.QualificationLevels.Length; i++)
                    {
                        if (string.Equals(node.InnerText, Constants.QualificationLevels[i], StringComparison.OrdinalIgnoreCase))
                        {
                            _qualificationLevel = Constants.QualificationLevels[i];
                            qualSet = true;
                            break;
                        }
                    }
                }

                if (!qualSet)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "Qualification not correct in " + filePath + "'s SubmissionInfo.xml");
                }

                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/SubmissionType");
                if (node == null)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingFields, "SubmissionType node missing from " + filePath + "'s SubmissionInfo.xml");
                }

                // SubmissionType must be present for every category but is read only for Device;
                // "Driver" in any case marks the package as not inbox.
                if (_category == "Device")
                {
                    _isInbox = !string.Equals(node.InnerText, "Driver", StringComparison.OrdinalIgnoreCase);
                }

                // After this point _path holds the full .cpk file path and is not trimmed, unlike
                // in the argument constructor.
                _path = filePath;

                // Keyed case-insensitively so the same qualification named twice, in any casing,
                // is added once; the first casing seen is kept as the value.
                Dictionary<string, string> addlQual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // High Availability Device Qualification
                node = xmlDoc.SelectSingleNode("Submission/DTMResults/ProductTested/SubmissionDeviceData/DeviceData[@Name='HA Addtional Qualification']");
                // The HA qualification is added only when that device data value reads "Pass".
                if (node != null && string.Equals(node.InnerText, "Pass", StringComparison.OrdinalIgnoreCase))
                {
                    addlQual["High Availability"] = "High Availability";
                }

                // Now look for any non-HA Addl Qualification.
                foreach (XmlNode ndAddl in xmlDoc.SelectNodes("Submission/DTMResults/ProductTested/SubmissionDeviceData/DeviceData[(@Name='WhqlAdditionalQualification') or (@Name='AdditionalQualification')]"))
                {
                    addlQual[ndAddl.InnerText] = ndAddl.InnerText;
                }

                // Hack for Hyper-V support for x64 Server
                if (string.Equals(_category, "Systems", StringComparison.OrdinalIgnoreCase) && 
                    OSUtility.ContainsAny(_osEnum, OperatingSystems.WindowsServer2008IA64 | OperatingSystems.WindowsServer2008X64))
                {
                    addlQual["Hyper-V Support"] = "Hyper-V Support";
                }

                foreach (KeyValuePair<string, string> kvp in addlQual)
                {
                    // Appends to the existing collection; each instance is built only once, so it
                    // starts empty.
                    _addlQualifications.Add(kvp.Value);
                }
            }
            catch (XPathException e)
            {
                // Only XPath errors are rewrapped; a malformed XML file raises XmlException from
                // Load, and that propagates as is.
                throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, "Something wrong with reading " + filePath + "'s SubmissionInfo.xml", e);
            }
            finally
            {
                Utility.DeleteTempDirectory(tempPath);
            }
        }

        /// <summary>
        /// Gets or sets WPT version.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }

            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// Gets DTM version.
        /// </summary>
        public KnownDTMVersion DTMVersion
        {
            get
            {
                return _dtmVersion;
            }
        }

        /// <summary>
        /// Gets operating system.
        /// </summary>
        public string OperatingSystem
        {
            get
            {
                return _operatingSystem;
            }
        }

        /// <summary>
        /// Gets operating system.
        /// </summary>
        public OperatingSystems OperatingSystemEnum
        {
            get
            {
                return _osEnum; 
            }
        }

        /// <summary>
        /// Gets category.
        /// </summary>
        public string Category
        {
            get
            {
                return _category;
            }
        }

        /// <summary>
        /// Gets subcategory.
        /// </summary>
        public string Subcategory
        {
            get
            {
                return _subcategory;
            }
        }

        /// <summary>
        /// Gets qualification level.
        /// </summary>
        public string QualificationLevel
        {
            get
            {
                return _qualificationLevel;
            }
        }

        /// <summary>
        /// Gets additional qualifications.
        /// </summary>
        public Collection<string> AddlQualifications
        {
            get
            {
                return _addlQualifications;
            }
        }

        /// <summary>
        /// Gets path.
        /// </summary>
        public string Path
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Gets a value indicating whether is inbox.
        /// </summary>
        public bool IsInbox
        {
            get
            {
                return _isInbox;
            }
        }

        /// <summary>
        /// Gets or sets driverPath.
        /// </summary>
        public string DriverPath
        {
            get
            {
                return _driverPath;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value", "driverPath cannot be null.");
                }

                // throw an exception if the logo joe tries to sets the driverPath on an inbox driver
                if (_isInbox)
                {
                    throw new ArgumentNullException("value", "driverPath cannot be set for inbox drivers.");
                }

                _driverPath = value.Trim();
                _driverPath = _driverPath.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar });
            }
        }

        /// <summary>
        /// Gets driverLocales.
        /// </summary>
        public StringCollection DriverLocales
        {
            get
            {
                return _driverLocales;
            }
        }

        /// <summary>
        /// Gets or sets symbolsPath.
        /// </summary>
        public string SymbolsPath
        {
            get
            {
                return _symbolsPath;
            }

            set
            {
                // throw an exception if the logo joe tries to sets the SymbolsPath on an inbox driver
                if (_isInbox)
                {
                    throw new ArgumentNullException("value", "symbolsPath cannot be set for inbox drivers.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value", "symbolsPath cannot be null.");
                }

                _symbolsPath = value.Trim();
                _symbolsPath = _symbolsPath.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar });
            }
        }

        /// <summary>
        /// Gets a value indicating whether is architectureIs64.
        /// </summary>
        internal bool ArchitectureIs64
        {
            get
            {
                return _architectureIs64;
            }
        }

        /// <summary>
        /// Gets or sets package.
        /// </summary>
        internal DriverPackageInfo Package
        {
            get
            {
                return _package;
            }

            set
            {
                _package = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsOperatingSystemWindows2000.
        /// </summary>
        internal bool IsOperatingSystemWindows2000
        {
            get
            {
                return OSUtility.Contains(_osEnum, OperatingSystems.Windows2000);
            }
        }

        /// <summary>
        /// Gets a vlaue indicating whether isOperatingSystem_WindowsXP.
        /// </summary>
        internal bool IsOperatingSystemXP
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsXP);
            }
        }

        /// <summary>
        /// Gets a vlaue indicating whether isOperatingSystem_WindowsServer2003.
        /// </summary>
        internal bool IsOperatingSystemServer2003
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsServer2003);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsOperatingSystemWindowsVista.
        /// </summary>
        internal bool IsOperatingSystemVista
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsVista);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsOperatingSystemWindowsServer2008.
        /// </summary>
        internal bool IsOperatingSystemServer2008
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsServer2008);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsOperatingSystemWindows7Client.
        /// </summary>
        internal bool IsOperatingSystemWindows7Client
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindows7);
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsOperatingSystemWindowsServer2008R2.
        /// </summary>
        internal bool IsOperatingSystemServer2008R2
        {
            get
            {
                return OSUtility.ContainsAny(_osEnum, OperatingSystems.AllWindowsServer2008R2);
            }
        }

        /// <summary>
        /// Takes the subcategory as it is in the submission info xml and takes out all the usages rights parenthesis
        /// from it.
        /// </summary>
        /// <returns>returns the subcategory to be saved in the Catalog</returns>
        internal string GetSystemsSubcategory()
        {
            // "(Business and Consumer)" holds neither shorter marker, so the order of the
            // replacements does not matter: "X (Business)", "X (Consumer)" and
            // "X (Business and Consumer)" all become "X".
            string tempSubc = _subcategory.Replace("(Business)", string.Empty);
            tempSubc = tempSubc.Replace("(Consumer)", string.Empty);
            tempSubc = tempSubc.Replace("(Business and Consumer)", string.Empty);
            return tempSubc.Trim();
        }

        /// <summary>
        /// Copy the file to the temp directory.
        /// </summary>
        /// <param name="index">Number of the WptRP object in the list.</param>
        /// <param name="path">Path to store the file.</param>
        internal void GenerateCab(int index, string path)
        {
            // Index 7 gives "log007.cab"; indices of 1000 or more produce four or more digits.
            // path must end with a separator.
            string fileName = string.Format(CultureInfo.InvariantCulture, "log{0:d3}.cab", index);
            // Overwrites any cab already present under the same name.
            File.Copy(_path, path + fileName, true);
        }

        /// <summary>
        /// Checks if two test result info objects are same.
        /// </summary>
        /// <param name="testResults">Test results object.</param>
        /// <param name="checkPath">Whether to check path or not.</param>
        /// <returns>true if the test result objects are same; otherwise, false.</returns>
        internal bool SameTestResults(TestResultsInfo testResults, bool checkPath)
        {
            bool returnValue = IsCategoryEqualTo(testResults.Category) &&
                                IsSubcategoryEqualTo(testResults.Subcategory) &&
                                string.Equals(OperatingSystem, testResults.OperatingSystem, StringComparison.OrdinalIgnoreCase) &&
                                IsInbox == testResults.IsInbox;

            if (checkPath)
            {
                // The path is compared only when both sides have one, so an empty path matches any
                // path.
                if (Path.Length > 0 && testResults.Path.Length > 0)
                {
                    returnValue = returnValue && string.Equals(Path, testResults.Path, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (returnValue)
            {
                // Side effect: on a match, this object takes a copy of the other object's
                // additional qualifications, replacing its own.
                _addlQualifications = new Collection<string>(testResults.AddlQualifications);
            }

            return returnValue;
        }

        /// <summary>
        /// Checks if the category equals the Category property supplied.
        /// </summary>
        /// <param name="category">The category to compare to.</param>
        /// <returns>true or false</returns>
        internal bool IsCategoryEqualTo(string category)
        {
            return string.Equals(Category, category, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if the category equals the Subcategory property supplied.
        /// </summary>
        /// <param name="subcategory">The subcategory to compare to.</param>
        /// <returns>true or false</returns>
        internal bool IsSubcategoryEqualTo(string subcategory)
        {
            return string.Equals(Subcategory, subcategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check if all the locale values are same.
        /// </summary>
        /// <param name="testResults">TestResultsInfo object with which to compare them to.</param>
        /// <returns>true if driver locales are same; otherwise, false.</returns>
        internal bool SameDriverLocales(TestResultsInfo testResults)
        {
            // Compares the locales as sets of the same size, looking each way, so the result does
            // not depend on which list holds a duplicate.
            if (DriverLocales.Count != testResults.DriverLocales.Count)
            {
                return false;
            }

            for (int i = 0; i < testResults.DriverLocales.Count; i++)
            {
                if (!DriverLocales.Contains(testResults.DriverLocales[i]) || !testResults.DriverLocales.Contains(DriverLocales[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Set version and used value in the catalog.
        /// </summary>
        /// <param name="version">The version as a string to use to set the version.</param>
        /// <param name="path">Cpk submission file path, for exception message only.</param>
        /// <param name="throwErrorOnOldKitVersion"> false if you want to gather DTM version number only, true to throw supported version</param>
        /// <exception cref="SubmissionBuilderException">Thrown if there were issues trying to parse a DTM version</exception>
        private void SetVersion(string version, string path, bool throwErrorOnOldKitVersion)
        {
            Version dtmVersionNumber;         // literal version number of the current DTM
            try
            {
                // Version(string) needs two to four numeric parts; anything else, including a
                // single number like "1", throws and is reported as a corrupt package.
                dtmVersionNumber = new Version(version);
            }
            catch (Exception e)
            {
                throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, "DTM Version is corrupt in " + path + "'s SubmissionInfo.xml", e);
            }

            // For example, 1.6.8318.0 and 1.6.9000.0 fall in range, while 1.6.8317.0 is below it.
            if (dtmVersionNumber >= v16minInc && dtmVersionNumber < v16max)
            {
                _dtmVersion = KnownDTMVersion.Version16;
            }
            // DTM versions 1.5 and lower and :previews will be out of the range and will appropriately throw an error.
            else if (dtmVersionNumber >= v16max || (dtmVersionNumber < v16minInc && throwErrorOnOldKitVersion == true))
            {
                throw new SubmissionBuilderException(ErrorCode.OldDtmBuild, "DTM Version is invalid");
            }
            else //// so if the version is below the minimum and throwErrorOnOldKitVersion is false..
            {
                _dtmVersion = KnownDTMVersion.VersionUnsupported;
            }

            // Set only when no exception was thrown, so _version always parses as a Version.
            _version = version;
        }
    }
}
