/*
 * Holds an ordered list of test-result entries for a hardware submission, checks each entry for
 * consistency as it arrives, and turns the list into a WQReady.xml manifest and a single cabinet
 * package. Entries come in through AddTestResults, EditTestResults or LoadFile, and all of them
 * pass through CheckIfAddIsPossible, which rejects mixed categories, duplicates and inconsistent
 * Systems or Device combinations. CreateSubmissionPackage runs its checks in a fixed order:
 * VerifyTestLogs for initial submissions, then ValidateEntries, then VerifyDrivers. The driver
 * packages VerifyDrivers opens are stored on entries and reused by SaveFile's down-level
 * signability tests and by the cabbing loop. Progress goes out through CabbingStatus, and warnings
 * through SubmissionError, where a handler can set Cancel to turn some of them into exceptions.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;

    /// <summary>
    /// This class acts as a container for WQReady.xml Submissions
    /// </summary>   
    public class SubmissionInfo
    {        
        #region Member Variables
        /// <summary>
        /// Identifies whether the submission is HCT-authored or not
        /// </summary>
        private bool _isHct;

        /// <summary>
        /// Identifies a submission with vista integrated logs.
        /// </summary>
        private bool _clientIntegratedVista = false;

        /// <summary>
        /// Identifies a submission with win7 integrated logs.
        /// </summary>
        private bool _clientIntegratedWin7 = false;
     
        /// <summary>
        /// Internal xml version.
        /// </summary>
        private Version _version;

        /// <summary>
        /// Version derived from cpk logs in case of initial submisssion.
        /// </summary>
        private string _testVersion;

        /// <summary>
        /// Cab package location.
        /// </summary>
        private string _cabFilePath;

        /// <summary>
        /// Collection of test results.
        /// </summary>
        private Collection<TestResultsInfo> _items = null;

        /// <summary>
        /// Submission type - Intitial or update.
        /// </summary>
        private SubmissionType _type = SubmissionType.Initial;

        /// <summary>
        /// Readme file that accompanies the submission.
        /// </summary>
        private string _readmeFile = string.Empty;

        /// <summary>
        /// Identifies a Microsoft submission
        /// </summary>
        private bool _microsoftSubmission;
        #endregion Member Variables

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SubmissionInfo"/> class.
        /// </summary>
        /// <param name="version">Schema Version.</param>
        public SubmissionInfo(Version version)
            : this(version, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubmissionInfo"/> class.
        /// </summary>
        /// <param name="version">Schema version.</param>
        /// <param name="microsoftSubmission">Pass a boolean value that indicates
        /// whether the sumission is from Microsoft.</param>
        public SubmissionInfo(Version version, bool microsoftSubmission)
        {
            // Only the constructor sets the schema version. SaveFile writes it as the version
            // element, and LoadFile compares a loaded Device file's version against it to decide
            // whether to raise OldXml.
            _version = version;
            // The list starts empty, so the first entry added skips every check in
            // CheckIfAddIsPossible and becomes the category baseline for all later entries.
            _items = new Collection<TestResultsInfo>();
            // Stays empty until CreateSubmissionPackage derives the cab path, so a SaveFile call
            // made before that writes an empty packageLocation element.
            _cabFilePath = string.Empty;
            _type = SubmissionType.Initial;
            _readmeFile = string.Empty;
            // Passed unchanged to every DriverPackageInfo that VerifyDrivers creates for
            // signability testing.
            _microsoftSubmission = microsoftSubmission;
        }
        #endregion Constructors

        #region Member Functions and Operators
        /// <summary>
        /// Raised both while cabinets are compressed, always with a 0 to 100 range, and while
        /// driver signability is tested, with whatever range the driver package reports.
        /// </summary>
        public event EventHandler<SubmissionEventArgs> CabbingStatus;

        /// <summary>
        /// STATUS - Error
        /// </summary>
        public event EventHandler<SubmissionErrorEventArgs> SubmissionError;

        #region Properties
        /// <summary>
        /// Gets the total number of test results in the submission.
        /// </summary>
        public int Count
        {
            // Counts raw entries, not distinct logs. LoadFile adds one entry per driver that links
            // to a log, so a single log shared by three drivers counts as three.
            get { return _items.Count; }
        }

        /// <summary>
        /// Gets or sets type of submission.
        /// </summary>
        public SubmissionType Type
        {
            get
            {
                return _type;
            }

            set
            {
                // The type decides which checks run. Initial enables log verification and per-log
                // cab generation in CreateSubmissionPackage and the detailed Device duplicate
                // checks, and it forces isHct to False; any other type keeps the _isHct value read
                // by LoadFile.
                _type = value;
            }
        }

        /// <summary>
        /// Gets or sets a readme file that accompanies a submission.
        /// </summary>
        public string ReadmeFile
        {
            get
            {
                return _readmeFile;
            }

            set
            {
                // An empty string means there is no readme, and CreateSubmissionPackage then skips
                // both the existence check and the copy. That method reads Length without a null
                // test, which is why null is refused here.
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Don't set readme to null");
                }

                _readmeFile = value;
            }
        }
        #endregion Properties

        #region Accessor Methods
        /// <summary>
        /// Remove all.
        /// </summary>
        public void RemoveAll()
        {  
            // Clears the entries and the package path but leaves the type, readme, test version,
            // _isHct and the integrated flags as they were.
            _items.Clear();
            _cabFilePath = string.Empty;
        }

        /// <summary>
        /// Remove item at an index.
        /// </summary>
        /// <param name="index">Index from where items are to be removed.</param>
        public void RemoveAt(int index)
        {
            // Nothing is revalidated after removal. Removing the first entry, for example, lets
            // the next entry become the baseline that later adds are compared with.
            _items.RemoveAt(index);
        }

        /// <summary>
        /// Gets the item at a specific index.
        /// </summary>
        /// <param name="index">Index at which the item has to be returned.</param>
        /// <returns>Item at specified index.</returns>
        public TestResultsInfo GetAt(int index)
        {
            // An index outside 0 to Count - 1 makes Collection<T> throw
            // ArgumentOutOfRangeException.
            return _items[index];
        }

        /// <summary>
        /// Adds test results.
        /// </summary>
        /// <param name="testResults">Test results to be added.</param>
        public void AddTestResults(TestResultsInfo testResults)
        {
            // This will throw if a problem is found, so we never actually add bad information.
            CheckIfAddIsPossible(testResults);
            // Appends at the end. Order matters: CheckIfSystemsAddIsPossible compares each new
            // Server Virtualization Validation entry only with the last one added.
            _items.Add(testResults);
        }

        /// <summary>
        /// This function edits previously added test results
        /// </summary>
        /// <param name="selectedIndex">selectedIndex specifies which test results
        /// needs to be modified</param>
        /// <param name="testResults">test results that need to replace old ones</param>
        public void EditTestResults(int selectedIndex, TestResultsInfo testResults)
        {
            // remove current item from the list and see if the new properties conflict with the other test results
            // if it doesn't re-insert it back.
            TestResultsInfo oldTestResults = _items[selectedIndex];
            // Taking the old entry out first means an edit that keeps some of its fields is not
            // reported as a duplicate of itself. With a single entry, the check then sees an empty
            // list and accepts any replacement.
            _items.RemoveAt(selectedIndex);
            try
            {
                this.CheckIfAddIsPossible(testResults);
            }
            catch (SubmissionBuilderException)
            {
                // Puts the old entry back at its original position before rethrowing, so a
                // rejected edit leaves the list as it was.
                _items.Insert(selectedIndex, oldTestResults);
                throw;
            }
           
            // Inserting at the same index keeps the order intact. That matters because the first
            // entry sets the category, and SaveFile derives log and driver ids from positions.
            _items.Insert(selectedIndex, testResults);
        }

        /// <summary>
        /// This function puts all the test results together in WQReady.xml. It creates a cab file
        /// that includes WQReady.xml, log files and driver packages.
        /// Note that test logs themselves must exist for this function to succeed. If test log is 
        /// not specified it throws and exception, as submitting without test logs is unusual.
        /// Similary if driver package is also not specified it throws an exception for device category.
        /// </summary>
        /// <param name="xmlFile">WQReady.xml file path.</param>
        public void CreateSubmissionPackage(string xmlFile)
        {
            // Passes false, so no down-level tests run and the windows2000Signable and both XP
            // signable flags are written as False.
            CreateSubmissionPackage(xmlFile, false);
        }

        /// <summary>
        /// This function puts all the test results together in WQReady.xml. It creates a cab file
        /// that includes WQReady.xml, log files and driver packages.
        /// Note that test logs themselves must exist for this function to succeed. If test log is 
        /// not specified it throws and exception, as submitting without test logs is unusual.
        /// Similary if driver package is also not specified it throws an exception for device category.
        /// </summary>
        /// <param name="xmlFile">WQReady.xml file path.</param>
        /// <param name="testDownLevelSignability">Specify whether to test driver signability on down-level OSes.</param> 
        public void CreateSubmissionPackage(string xmlFile, bool testDownLevelSignability)
        {
            // The empty case is refused before any check runs, because ValidateEntries and the
            // test version step both read the first entry.
            if (_items.Count == 0)
            {
                throw new InvalidOperationException("Can't be called on empty submission lists.");
            }

            // For initial submissions each log file is opened and checked, and each entry's
            // Version is overwritten from its log before the first entry's version becomes the
            // test version. Update submissions keep whatever version LoadFile read.
            if (_type == SubmissionType.Initial)
            {
                // Check every test log exists and is the real deal
                VerifyTestLogs();

                // Set WQReady version to the test version
                _testVersion = _items[0].Version;
            }

            // Check every list entry is what we are expecting.
            ValidateEntries();

            // Check driver packages.
            VerifyDrivers();

            // The argument checks run only after the log, entry and driver checks have passed, so
            // a null or empty path is reported last.
            if (xmlFile == null)
            {
                throw new ArgumentNullException("xmlFile", "File path can't be null.");
            }
            else if (xmlFile.Length == 0)
            {
                throw new ArgumentException("File path cannot be empty.", "xmlFile");
            }

            // Trimmed before the manifest directory and the cab path are derived from it.
            xmlFile = xmlFile.Trim();

            // A readme that is set but missing stops packaging with MissingReadmeFile before any
            // file is written.
            if (_readmeFile.Length > 0)
            {
                if (!File.Exists(_readmeFile))
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingReadmeFile, "Readme file doesn't exist");
                }
            }
       
            // The folder of the WQReady.xml path must already exist. It receives the copied
            // manifest and the final cab, while the working files go to a separate temp folder.
            string tempFilesPath = Path.GetDirectoryName(xmlFile);
            DirectoryInfo tempFilesDir = new DirectoryInfo(tempFilesPath);
            if (!tempFilesDir.Exists)
            {
                throw new DirectoryNotFoundException(tempFilesPath + " doesn't exist. Can't create the package.");
            }

            // The cab sits beside the manifest under the same base name: for C:\out\sub.xml it
            // becomes C:\out\sub.cab. It is set before SaveFile runs, so packageLocation in the
            // manifest names this cab.
            _cabFilePath = Path.ChangeExtension(xmlFile, ".cab");
          
            // File names are appended to this path with plain concatenation, so the code relies on
            // it ending with a directory separator.
            string path = Utility.CreateTempPath();
            try
            {
                // The manifest is written into the temp folder so it ends up inside the cab, and
                // is then copied to the caller's path, overwriting any existing file. SaveFile
                // runs any down-level tests here, while VerifyDrivers' packages are still open.
                SaveFile(path + "WQReady.xml", testDownLevelSignability);
                File.Copy(path + "WQReady.xml", xmlFile, true);

                if (_readmeFile.Length > 0)
                {
                    // The readme keeps its own file name inside the temp folder, so it is packed
                    // together with the rest.
                    File.Copy(_readmeFile, path + Path.GetFileName(_readmeFile), true);
                }                 

                TestResultsInfo tr;
                TestResultsInfo tr2;
                CabinetInfo cabInfo;

                //// Prepare cpk, driver package and symbols cabs
                bool testResultsAlreadyUsed = false;
                // The entry's index names its cabs. Entry 2, for example, produces driver002.cab
                // and symbols002.cab, matching the three-digit ids SaveFile wrote.
                for (int i = 0; i < _items.Count; i++)
                {
                    tr = _items[i];
                    // Log cabs are generated only for initial submissions; update submissions pack
                    // no log cabs here.
                    if (_type == SubmissionType.Initial)
                    {
                        testResultsAlreadyUsed = false;
                        // Earlier entries are scanned with SameTestResults(..., true), so a log
                        // shared by several driver entries is packed once, under the index of its
                        // first entry, which is the log id SaveFile uses.
                        for (int j = 0; j < i; j++)
                        {
                            tr2 = _items[j];
                            if (tr2 != null)
                            {
                                if (tr.SameTestResults(tr2, true))
                                {
                                    testResultsAlreadyUsed = true;
                                    break;
                                }
                            }
                        }

                        if (!testResultsAlreadyUsed)
                        {
                            tr.GenerateCab(i, path);
                        }
                    }

                    // Only the first entry for each driver path holds a package, as VerifyDrivers
                    // arranged. Later entries with the same path therefore produce no driver cab
                    // of their own.
                    if (tr.Package != null)
                    {
                        string cabFileName = string.Format(CultureInfo.InvariantCulture, "driver{0:d3}.cab", i);

                        // Forwards the package's cabbing progress to CabbingStatus through the
                        // same handler used for the cabinet compressor.
                        tr.Package.CabbingStatus += new DriverPackageInfo.CabbingStatusEventHandler(this.CreateSubmissionPackageProgress);
                        tr.Package.GenerateDriverPackageCab(path + cabFileName);

                        // A symbols folder is packed only for entries that carry a package, into a
                        // cab numbered like the driver cab.
                        if (tr.SymbolsPath.Length > 0)
                        {
                            cabFileName = string.Format(CultureInfo.InvariantCulture, "symbols{0:d3}.cab", i);                            

                            cabInfo = new CabinetInfo(path + cabFileName);

                            cabInfo.CompressDirectory(tr.SymbolsPath, true, CabinetCompressionLevel.mszipMaxCompression, new CabinetStatusCallback(this.CreateSubmissionPackageProgress), null);
                        }

                        // The package is closed and cleared once its cabs exist, so a later
                        // CreateSubmissionPackage call opens it again in VerifyDrivers.
                        tr.Package.Close();

                        tr.Package = null;
                    }
                }

                //// Cab all logs and driver packages in one cab
                cabInfo = new CabinetInfo(_cabFilePath);
                // Everything in the temp folder goes into the single cab at _cabFilePath: the
                // manifest, the readme, the log cabs, and the driver and symbols cabs.
                cabInfo.CompressDirectory(path, true, CabinetCompressionLevel.mszipMaxCompression, new CabinetStatusCallback(this.CreateSubmissionPackageProgress), null);
            }
            finally
            {
                // Runs whether packaging succeeded or threw. The manifest copy and any cab already
                // written outside the temp folder are left in place.
                Utility.DeleteTempDirectory(path);
            }
        }

        /// <summary>
        /// Loads a WQReady.xml file.
        /// </summary>
        /// <param name="fileName">File path of the file to be loaded.</param>
        /// <returns>True if file load is successful.</returns>
        public bool LoadFile(string fileName)
        {
            string selectString;
            string logID;
            // LoadFile appends to any entries already in the list. Remembering the starting size
            // lets a failed load trim back to exactly the entries that existed before the call.
            int itemCount = _items.Count;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver set, external DTDs or entities named in the file are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(fileName);

                // TestVersion is read before the logs, so every entry built below takes this value
                // as its version.
                XmlNode xmlNode = xmlDoc.SelectSingleNode("wqReady/TestVersion");
                if (xmlNode != null)
                {
                    _testVersion = xmlNode.InnerText;
                }

                // bool.TryParse sets _isHct to false when the text cannot be parsed. A missing
                // element leaves the previous value in place.
                xmlNode = xmlDoc.SelectSingleNode("wqReady/isHct");
                if (xmlNode != null)
                {
                    bool.TryParse(xmlNode.InnerText, out _isHct);
                }

                // Each log becomes one entry for every driver that lists its id under logs/logId,
                // or a single entry if no driver does. A log 001 linked from drivers 000 and 002
                // therefore yields two entries.
                XmlNodeList xmlNodeListLog = xmlDoc.SelectNodes("wqReady/submissionDetails/logs/log");

                for (int i = 0; i < xmlNodeListLog.Count; i++)
                {
                    bool testResultsAdded = false;

                    xmlNode = xmlNodeListLog[i].SelectSingleNode("path");

                    string logPath = xmlNode != null ? xmlNode.InnerText : string.Empty;

                    // The id attribute is required. Without it, Value is read from null, the
                    // exception is caught below, and the load returns false.
                    logID = xmlNodeListLog[i].Attributes["id"].Value;

                    // The driver list is selected again for every log, even though the result does
                    // not depend on which log is being processed.
                    XmlNodeList xmlNodeListDriver = xmlDoc.SelectNodes("wqReady/submissionDetails/drivers/driver");
                    for (int j = 0; j < xmlNodeListDriver.Count; j++)
                    {                        
                        // A driver matches when its logs element has a logId child whose text
                        // equals this log's id exactly, such as 001, as SaveFile writes it.
                        selectString = "logs[logId='" + logID + "']";
                        xmlNode = xmlNodeListDriver[j].SelectSingleNode(selectString);

                        if (xmlNode != null)
                        {
                            XmlNode childNode = xmlNodeListDriver[j].SelectSingleNode("path");
                            string driverPath = childNode != null ? childNode.InnerText : string.Empty;

                            childNode = xmlNodeListDriver[j].SelectSingleNode("symbols");
                            string symbolsPath;
                            // The symbols path comes from the path attribute. The element's text,
                            // which SaveFile sets to the driver id, is not read back.
                            if (childNode != null && childNode.Attributes["path"] != null)
                            {
                                symbolsPath = childNode.Attributes["path"].Value;
                            }
                            else
                            {
                                symbolsPath = string.Empty;
                            }

                            // All four text fields are required here. A missing operatingSystem,
                            // category, subcategory or qualificationLevel element throws, and the
                            // whole load fails.
                            TestResultsInfo tr = new TestResultsInfo(_testVersion, xmlNodeListLog[i].SelectSingleNode("operatingSystem").InnerText, xmlNodeListLog[i].SelectSingleNode("category").InnerText, xmlNodeListLog[i].SelectSingleNode("subcategory").InnerText, xmlNodeListLog[i].SelectSingleNode("qualificationLevel").InnerText, false, logPath);
                            tr.DriverPath = driverPath;
                            // Existing locales are cleared before copying the listed ones, so the
                            // entry holds only the locales named under this driver element.
                            tr.DriverLocales.Clear();

                            XmlNodeList localesNodeList = xmlNodeListDriver[j].SelectNodes("locales/locale");
                            foreach (XmlNode localeNode in localesNodeList)
                            {
                                tr.DriverLocales.Add(localeNode.InnerText);
                            }

                            tr.SymbolsPath = symbolsPath;

                            testResultsAdded = true;

                            // Entries go through the same consistency checks as manual adds. A
                            // conflict throws and makes the whole load return false, and the
                            // entries added before it are taken out again.
                            this.AddTestResults(tr);
                        }
                    }

                    // A log no driver refers to becomes one entry built with true in place of the
                    // false used above, and it gets no driver path, symbols or locales.
                    if (testResultsAdded == false)
                    {
                        TestResultsInfo tr = new TestResultsInfo(_testVersion, xmlNodeListLog[i].SelectSingleNode("operatingSystem").InnerText, xmlNodeListLog[i].SelectSingleNode("category").InnerText, xmlNodeListLog[i].SelectSingleNode("subcategory").InnerText, xmlNodeListLog[i].SelectSingleNode("qualificationLevel").InnerText, true, logPath);  

                        this.AddTestResults(tr);
                    }                   
                }           

                // The OldXml check uses the first entry's category and runs only for Device files
                // that are not marked inbox.
                if (_items.Count > 0)
                {
                    if (_items[0].IsCategoryEqualTo("Device"))
                    {
                        bool isInbox = false;
                        xmlNode = xmlDoc.SelectSingleNode("wqReady/isInbox");
                        if (xmlNode != null)
                        {
                            // A missing or unparsable isInbox is treated as false, so the version
                            // check below runs.
                            bool.TryParse(xmlNode.InnerText, out isInbox);
                        }

                        if (isInbox == false)
                        {
                            xmlNode = xmlDoc.SelectSingleNode("wqReady/version");
                            // A missing or malformed version element throws here, after all
                            // entries have been added. The catch below then removes them and the
                            // load returns false.
                            Version w7Version = new Version(xmlNode.InnerText);
                            // A file version lower than the constructor's, for example 1.0 against
                            // 2.0, raises OldXml. Cancel is not read afterwards, so the load still
                            // succeeds.
                            if (w7Version < _version)
                            {
                                if (this.SubmissionError != null)
                                {
                                    SubmissionErrorEventArgs e = new SubmissionErrorEventArgs(ErrorCode.OldXml); // Old Xml
                                    this.SubmissionError(this, e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Trims from the end back to the starting size. With three entries before the call
                // and two added before a failure, index 3 is removed twice. The TestVersion and
                // isHct values read earlier keep their new values.
                while (_items.Count > itemCount)
                {
                    _items.RemoveAt(itemCount);
                }

                // Every failure, including a consistency conflict from AddTestResults, is reported
                // only as false; the exception itself is not passed on.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves WQReady.xml.
        /// </summary>
        /// <param name="fileName">File path of the file to be saved.</param>
        public void SaveFile(string fileName)
        {
            // Writes the manifest without down-level tests. The package path and integrated flags
            // are whatever the last CreateSubmissionPackage run left; for initial submissions, the
            // test version is refreshed from the first entry.
            SaveFile(fileName, false);
        }  

        /// <summary>
        /// Reports the progress of cabbing of a driver package.
        /// </summary>
        /// <param name="status">Status of the driver package.</param>
        /// <param name="context">Context of driver.</param>
        internal void CreateSubmissionPackageProgress(CabinetStatus status, object context)
        {
            // A status of zero total bytes has nothing left to pack, so it counts as done.
            float percent = status.TotalFileBytes == 0 ? 100 : ((float)status.FileBytesProcessed / status.TotalFileBytes) * 100;
            // The percent is bytes processed over total bytes: 250 of 1000 gives 25. The cast to
            // int below drops any fraction.
            string message = "Creating the package: " + status.CurrentFileName + "...";
            // The range is fixed at 0 to 100 to match the percent computed above.
            SubmissionEventArgs e = new SubmissionEventArgs(0, 100, (int)percent, message);
            if (this.CabbingStatus != null)
            {
                this.CabbingStatus(this, e);
            }
        }

        /// <summary>
        /// Indicates the progress of testing signability.
        /// </summary>
        /// <param name="sender">Object that raised the event.</param>
        /// <param name="args">Event arguments.</param>
        internal void SignabilityProgress(object sender, SubmissionEventArgs args)
        {
            // Copies the package's values into new arguments, so listeners see this SubmissionInfo
            // as the sender rather than the driver package.
            SubmissionEventArgs e = new SubmissionEventArgs(args.Minimum, args.Maximum, args.Current, args.Message);
            if (this.CabbingStatus != null)
            {
                this.CabbingStatus(this, e);
            }
        }

        /// <summary>
        /// Checks if OS matrix is complete. Throws SubmissionbuilderException
        /// if it is not.
        /// </summary>
        /// <param name="itemsToCheck">Test Result Items.</param>
        /// <param name="operatingSystemsToInclude">OSes to include while checking for completeness.</param>
        private static void CheckMatrix(Collection<TestResultsInfo> itemsToCheck, OperatingSystems operatingSystemsToInclude)
        {
            // Keeps only the first entry for each subcategory and OS pair, and only when its OS is
            // among operatingSystemsToInclude, so repeated logs do not inflate the counts below.
            Collection<TestResultsInfo> itemsToCheckFiltered = new Collection<TestResultsInfo>();

            foreach (TestResultsInfo tr in itemsToCheck)
            {
                bool addIt = true;
                foreach (TestResultsInfo tmp in itemsToCheckFiltered)
                {
                    if (tmp.IsSubcategoryEqualTo(tr.Subcategory) && tmp.OperatingSystem == tr.OperatingSystem)
                    {
                        addIt = false;
                        break;
                    }
                }

                if (addIt && OSUtility.ContainsAny(tr.OperatingSystemEnum, operatingSystemsToInclude))
                {
                    itemsToCheckFiltered.Add(tr);
                }
            }

            //// count OSes and subcategories
            Hashtable osList = new Hashtable();
            StringCollection subcategoryList = new StringCollection(); 

            foreach (TestResultsInfo tr in itemsToCheckFiltered)            
            {
                // osList counts distinct subcategories for each OS name, while subcategoryList
                // collects distinct subcategory names across all OSes.
                osList[tr.OperatingSystem] = osList[tr.OperatingSystem] == null ? 1 : (int)osList[tr.OperatingSystem] + 1;

                if (!subcategoryList.Contains(tr.Subcategory))
                {
                    subcategoryList.Add(tr.Subcategory);
                }
            }

            //// if there are more subcategories than OSes, matrix is incomplete. 
            IDictionaryEnumerator osEnumerator = osList.GetEnumerator();
            while (osEnumerator.MoveNext())
            {
                // Every counted OS must carry every subcategory. With subcategories A and B on OS
                // X but only A on OS Y, Y's count of 1 is below 2 and the matrix is rejected. An
                // OS that appears in no entry is not checked.
                if ((int)osEnumerator.Value < subcategoryList.Count)
                {
                    throw new SubmissionBuilderException(ErrorCode.IncompleteList, "Matrix not full");
                }
            }
        }

        /// <summary>
        /// Compares driver paths ignoring case, after requiring a Device entry and non-empty paths
        /// on both sides. If any requirement fails it throws ArgumentException rather than
        /// returning false, which is why SaveFile calls it only for entries that have a driver
        /// path.
        /// </summary>
        private static bool IsTestResultsUsingSameDriverPackage(TestResultsInfo tr, string driverPackagePath)
        {
            if (!tr.IsCategoryEqualTo("Device"))
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            if (string.IsNullOrEmpty(tr.DriverPath))
            {
                throw new ArgumentException("TestResultsInfo 'DriverPath' property cannot be null or empty string", "tr");
            }

            if (string.IsNullOrEmpty(driverPackagePath))
            {
                throw new ArgumentException("value cannot be null or empty string", "driverPackagePath");
            }

            return string.Equals(tr.DriverPath, driverPackagePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when all three hold: DTM Version16, any Windows XP OS, and the subcategory
        /// Unclassified compared ignoring case.
        /// </summary>
        private static bool Is_DTM16_XP_Unclassified_Device(TestResultsInfo.KnownDTMVersion dtmVersion, OperatingSystems oses, string subcategory)
        {            
            return dtmVersion == TestResultsInfo.KnownDTMVersion.Version16 &&
                   OSUtility.ContainsAny(oses, OperatingSystems.AllWindowsXP) &&
                   string.Equals(subcategory, "Unclassified", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the same test to the entry's own DTM version, OS flags and subcategory; a
        /// non-Device entry throws.
        /// </summary>
        private static bool IsTestResultsFor_DTM16_XP_Unclassified_Device(TestResultsInfo tr)
        {
            if (!tr.IsCategoryEqualTo("Device"))
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            return Is_DTM16_XP_Unclassified_Device(tr.DTMVersion, tr.OperatingSystemEnum, tr.Subcategory);
        }

        /// <summary>
        /// Two Device entries count as the same device function when their subcategories match, or
        /// when either side is a Version16 XP Unclassified entry, which then matches any
        /// subcategory. SaveFile uses this to work out which OSes were already tested.
        /// </summary>
        private static bool IsTestResultsForSameDeviceFunction(TestResultsInfo tr, TestResultsInfo.KnownDTMVersion dtmVersion, OperatingSystems oses, string subcategory)
        {
            if (!tr.IsCategoryEqualTo("Device"))
            {
                throw new ArgumentException("TestResultsInfo must be for 'Device' category", "tr");
            }

            return tr.IsSubcategoryEqualTo(subcategory) || 
                   Is_DTM16_XP_Unclassified_Device(dtmVersion, oses, subcategory) ||
                   IsTestResultsFor_DTM16_XP_Unclassified_Device(tr);            
        }

        /// <summary>
        /// Maps each level name to its index in Constants.QualificationLevels, so levels can be
        /// ranked by position; a name repeated in the array keeps its last index.
        /// GetOSQualificationLevels builds this only when two entries for the same OS disagree.
        /// </summary>
        private static Dictionary<string, int> GetQualLevelLookupTable()
        {
            Dictionary<string, int> qualLevelLookupTable = new Dictionary<string, int>(Constants.QualificationLevels.Length);

            for (int i = 0; i < Constants.QualificationLevels.Length; ++i)
            {
                qualLevelLookupTable[Constants.QualificationLevels[i]] = i;
            }

            return qualLevelLookupTable;
        }

        /// <summary>
        /// For each itemToAdd check if it is compatible with already added items, without addition.
        /// </summary>
        /// <param name="testResults">TestResults to check if addition is possible.</param>
        private void CheckIfAddIsPossible(TestResultsInfo testResults)
        {
            // Null is refused even for an empty list, so AddTestResults and EditTestResults never
            // store a null entry.
            if (testResults == null)
            {
                throw new ArgumentNullException("testResults", "TestResultsInfo testResults can't be null.");
            }

            // Blank list. No checks needed.
            if (_items.Count == 0)
            {
                // The first entry is accepted unchecked. It becomes the baseline for category, and
                // for Failover Cluster Solution also for subcategory.
                return;
            }

            // Examine first item to learn about what category this submission is about.
            TestResultsInfo firstItem = _items[0];

            //// Check if new entry category matches the list category.
            if (!testResults.IsCategoryEqualTo(firstItem.Category))
            {
                throw new SubmissionBuilderException(ErrorCode.InconsistentCategory, "All entries must be same category.");
            }

            // Failover Cluster Solution entries must also share the first entry's subcategory,
            // compared through IsSubcategoryEqualTo.
            if (testResults.IsCategoryEqualTo("Failover Cluster Solution"))
            {
                if (!testResults.IsSubcategoryEqualTo(firstItem.Subcategory))
                {
                    throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for Cluster.");
                }
            }

            if (testResults.IsCategoryEqualTo("Systems"))
            {
                // Systems entries first get the subcategory rules, then fall through to the
                // duplicate search in the final branch below.
                CheckIfSystemsAddIsPossible(testResults);
            }

            //// If this is of device category, check device specific stuff.
            if (testResults.IsCategoryEqualTo("Device"))
            {
                // Device entries are checked only by CheckIfDeviceAddIsPossible, which compares
                // log paths, inbox state, driver paths and locales rather than calling
                // SameTestResults.
                CheckIfDeviceAddIsPossible(testResults);
            }
            else if (testResults.IsCategoryEqualTo("Failover Cluster Solution"))
            {
                foreach (TestResultsInfo oldItem in _items)
                {
                    // A cluster entry is a duplicate when SameTestResults(..., false) matches it
                    // against any existing entry.
                    if (testResults.SameTestResults(oldItem, false))
                    {
                        throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                    }
                }
            }
            else
            {
                // Server Virtualization Validation entries are checked separately; for the others,
                // "(Business and Consumer)" subcategories are split before looking for duplicates.
                if (testResults.Subcategory != "Server Virtualization Validation")
                {
                    // The candidate is added briefly so SplitSystemTestResults sees it with the
                    // rest, then removed, and every pair of the split list is compared. An entry
                    // for "Desktop (Business and Consumer)" splits into Business and Consumer
                    // halves, so a separate matching Desktop (Business) entry can then be caught.
                    _items.Add(testResults);

                    Collection<TestResultsInfo> splittedTestResults = this.SplitSystemTestResults();

                    _items.Remove(testResults);

                    for (int i = 0; i < splittedTestResults.Count; ++i)
                    {
                        for (int j = i + 1; j < splittedTestResults.Count; ++j)
                        {
                            if (splittedTestResults[i].SameTestResults(splittedTestResults[j], false))
                            {
                                throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                            }
                        }
                    }
                }
            }

            // Runs for every category, after the category-specific checks have passed.
            this.ValidateServerSystemSubmissionHasAllSameDTMVersion(testResults);
        }

        private void ValidateServerSystemSubmissionHasAllSameDTMVersion(TestResultsInfo newTestResults)
        {            
            // Walks the existing entries plus the candidate, noting whether any Systems entry
            // targets a Server 2003, 2008 or 2008 R2 OS and whether any DTM version differs from
            // the first one seen. Submissions without such a server Systems entry may mix DTM
            // versions freely.
            List<TestResultsInfo> allTestResults = new List<TestResultsInfo>(_items);

            allTestResults.Add(newTestResults);

            bool anySystemServerTestResults = false;
            bool itemsFromMultipleDTMVersions = false;
            TestResultsInfo.KnownDTMVersion? knownDTMVersionOfItems = null;

            foreach (TestResultsInfo item in allTestResults)
            {
                // Accumulated with |=, so once a server Systems entry has been seen the flag stays
                // set for every later item.
                anySystemServerTestResults |= item.IsCategoryEqualTo("Systems") &&
                                                OSUtility.ContainsAny(item.OperatingSystemEnum, OperatingSystems.WindowsServer2003X86 | 
                                                                                                OperatingSystems.WindowsServer2003IA64 | 
                                                                                                OperatingSystems.WindowsServer2003X64 |
                                                                                                OperatingSystems.WindowsServer2008X86 |
                                                                                                OperatingSystems.WindowsServer2008IA64 |
                                                                                                OperatingSystems.WindowsServer2008X64 |
                                                                                                OperatingSystems.WindowsServer2008R2IA64 |
                                                                                                OperatingSystems.WindowsServer2008R2X64);

                if (knownDTMVersionOfItems.HasValue)
                {
                    // Each item is compared only with the first item's DTM version, and one
                    // mismatch sets the flag for good.
                    itemsFromMultipleDTMVersions |= item.DTMVersion != knownDTMVersionOfItems.Value;
                }
                else
                {
                    knownDTMVersionOfItems = item.DTMVersion;
                }

                // Checked inside the loop, so the throw comes at the first item where both flags
                // are set. For example, a server entry at index 0 with version A and any entry at
                // index 2 with version B fails at index 2.
                if (anySystemServerTestResults && itemsFromMultipleDTMVersions)
                {
                    throw new SubmissionBuilderException(ErrorCode.ServerSystemSubmissionNotAllSameDTMVersion,
                                                         "For System submissions that include test results for a Server-based operating system (Windows Server 2003, Windows Server 2008, or Windows Server 2008 R2), all CPKs must be from the same WLK version");
                }
            }
        }

        /// <summary>
        /// Returns a new list in which each entry whose subcategory contains "(Business and
        /// Consumer)", ignoring case, is replaced by two new entries, one with " (Business)" and
        /// one with " (Consumer)" added to the rest of the name. All other entries are included as
        /// they are.
        /// </summary>
        private Collection<TestResultsInfo> SplitSystemTestResults()
        {
            Collection<TestResultsInfo> splitTestResults = new Collection<TestResultsInfo>();

            foreach (TestResultsInfo tr in _items)
            {
                if (tr.Subcategory.IndexOf("(Business and Consumer)", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // For "Desktop (Business and Consumer)" this leaves "Desktop", which then
                    // becomes "Desktop (Business)" and "Desktop (Consumer)".
                    string subcategoryWithoutBizCons = tr.Subcategory.Replace("(Business and Consumer)", string.Empty).Trim();

                    // The two new entries copy version, OS, category, qualification level and log
                    // path and pass true as the sixth argument. Driver path, locales and symbols
                    // are not given to them.
                    splitTestResults.Add(new TestResultsInfo(tr.Version, tr.OperatingSystem, tr.Category, subcategoryWithoutBizCons + " (Business)", tr.QualificationLevel, true, tr.Path));
                    splitTestResults.Add(new TestResultsInfo(tr.Version, tr.OperatingSystem, tr.Category, subcategoryWithoutBizCons + " (Consumer)", tr.QualificationLevel, true, tr.Path));
                }
                else
                {
                    splitTestResults.Add(tr);
                }
            }

            return splitTestResults;
        }

        private void CheckIfSystemsAddIsPossible(TestResultsInfo testResults)
        {
            // Each new Server Virtualization Validation entry is compared only with the last entry
            // added, which must share its subcategory, version and OS. The submission may hold at
            // most five such entries and may not repeat a log path.
            if (testResults.IsSubcategoryEqualTo("Server Virtualization Validation"))
            {
                if (_items.Count > 0)
                {
                    if (!testResults.IsSubcategoryEqualTo(_items[_items.Count - 1].Subcategory))
                    {
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                    }

                    // The count is checked before the entry is added, so a sixth entry is refused.
                    // ValidateSystemsEntries later requires exactly five.
                    if (_items.Count == 5)
                    {
                        throw new SubmissionBuilderException(ErrorCode.Not5SvvpCpks, "More than 5 submission inventory items are not allowed");
                    }
                    else if (testResults.Version != _items[_items.Count - 1].Version)
                    {
                        // Because each earlier entry passed the same comparison with its own
                        // predecessor, matching the last entry means all entries share one
                        // version.
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSvvpCpks, "Each CPK must be from the same DTM controller");
                    }
                    else if (testResults.OperatingSystem != _items[_items.Count - 1].OperatingSystem)
                    {
                        throw new SubmissionBuilderException(ErrorCode.InconsistentSvvpOS, "All cpks must have the same OS");
                    }
                    else
                    {
                        // Log paths are compared ignoring case against every existing entry, not
                        // only the last one.
                        foreach (TestResultsInfo tr in _items)
                        {
                            if (string.Equals(tr.Path, testResults.Path, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new SubmissionBuilderException(ErrorCode.DuplicateSvvpCpk, "Duplicate cpks");
                            }
                        }
                    }
                }
            }
            else
            {
                // Other Systems subcategories are normalised through GetSystemsSubcategory before
                // being compared with each existing entry.
                string subcategory = testResults.GetSystemsSubcategory();

                foreach (TestResultsInfo itemAdded in _items)
                {
                    string itemSubcategory = itemAdded.GetSystemsSubcategory();

                    // Different subcategories are allowed only between a Vista and a non-Vista
                    // entry, and only when the non-Vista one is Mobile and the Vista one is
                    // Mobile, Ultra Mobile or Ultra Portable. Non-Vista Mobile with Vista Ultra
                    // Portable passes; two Vista entries with Mobile and Ultra Mobile are
                    // rejected.
                    if (subcategory != itemSubcategory)
                    {
                        //// Check If one is Vista and other is non-Vista
                        if (testResults.IsOperatingSystemVista == itemAdded.IsOperatingSystemVista)
                        {
                            throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                        }
                        else
                        {
                            string nonVistaSubcategory;
                            string vistaSubcategory;
                            if (testResults.IsOperatingSystemVista)
                            {
                                vistaSubcategory = subcategory;
                                nonVistaSubcategory = itemSubcategory;
                            }
                            else
                            {
                                vistaSubcategory = itemSubcategory;
                                nonVistaSubcategory = subcategory;
                            }

                            // Now non vista subcategory can only be "Mobile"
                            // And Vista subcategory can be "Mobile" / "Ultra Mobile" / "Ultra Portable"
                            if (nonVistaSubcategory != "Mobile" || 
                                (vistaSubcategory != "Mobile" && 
                                vistaSubcategory != "Ultra Mobile" && 
                                vistaSubcategory != "Ultra Portable"))
                            {
                                throw new SubmissionBuilderException(ErrorCode.InconsistentSubcategory, "All entries must be same Subcategory, for System / Cluster.");
                            }                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares only with entries of the same category, subcategory and OS, and only for
        /// Initial submissions where both log paths are set and equal ignoring case. Such a pair
        /// must agree on inbox state, may not both be inbox, and may not share a driver path or any
        /// locale, so one log can back several driver packages with distinct locales.
        /// </summary>
        private void CheckIfDeviceAddIsPossible(TestResultsInfo testResults)
        {
            foreach (TestResultsInfo itemAdded in _items)
            {
                // Check if everything is same.
                if (itemAdded.IsCategoryEqualTo(testResults.Category) &&
                itemAdded.IsSubcategoryEqualTo(testResults.Subcategory) &&
                string.Equals(itemAdded.OperatingSystem, testResults.OperatingSystem, StringComparison.OrdinalIgnoreCase))
                {
                    // Let's validate the gory details only if this is a fresh submission.
                    if (_type == SubmissionType.Initial)
                    {
                        // Check if test results are same.
                        if (itemAdded.Path.Length > 0 && testResults.Path.Length > 0)
                        {
                            if (string.Equals(itemAdded.Path, testResults.Path, StringComparison.OrdinalIgnoreCase))
                            {
                                // Test results cannot be different if inbox preference is different and true for both.
                                if (testResults.IsInbox ^ itemAdded.IsInbox)
                                {
                                    // InboxClashError
                                    throw new SubmissionBuilderException(ErrorCode.InconsistentDriverType, "This submission already exists.");
                                }
                                else if (testResults.IsInbox && itemAdded.IsInbox)
                                {
                                    // TrueInboxClashError
                                    throw new SubmissionBuilderException(ErrorCode.DuplicateEntry, "This submission already exists.");
                                }

                                // Test results cannot be same if driver package path is same for both.
                                if (testResults.DriverPath.Length > 0 && itemAdded.DriverPath.Length > 0)
                                {
                                    // Driver paths are compared only when both entries have one;
                                    // empty paths never clash here.
                                    if (string.Equals(testResults.DriverPath, itemAdded.DriverPath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // DriverPathClashError
                                        throw new SubmissionBuilderException(ErrorCode.DuplicateDriver, "This submission already exists.");
                                    }
                                }

                                // Test results cannot be same if this contains same driver locales.
                                foreach (string testResultsLocale in testResults.DriverLocales)
                                {
                                    // The first shared locale rejects the entry: locales en-US and
                                    // de-DE against an existing entry with de-DE fail with
                                    // DuplicateLocales.
                                    if (itemAdded.DriverLocales.Contains(testResultsLocale))
                                    {
                                        throw new SubmissionBuilderException(ErrorCode.DuplicateLocales, "This submission already exists.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function checks that there is test log specified for every test results present in the list. 
        /// It checks that the file does exist, and checks the contents to make sure the file is not corrupt.
        /// </summary>
        private void VerifyTestLogs()
        {
            // Checks each entry in order: its path must be set, the file must exist, it must load
            // as a TestResultsInfo, and it must match the entry. Every exception carries the
            // failing index. Entries checked before a failure already have their versions replaced
            // from their logs.
            TestResultsInfo tr;

            for (int i = 0; i < _items.Count; i++)
            {
                tr = _items[i];
                if (tr.Path.Length == 0)
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingCpkFilePath, "Cpk file path not provided", i);
                }

                if (!File.Exists(tr.Path))
                {
                    throw new SubmissionBuilderException(ErrorCode.MissingCpkFile, "Cpk file doesn't exist", i);
                }

                string path = tr.Path;
                TestResultsInfo trFromCpk;
                
                // Corrupt file case.
                try
                {
                    // Any exception while reading the log is wrapped as CorruptCpkFile, with the
                    // original kept as the inner exception.
                    trFromCpk = new TestResultsInfo(path);
                }
                catch (Exception e)
                {
                    // Corrupt Cpk file
                    throw new SubmissionBuilderException(ErrorCode.CorruptCpkFile, "Corrupt Cpk file", i, e);
                }

                // Wrong file.
                if (!tr.SameTestResults(trFromCpk, false))
                {
                    // The entry must describe the same results as its log file, as judged by
                    // SameTestResults(..., false).
                    throw new SubmissionBuilderException(ErrorCode.WrongCpkFile, "Wrong Cpk file", i);
                }

                // Fill test version from log.
                _items[i].Version = trFromCpk.Version;
            }
        }

        /// <summary>
        /// Verify driver packages by checking their symbols and signability.
        /// </summary>
        private void VerifyDrivers()
        {
            // The first pass checks driver paths and symbols. The second tests signability and
            // leaves open packages on entries for SaveFile and the cabbing loop.
            List<string> notSignable;
            List<string> notSigned;

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].IsCategoryEqualTo("Device"))
                {
                    // Non-inbox Device entries must name a driver package; inbox entries and other
                    // categories may leave the path empty.
                    if (!_items[i].IsInbox && _items[i].DriverPath.Length == 0)
                    {
                        throw new SubmissionBuilderException(ErrorCode.MissingDriverPackagePath, "Missing Driver Package Path", i);
                    }
                }

                //// This loop verifies that symbols for different OSes coming from same Driver Package match
                for (int j = i + 1; j < _items.Count; j++)
                {
                    // Any two non-inbox entries whose driver paths match ignoring case, including
                    // two empty paths, must also have matching symbols paths. The exception
                    // reports the later index, with its driver and symbols paths joined by a bar.
                    if (!_items[i].IsInbox && !_items[j].IsInbox)
                    {
                        if (string.Equals(_items[i].DriverPath, _items[j].DriverPath, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.Equals(_items[i].SymbolsPath, _items[j].SymbolsPath, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new SubmissionBuilderException(ErrorCode.InconsistentSymbols, _items[j].DriverPath + "|" + _items[j].SymbolsPath, j);
                            }
                        }
                    }
                }
            }

            notSignable = null;
            notSigned = null;

            // How signability works is - we want driver package sent by client to work out of the box.
            // That means following - if driver package from client 
            // 1) is signable, OS installer would install that driver for him no matter what he picked.
            // unless it is unsigned, but signed specified
            // 2) is not signable, OS installer would read oem%.inf files and choose the best, and install that.
            // To assist this, we search in DriverPackages folder for signed driver package. Anything that is found 
            // there is what OS installer would end up with. So we test that against client driver packages, to look for pieces of 
            // netiher-signable case. (We can't determine the winner in signable case as both driver packages are signable in themselves)
            for (int i = 0; i < _items.Count; i++)
            {
                // skipThisCategory marks that an earlier non-inbox entry has the same driver path;
                // closeThisOne is cleared when that earlier entry is for a different OS.
                bool skipThisCategory = false;
                DriverPackageInfo driverPackage = null;
                bool closeThisOne = true;

                //// For inbox case, driver package does not exist. Skip such cases here.
                //// This loop checks if there is another test result of same category with same driver package.
                //// If there is, we don't need to test that driver package separately.
                if (!_items[i].IsInbox)
                {
                    // Stops at the first earlier entry with the same driver path; later matches
                    // are not looked at.
                    for (int j = 0; j < i; j++)
                    {
                        if (!_items[j].IsInbox)
                        {
                            string driverPathOne = _items[j].DriverPath;

                            if (string.Equals(driverPathOne, _items[i].DriverPath, StringComparison.OrdinalIgnoreCase))
                            {
                                skipThisCategory = true;
                                if (!string.Equals(_items[j].OperatingSystem, _items[i].OperatingSystem, StringComparison.OrdinalIgnoreCase))
                                {
                                    closeThisOne = false;
                                }

                                break;
                            }
                        }
                    }

                    // A package is tested for the first entry of each driver path, and for later
                    // entries whose OS differs from that first match. Entries 0 and 1 sharing a
                    // path on Vista x86 and Windows 7 x64 are both tested, and entry 1's package
                    // is then closed; a later entry on the same OS is skipped.
                    if (!skipThisCategory || !closeThisOne)
                    {
                        driverPackage = new DriverPackageInfo(_items[i].DriverPath, _items[i].OperatingSystemEnum, _microsoftSubmission);

                        if (driverPackage != null)
                        {
                            // Removing before adding keeps the handler attached only once, even if
                            // it was already present.
                            driverPackage.SignabilityStatus -= new EventHandler<SubmissionEventArgs>(SignabilityProgress);
                            driverPackage.SignabilityStatus += new EventHandler<SubmissionEventArgs>(SignabilityProgress);
                            // Tests for the OS set when the package was created, with progress
                            // forwarded through CabbingStatus.
                            driverPackage.TestSignability(out notSignable, out notSigned);
                        }

                        if (skipThisCategory)
                        {
                            driverPackage.Close();
                        }
                        else
                        {
                            // Only the first entry for each driver path keeps its package open.
                            // The cabbing code and down-level testing depend on this. A package
                            // left open by an earlier run that failed is closed first.
                            if (_items[i].Package != null)
                            {
                                _items[i].Package.Close();
                            }

                            _items[i].Package = driverPackage;
                        }

                        // Only notSignable fails the check, stopping verification at this entry;
                        // notSigned is merely carried in the exception. Packages stored on earlier
                        // entries, and on this one if it was stored, stay open.
                        if (notSignable.Count > 0)
                        {
                            throw new SubmissionBuilderException(ErrorCode.SignabilityFailed, "Signability failed", i, notSignable, notSigned);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Branches on the first entry's category. Device checks run only for initial submissions,
        /// Systems entries go to ValidateSystemsEntries, and other categories pass unchecked. The
        /// integrated flags set here are what SaveFile writes as isIntegrated.
        /// </summary>
        private void ValidateEntries()
        {
            if (_items[0].IsCategoryEqualTo("Device"))
            {
                // Reset on every Device run, so an update submission writes isIntegrated as False
                // even after an earlier initial run set it.
                _clientIntegratedVista = false;
                _clientIntegratedWin7 = false;

                if (_type == SubmissionType.Initial)
                {
                    // Union of every entry's OS flags; entries for Vista x86 and Windows 7 x64
                    // give both bits.
                    OperatingSystems oses = OperatingSystems.None;
                    foreach (TestResultsInfo tr in _items)
                    {
                        oses |= tr.OperatingSystemEnum;
                    }

                    ////Check for Client Integrated N / K, X86 only but not X64.
                    _clientIntegratedVista = OSUtility.Contains(oses, OperatingSystems.WindowsVistaX86) &&
                                                  !OSUtility.Contains(oses, OperatingSystems.WindowsVistaX64);

                    // As with Vista just above, integrated means the x86 OS is present without its
                    // x64 counterpart. Windows 7 x86 alone sets the flag; Windows 7 x86 together
                    // with x64 does not.
                    _clientIntegratedWin7 = OSUtility.Contains(oses, OperatingSystems.Windows7X86) &&
                                                  !OSUtility.Contains(oses, OperatingSystems.Windows7X64);

                    //// Check for Server R2 x64 not present
                    bool serverR2x64PresentFailure = OSUtility.Contains(oses, OperatingSystems.WindowsServer2008X86) &&
                                                  !OSUtility.ContainsAny(oses, OperatingSystems.WindowsServer2008IA64 | OperatingSystems.WindowsServer2008X64 | OperatingSystems.WindowsServer2008R2IA64 | OperatingSystems.WindowsServer2008R2X64);

                    // Server 2008 x86 needs at least one of Server 2008 x64 or IA64, or 2008 R2
                    // x64 or IA64, in the same submission. Otherwise it fails outright, with no
                    // event raised.
                    if (serverR2x64PresentFailure)
                    {
                        throw new SubmissionBuilderException(ErrorCode.ServerR2Device_x64NotPresentError, "Server R2 x64 Not Present Error");
                    }

                    // Only one warning is raised, and Vista takes precedence over Windows 7. With
                    // no subscriber the submission carries on; a handler stops it by setting
                    // Cancel.
                    if (_clientIntegratedVista)
                    {
                        if (this.SubmissionError != null)
                        {
                            SubmissionErrorEventArgs e = new SubmissionErrorEventArgs(ErrorCode.IntegratedErrorVista);
                            this.SubmissionError(this, e);
                            if (e.Cancel)
                            {
                                throw new SubmissionBuilderException(ErrorCode.IntegratedErrorVista, "Integrated Error");
                            }
                        }
                    }
                    else if (_clientIntegratedWin7)
                    {
                        if (this.SubmissionError != null)
                        {
                            SubmissionErrorEventArgs e = new SubmissionErrorEventArgs(ErrorCode.IntegratedErrorWin7);
                            this.SubmissionError(this, e);
                            if (e.Cancel)
                            {
                                throw new SubmissionBuilderException(ErrorCode.IntegratedErrorWin7, "Integrated Error");
                            }
                        }
                    }
                }
            }
            else if (_items[0].IsCategoryEqualTo("Systems"))
            {   
                ValidateSystemsEntries();
            }           
        }

        /// <summary>
        /// Requires exactly five entries for Server Virtualization Validation, warns about mixed
        /// qualification levels on Vista OSes, and for the Server subcategory requires 2008 R2 x64
        /// whenever 2008 x86 is present.
        /// </summary>
        private void ValidateSystemsEntries()
        {
            if (_items[0].IsSubcategoryEqualTo("Server Virtualization Validation"))
            {
                if (_items.Count != 5)
                {
                    throw new SubmissionBuilderException(ErrorCode.Not5SvvpCpks, "Not 5 Svvp Cpks");
                }
            }

            //// All qualification levels must be same for a OS / architecture.
            Hashtable confirmedOSes = new Hashtable(); // <OS name, first qualification level>

            // Stores the first qualification level for each Vista OS name and compares later
            // entries for that OS against it, case-sensitively. Every mismatch raises
            // QualificationLevelsMix again; with no subscriber, mismatches are ignored.
            foreach (TestResultsInfo tr in _items)
            {
                if (tr.IsOperatingSystemVista)
                {
                    if (confirmedOSes[tr.OperatingSystem] != null)
                    {
                        if ((string)confirmedOSes[tr.OperatingSystem] != tr.QualificationLevel && this.SubmissionError != null)
                        {
                            SubmissionErrorEventArgs e = new SubmissionErrorEventArgs(ErrorCode.QualificationLevelsMix);
                            this.SubmissionError(this, e);

                            if (e.Cancel)
                            {
                                throw new SubmissionBuilderException(ErrorCode.QualificationLevelsMix, "Qualification Levels Mix");
                            }
                        }
                    }
                    else
                    {
                        confirmedOSes[tr.OperatingSystem] = tr.QualificationLevel;
                    }
                }
            }

            //// Check for Server R2 x64 not present
            if (_items[0].Subcategory == "Server")
            {
                // Combines the OS flags of all entries, in the same way ValidateEntries does for
                // Device.
                OperatingSystems oses = OperatingSystems.None;
                foreach (TestResultsInfo tr in _items)
                {
                    oses |= tr.OperatingSystemEnum;
                }

                // Stricter than the Device rule: only 2008 R2 x64 satisfies it, and Server 2008
                // x64 or IA64 do not.
                bool serverR2x64PresentFailure = OSUtility.Contains(oses, OperatingSystems.WindowsServer2008X86) && !OSUtility.Contains(oses, OperatingSystems.WindowsServer2008R2X64);

                if (serverR2x64PresentFailure)
                {
                    throw new SubmissionBuilderException(ErrorCode.ServerR2System_x64NotPresentError, "Server R2 x64 Not Present Error");
                }
            }
        }

        /// <summary>
        /// Builds the manifest from scratch. For a non-empty list it writes version,
        /// packageLocation, isHct, TestVersion, isIntegrated, isInbox, osQualificationLevels, then
        /// submissionDetails with drivers and logs. Shared logs and driver packages are written
        /// once and linked by three-digit ids taken from the index of the first entry that uses
        /// them. An empty list yields only the version element.
        /// </summary>
        private void SaveFile(string fileName, bool testDownLevelSignability)
        {
            XmlNode parentNode, childNode, driversNode, logsNode;
            XmlAttribute idAttribute;

            XmlDocument xmlDoc = new XmlDocument();
            // The root is created from a literal string so the declaration can then be inserted in
            // front of it.
            xmlDoc.LoadXml("<wqReady></wqReady>");

            // The declaration carries version 1.0 only, with no encoding or standalone attribute.
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);

            parentNode = xmlDoc.CreateElement("version");
            parentNode.InnerText = _version.ToString();
            root.AppendChild(parentNode);

            if (_items.Count > 0)
            {
                // Starts true and becomes false once any non-inbox entry is written, so the
                // element describes the whole submission.
                bool isInbox = true;

                // Down-level results are cached per driver path, ignoring case, so a package
                // already tested for one entry is not tested again for another entry with the same
                // path. GetOSQualificationLevels reads every cached result afterwards.
                Dictionary<string, DriverPackageSignabilityTestResults> downLevelSignabilityResultsDict = new Dictionary<string, DriverPackageSignabilityTestResults>(new CaseInsensitiveEqualityComparer());

                parentNode = xmlDoc.CreateElement("packageLocation");
                parentNode.InnerText = _cabFilePath;
                root.AppendChild(parentNode);

                parentNode = xmlDoc.CreateElement("isHct");

                // By default set it to false
                // Later code updates the value at times
                if (_type == SubmissionType.Initial)
                {
                    // Initial submissions always write False here; updates write the value
                    // LoadFile read.
                    parentNode.InnerText = bool.FalseString;
                }
                else
                {
                    parentNode.InnerText = _isHct.ToString();
                }

                root.AppendChild(parentNode);
                
                // Initial submissions take the test version from the first entry, which
                // VerifyTestLogs fills from its log when packaging. A null version keeps the
                // previous value.
                if (_type == SubmissionType.Initial && _items[0].Version != null)
                {
                    _testVersion = _items[0].Version;
                }

                parentNode = xmlDoc.CreateElement("TestVersion");
                parentNode.InnerText = _testVersion;
                root.AppendChild(parentNode);

                parentNode = xmlDoc.CreateElement("isIntegrated");
                // Reflects the flags from the last ValidateEntries run; a direct SaveFile call
                // made without one writes whatever they held.
                parentNode.InnerText = (_clientIntegratedVista || _clientIntegratedWin7).ToString();
                root.AppendChild(parentNode);

                parentNode = xmlDoc.CreateElement("submissionDetails");
                root.AppendChild(parentNode);

                // drivers and logs sit under submissionDetails, at the paths LoadFile selects when
                // reading the file back.
                driversNode = xmlDoc.CreateElement("drivers");
                parentNode.AppendChild(driversNode);

                logsNode = xmlDoc.CreateElement("logs");
                parentNode.AppendChild(logsNode);

                //// Main loop where logs and drivers are written.
                for (int i = 0; i < _items.Count; i++)
                {
                    XmlNode logNode = null;

                    // Starts as this entry's index and is replaced by the first earlier entry with
                    // the same test results. A log shared by entries 0 and 3 is written once, as
                    // 000, and both driver nodes refer to 000.
                    int logId = i;

                    //// Check if this test results has already been useD.
                    //// This can happen because same test results is used with different driver package in case of Device
                    //// So to write final XML, we need to keep track of test log associated with each driver package.
                    //// This code checks if current testresults has already been used before (this can happen because 
                    //// same test results is used with different driver packages).
                    for (int j = 0; j < i; j++)
                    {
                        if (_items[j] != null)
                        {
                            if (_items[i].SameTestResults(_items[j], true))
                            {
                                // The node of the first earlier match found in index order is
                                // reused; a non-null logNode suppresses writing a new log element
                                // below.
                                logNode = xmlDoc.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "/wqReady/submissionDetails/logs/log[@id='{0:d3}']", j));
                                logId = j;
                                break;
                            }
                        }
                    }
                    
                    //// Check if current testresults uses driver package which has already been used (again different category of WLK logs, but same driver package)
                    //// Driver Package nodes are added here.
                    if (_items[i].IsInbox == false)
                    {
                        XmlNode driverNode = null;
                        XmlNode driverLogsNode = null;
                        // An earlier entry with the same driver path and the same locales has its
                        // driver node reused, so both logIds go under one driver. The same path
                        // with different locales gets a new driver node carrying the earlier
                        // entry's id, so two driver elements can share an id.
                        int driverId = i;

                        isInbox = false;
                        for (int j = 0; j < i; j++)
                        {
                            if (_items[j].DriverPath != null)
                            {
                                if (string.Equals(_items[j].DriverPath, _items[i].DriverPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (_items[i].SameDriverLocales(_items[j]))
                                    {
                                        string selectString = string.Format(CultureInfo.InvariantCulture, "/wqReady/submissionDetails/drivers/driver[@id='{0:d3}']", j);
                                        driverNode = xmlDoc.SelectSingleNode(selectString);
                                        driverLogsNode = xmlDoc.SelectSingleNode(selectString + "/logs");
                                    }
                                    else
                                    {
                                        driverId = j;
                                    }

                                    break;
                                }
                            }
                        }

                        // A new driver node gets the path, the three down-level flags, optional
                        // symbols and locales, and an empty logs list that receives this entry's
                        // logId below.
                        if (driverNode == null)
                        {
                            driverNode = xmlDoc.CreateElement("driver");
                            idAttribute = xmlDoc.CreateAttribute("id");
                            idAttribute.Value = string.Format(CultureInfo.InvariantCulture, "{0:d3}", driverId);                            
                            driverNode.Attributes.SetNamedItem(idAttribute);               
                            childNode = xmlDoc.CreateElement("path");
                            childNode.InnerText = _items[i].DriverPath;
                            driverNode.AppendChild(childNode);

                            DriverPackageSignabilityTestResults downLevelSignabilityTestResults;
                            // Down-level testing needs the open package that VerifyDrivers stored
                            // on the first entry with this driver path, which driverId names.
                            // Runs without testDownLevelSignability get empty results, so all
                            // three *Signable flags are written as False.
                            if (testDownLevelSignability && _items[driverId].Package != null)
                            {                                
                                if (downLevelSignabilityResultsDict.ContainsKey(_items[i].DriverPath))
                                {
                                    downLevelSignabilityTestResults = downLevelSignabilityResultsDict[_items[i].DriverPath];
                                }
                                else 
                                {
                                    // The first entry for a path creates an empty result set and
                                    // caches it. Later entries reuse it, so OSes already run are
                                    // skipped by TestSignabilityIfNecessary.
                                    downLevelSignabilityTestResults = downLevelSignabilityResultsDict[_items[i].DriverPath] = new DriverPackageSignabilityTestResults();
                                }                                

                                // Windows 2000 is always tested once down-level testing is on; the
                                // XP tests below depend on the target and tested OSes.
                                TestSignabilityIfNecessary(downLevelSignabilityTestResults, _items[driverId].Package, OperatingSystems.Windows2000);
                                
                                OperatingSystems targetOSes = OperatingSystems.None;
                                OperatingSystems testedOSes = OperatingSystems.None;

                                // targetOSes collects the OSes of entries using this driver path;
                                // testedOSes collects the OSes of entries for the same device
                                // function, whatever their driver. Entries without a driver path
                                // are skipped, which keeps the helper from throwing on them.
                                foreach (TestResultsInfo loopTestResults in _items)
                                {
                                    // Which OSes does this driver package target in this submission? Which OSes have been tested?
                                    if (!string.IsNullOrEmpty(loopTestResults.DriverPath))
                                    {
                                        if (IsTestResultsUsingSameDriverPackage(loopTestResults, _items[i].DriverPath))
                                        {
                                            targetOSes |= loopTestResults.OperatingSystemEnum;
                                        }

                                        if (IsTestResultsForSameDeviceFunction(loopTestResults, _items[i].DTMVersion, _items[i].OperatingSystemEnum, _items[i].Subcategory))
                                        {
                                            testedOSes |= loopTestResults.OperatingSystemEnum;
                                        }
                                    }
                                }

                                // If driver package targets VistaX86 or 7 X86, and XPx86 was not tested,
                                // then test against XPx86
                                if (OSUtility.ContainsAny(targetOSes, OperatingSystems.WindowsVistaX86 | OperatingSystems.Windows7X86) &&
                                    !OSUtility.ContainsAny(testedOSes, OperatingSystems.WindowsXPX86))
                                {
                                    // A package used on Vista x86 with no XP x86 entry for the
                                    // same device function gets an XP x86 test. If such an entry
                                    // exists, the test is skipped and the flag stays False.
                                    TestSignabilityIfNecessary(downLevelSignabilityTestResults, _items[driverId].Package, OperatingSystems.WindowsXPX86);
                                }

                                // If driver package targets Vistax64 or 7 X64, and XPx64 was not tested,
                                // then test against XPx64
                                if (OSUtility.ContainsAny(targetOSes, OperatingSystems.WindowsVistaX64 | OperatingSystems.Windows7X64) &&
                                    !OSUtility.ContainsAny(testedOSes, OperatingSystems.WindowsXPX64))
                                {
                                    TestSignabilityIfNecessary(downLevelSignabilityTestResults, _items[driverId].Package, OperatingSystems.WindowsXPX64);
                                }
                            }
                            else
                            {
                                downLevelSignabilityTestResults = new DriverPackageSignabilityTestResults();
                            }

                            childNode = xmlDoc.CreateElement("windows2000Signable");
                            // Each flag is True only when that OS was both run and passed for this
                            // driver path.
                            childNode.InnerText = OSUtility.Contains(downLevelSignabilityTestResults.OSesPassed, OperatingSystems.Windows2000).ToString();
                            driverNode.AppendChild(childNode);

                            childNode = xmlDoc.CreateElement("windowsXPx86Signable");
                            childNode.InnerText = OSUtility.Contains(downLevelSignabilityTestResults.OSesPassed, OperatingSystems.WindowsXPX86).ToString();
                            driverNode.AppendChild(childNode);

                            childNode = xmlDoc.CreateElement("windowsXPx64Signable");
                            childNode.InnerText = OSUtility.Contains(downLevelSignabilityTestResults.OSesPassed, OperatingSystems.WindowsXPX64).ToString();
                            driverNode.AppendChild(childNode);

                            if (_items[i].SymbolsPath.Length > 0)
                            {
                                childNode = xmlDoc.CreateElement("symbols");
                                // The text is the driver id, which matches the symbols cab number
                                // CreateSubmissionPackage uses for the first entry with this path.
                                childNode.InnerText = string.Format(CultureInfo.InvariantCulture, "{0:d3}", driverId);
                                idAttribute = xmlDoc.CreateAttribute("path");
                                idAttribute.Value = _items[i].SymbolsPath;
                                childNode.Attributes.SetNamedItem(idAttribute);
                                driverNode.AppendChild(childNode);
                            }

                            //// Locales are placed below the symbols node.
                            if (_items[i].DriverLocales.Count > 0)
                            {
                                // Locales go under a single locales element, in the entry's order,
                                // where LoadFile reads them back from locales/locale.
                                childNode = xmlDoc.CreateElement("locales");

                                for (int j = 0; j < _items[i].DriverLocales.Count; j++)
                                {
                                    parentNode = xmlDoc.CreateElement("locale");
                                    parentNode.InnerText = _items[i].DriverLocales[j];
                                    childNode.AppendChild(parentNode);
                                }

                                driverNode.AppendChild(childNode);
                            }
                                                  
                            // An empty logs container is created here; each entry using this
                            // driver adds its logId to it.
                            driverLogsNode = xmlDoc.CreateElement("logs");
                            driverNode.AppendChild(driverLogsNode);

                            driversNode.AppendChild(driverNode);
                        }

                        // driverLogsNode is either the logs child of a reused driver node or the one
                        // just created, so every non-inbox entry links its logId to exactly one
                        // driver node.
                        childNode = xmlDoc.CreateElement("logId");
                        // Written in the same three-digit form as the log id attribute, so
                        // LoadFile's logId lookup matches it exactly.
                        childNode.InnerText = string.Format(CultureInfo.InvariantCulture, "{0:d3}", logId);
                        driverLogsNode.AppendChild(childNode);
                    }

                    // Written only for the first entry with these test results. The path is
                    // optional, but the four fields after it are required by LoadFile.
                    if (logNode == null)
                    {
                        logNode = xmlDoc.CreateElement("log");
                        idAttribute = xmlDoc.CreateAttribute("id");
                        idAttribute.Value = string.Format(CultureInfo.InvariantCulture, "{0:d3}", logId);                        
                        logNode.Attributes.SetNamedItem(idAttribute);

                        if (_items[i].Path != null)
                        {
                            childNode = xmlDoc.CreateElement("path");
                            childNode.InnerText = _items[i].Path;
                            logNode.AppendChild(childNode);
                        }

                        childNode = xmlDoc.CreateElement("operatingSystem");
                        childNode.InnerText = _items[i].OperatingSystem;
                        logNode.AppendChild(childNode);

                        childNode = xmlDoc.CreateElement("category");
                        childNode.InnerText = _items[i].Category;
                        logNode.AppendChild(childNode);

                        childNode = xmlDoc.CreateElement("subcategory");
                        childNode.InnerText = _items[i].Subcategory;
                        logNode.AppendChild(childNode);

                        childNode = xmlDoc.CreateElement("qualificationLevel");
                        childNode.InnerText = _items[i].QualificationLevel;
                        logNode.AppendChild(childNode);

                        logsNode.AppendChild(logNode);
                    }
                }
                
                //// Add IsInbox to the Xml now because we know it.
                childNode = xmlDoc.SelectSingleNode("/wqReady/isIntegrated");
                // Inserted after isIntegrated only now that every entry has been seen, keeping
                // isInbox and osQualificationLevels ahead of submissionDetails.
                parentNode = xmlDoc.CreateElement("isInbox");
                parentNode.InnerText = isInbox.ToString();
                xmlDoc.DocumentElement.InsertAfter(parentNode, childNode);

                childNode = xmlDoc.CreateElement("osQualificationLevels");
                xmlDoc.DocumentElement.InsertAfter(childNode, parentNode);

                Dictionary<string, OSQualificationLevel> osQualLevels = this.GetOSQualificationLevels(downLevelSignabilityResultsDict);
                foreach (KeyValuePair<string, OSQualificationLevel> osQualLevelPair in osQualLevels)
                {
                    parentNode = xmlDoc.CreateElement("osQualificationLevel");
                    
                    // For Supported or Server Virtualization Validation submissions, judged from
                    // the first entry, every OS is written as Supported, including the down-level
                    // ones.
                    if (_items[0].IsSubcategoryEqualTo("Supported") || 
                        _items[0].IsSubcategoryEqualTo("Server Virtualization Validation"))
                    {
                        parentNode.InnerText = "Supported";
                    }
                    else
                    {
                        parentNode.InnerText = osQualLevelPair.Value.QualLevel;
                    }

                    idAttribute = xmlDoc.CreateAttribute("name");
                    idAttribute.Value = osQualLevelPair.Key;
                    parentNode.Attributes.SetNamedItem(idAttribute);

                    idAttribute = xmlDoc.CreateAttribute("isDownLevel");
                    idAttribute.Value = osQualLevelPair.Value.IsDownLevel.ToString();
                    parentNode.Attributes.SetNamedItem(idAttribute);

                    childNode.AppendChild(parentNode);
                }

                ////// Additional Qualifications
                foreach (TestResultsInfo tr in _items)
                {
                    // Qualifications are attached to the osQualificationLevel element named by the
                    // entry's OS text, which GetOSQualificationLevels creates for every entry's
                    // OS. An OS that appears in several entries gets one node from each of them.
                    if (tr.AddlQualifications.Count != 0)
                    {
                        childNode = xmlDoc.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']", tr.OperatingSystem));
                        childNode.AppendChild(this.CreateAdditionalQualificationsNode(xmlDoc, tr, false));

                        // For Systems Server submissions, 2008 R2 x64 and IA64 qualifications are
                        // also copied to the derived Server 2008 x64 and ia64 elements, without
                        // "Power Enabled".
                        if (_items[0].IsCategoryEqualTo("Systems") && _items[0].IsSubcategoryEqualTo("Server"))
                        {
                            if (OSUtility.Contains(tr.OperatingSystemEnum, OperatingSystems.WindowsServer2008R2X64))
                            {
                                childNode = xmlDoc.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']", "Windows Server 2008 x64"));
                                childNode.AppendChild(this.CreateAdditionalQualificationsNode(xmlDoc, tr, true));
                            }

                            if (OSUtility.Contains(tr.OperatingSystemEnum, OperatingSystems.WindowsServer2008R2IA64))
                            {
                                childNode = xmlDoc.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "/wqReady/osQualificationLevels/osQualificationLevel[@name='{0}']", "Windows Server 2008 ia64"));
                                childNode.AppendChild(this.CreateAdditionalQualificationsNode(xmlDoc, tr, true));
                            }
                        }
                    }
                }
            }

            // Save replaces any existing file at fileName.
            xmlDoc.Save(fileName);            
        }

        /// <summary>
        /// Copies each qualification into an additionalQualifications element; with ignorePower
        /// set, "Power Enabled" is left out, matched ignoring case.
        /// </summary>
        private XmlNode CreateAdditionalQualificationsNode(XmlDocument xmlDoc, TestResultsInfo tr, bool ignorePower)
        {
            XmlNode node = xmlDoc.CreateElement("additionalQualifications");
            foreach (string qualification in tr.AddlQualifications)
            {
                if (!ignorePower || !string.Equals(qualification, "Power Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    XmlNode childNode = xmlDoc.CreateElement("additionalQualification");
                    childNode.InnerText = qualification;
                    node.AppendChild(childNode);
                }
            }

            return node;
        }        

        /// <summary>
        /// Gives one level per OS name: the first entry's level, replaced when a later entry for
        /// the same OS ranks differently. Vista Systems entries keep the lowest index in
        /// Constants.QualificationLevels and all others the highest, so indexes 1 and 3 on XP
        /// Device give 3, while the same on Vista Systems give 1. Derived Server 2008 entries and
        /// down-level OSes are added afterwards.
        /// </summary>
        private Dictionary<string, OSQualificationLevel> GetOSQualificationLevels(Dictionary<string, DriverPackageSignabilityTestResults> downLevelSignabilityResultsDict)
        {
            Dictionary<string, OSQualificationLevel> osQualificationLevelList = new Dictionary<string, OSQualificationLevel>();            
            Dictionary<string, int> qualLevelLookupTable = null;
            OSQualificationLevel osQualLevel;
            OperatingSystems downLevelSignabilityTargetOSes;

            foreach (TestResultsInfo tr in _items)
            {
                if (osQualificationLevelList.ContainsKey(tr.OperatingSystem))
                {
                    osQualLevel = osQualificationLevelList[tr.OperatingSystem];
                    if (!string.Equals(tr.QualificationLevel, osQualLevel.QualLevel, StringComparison.Ordinal))
                    {
                        if (qualLevelLookupTable == null)
                        {
                            qualLevelLookupTable = GetQualLevelLookupTable();
                        }

                        // A level text missing from Constants.QualificationLevels throws
                        // KeyNotFoundException here.
                        int newQualLevel = qualLevelLookupTable[tr.QualificationLevel];
                        int oldQualLevel = qualLevelLookupTable[osQualLevel.QualLevel];

                        // The direction of the ranking follows the new entry's category and OS,
                        // not the stored one.
                        if (tr.IsCategoryEqualTo("Systems") && tr.IsOperatingSystemVista)
                        {
                            if (newQualLevel < oldQualLevel)
                            {
                                osQualLevel.QualLevel = tr.QualificationLevel;
                            }
                        }
                        else
                        {
                            if (newQualLevel > oldQualLevel)
                            {
                                osQualLevel.QualLevel = tr.QualificationLevel;
                            }
                        }
                    }
                }
                else
                {
                    // An OS seen for the first time is recorded with its own level and is not
                    // marked as down-level.
                    osQualificationLevelList[tr.OperatingSystem] = new OSQualificationLevel(tr.QualificationLevel, false);
                }
            }

            //// Derive 'Windows Server 2008 x64' and 'Windows Server 2008 ia64' entries from 'Windows Server 2008 Release 2 x64' and 'Windows Server 2008 Release 2 IA64'
            if (_items[0].IsCategoryEqualTo("Systems") && _items[0].IsSubcategoryEqualTo("Server"))
            {
                // The R2 levels are copied to the Server 2008 x64 and ia64 names, overwriting any
                // level those OSes had from their own entries.
                if (osQualificationLevelList.ContainsKey("Windows Server 2008 Release 2 x64"))
                {
                    osQualLevel = osQualificationLevelList["Windows Server 2008 Release 2 x64"];
                    osQualificationLevelList["Windows Server 2008 x64"] = new OSQualificationLevel(osQualLevel.QualLevel, osQualLevel.IsDownLevel);
                }

                if (osQualificationLevelList.ContainsKey("Windows Server 2008 Release 2 IA64"))
                {
                    osQualLevel = osQualificationLevelList["Windows Server 2008 Release 2 IA64"];
                    osQualificationLevelList["Windows Server 2008 ia64"] = new OSQualificationLevel(osQualLevel.QualLevel, osQualLevel.IsDownLevel);
                }                
            }
            
            // Union of the OSes passed by every cached package; a pass for any single package adds
            // that down-level OS.
            downLevelSignabilityTargetOSes = OperatingSystems.None;

            foreach (DriverPackageSignabilityTestResults signabilityTestResults in downLevelSignabilityResultsDict.Values)
            {
                downLevelSignabilityTargetOSes |= signabilityTestResults.OSesPassed;
            }

            if (OSUtility.Contains(downLevelSignabilityTargetOSes, OperatingSystems.Windows2000))
            {
                // Down-level OSes get the first level in Constants.QualificationLevels and are
                // marked as down-level, replacing any entry with the same name.
                osQualificationLevelList["Windows 2000"] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            if (OSUtility.Contains(downLevelSignabilityTargetOSes, OperatingSystems.WindowsXPX86))
            {
                osQualificationLevelList["Windows XP"] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            if (OSUtility.Contains(downLevelSignabilityTargetOSes, OperatingSystems.WindowsXPX64))
            {
                osQualificationLevelList["Windows XP x64"] = new OSQualificationLevel(Constants.QualificationLevels[0], true);
            }

            return osQualificationLevelList;
        }

        /// <summary>
        /// Runs the test only if osOverride is not yet in OSesRun. It is marked as run whatever the
        /// outcome and as passed only on success, so each package and OS pair is tested at most
        /// once per SaveFile.
        /// </summary>
        private void TestSignabilityIfNecessary(DriverPackageSignabilityTestResults signabilityTestResults, DriverPackageInfo driverPackage, OperatingSystems osOverride)
        {            
            if (!OSUtility.Contains(signabilityTestResults.OSesRun, osOverride))
            {
                if (this.TestSignability(driverPackage, osOverride))
                {
                    signabilityTestResults.OSesPassed |= osOverride;
                }

                signabilityTestResults.OSesRun |= osOverride;
            }
        }

        /// <summary>
        /// Points the package at osOverride by setting its OperatingSystems property, which stays
        /// set afterwards, and returns the package's result. The notSigned and notSignable lists
        /// are ignored.
        /// </summary>
        private bool TestSignability(DriverPackageInfo driverPackage, OperatingSystems osOverride)
        {
            driverPackage.SignabilityStatus -= new EventHandler<SubmissionEventArgs>(this.SignabilityProgress);
            driverPackage.SignabilityStatus += new EventHandler<SubmissionEventArgs>(this.SignabilityProgress);
            driverPackage.OperatingSystems = osOverride;

            List<string> notSigned;
            List<string> notSignable;
            return driverPackage.TestSignability(out notSignable, out notSigned);
        }

        #region Helper Types

        /// <summary>
        /// Records for one driver path which down-level OSes were tested and which passed, as flag
        /// sets that both start at None.
        /// </summary>
        private class DriverPackageSignabilityTestResults
        {
            #region Public Instance Properties
            public OperatingSystems OSesRun
            {
                get
                {
                    return this.operatingSystemsRun;
                }

                set
                {
                    this.operatingSystemsRun = value;
                }
            }

            public OperatingSystems OSesPassed
            {
                get
                {
                    return this.operatingSystemsPassed;
                }

                set
                {
                    this.operatingSystemsPassed = value;
                }
            }
            #endregion

            #region Private Instance Fields
            private OperatingSystems operatingSystemsRun = OperatingSystems.None;
            private OperatingSystems operatingSystemsPassed = OperatingSystems.None;
            #endregion
        }

        /// <summary>
        /// Keys the down-level cache by driver path. Equality ignores case, and the hash uses the
        /// invariant upper-case form so that keys equal under that rule hash alike.
        /// </summary>
        private class CaseInsensitiveEqualityComparer : IEqualityComparer<string>
        {
            #region IEqualityComparer<string> Members

            public bool Equals(string x, string y)
            {
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string obj)
            {
                return obj.ToUpper(CultureInfo.InvariantCulture).GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// A mutable pair of level text and down-level flag; GetOSQualificationLevels updates
        /// QualLevel in place while it is held in its dictionary.
        /// </summary>
        private class OSQualificationLevel
        {
            public OSQualificationLevel(string qualLevel, bool isDownLevel)
            {
                this.QualLevel = qualLevel;
                this.IsDownLevel = isDownLevel;                
            }   
            public string QualLevel { get; set; }         
            public bool IsDownLevel { get; set; }
        }

        #endregion Helper Types
    }        

    #endregion Accessor Methods
    #endregion Member Functions and Operators
}
