using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Provides functionality to test driver package Inf signability, generate catalogs, and produce a cabinet.
    /// </summary>
    /// <remarks>When disposing, the cache files will be deleted.</remarks>
    public class DriverPackageInfo : IDisposable
    {
        private const string DriverInfsParsedFileName = "DriverInfsParsed.xml";
        private const string NoOperatingSystemErrorMessage = "The driver package must support at least one operating system.";

        /// <summary>
        /// Both flags are fixed at construction and passed only to the per-INF signature attribute
        /// test.
        /// </summary>
        private readonly bool _isAudioDriver;
        private readonly bool _isGraphicsDriver;
        private DriverPackageStatus _status;
        private string _driverPackagePath;
        private OperatingSystems _operatingSystems;
        private string _cachePath;
        /// <summary>
        /// Counter for cached file ids, reset by each CreateCache.
        /// </summary>
        private int _fileId;
        /// <summary>
        /// Counter for cabinet extraction folders, reset by each CreateCache.
        /// </summary>
        private int _folderId;
        private XmlDocument _driverPackageXml;
        private bool _microsoftDriverPackage;
        private bool _useLocalTimeToVerify;

        /// <summary>
        /// Creates a new instance of the DriverPackageInfo class.
        /// </summary>
        /// <param name="driverPackagePath">Specifies the path to the driver package.</param>
        /// <param name="operatingSystems">Specifies the operating systems that the driver package supports.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="driverPackagePath"/> is <b>null</b>.</exception>
        /// <exception cref="System.ArgumentException"><list>
        ///                                                <item>
        ///                                                  <description><paramref name="driverPackagePath"/> is Empty, or contains invalid characters.</description>
        ///                                                </item>
        ///                                                <item>
        ///                                                  <description><paramref name="operatingSystems"/> is <see cref="OperatingSystems.None"/>.</description>
        ///                                                </item>
        ///                                              </list>
        ///                                              <para>-or-</para></exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory specified by <paramref name="driverPackagePath"/> is a invalid (for example, it is on an unmapped drive).</exception>
        public DriverPackageInfo(string driverPackagePath, OperatingSystems operatingSystems)
            : this(driverPackagePath, operatingSystems, false, false)
        {
        }

        /// <summary>
        /// Creates a new instance of the DriverPackageInfo class.
        /// </summary>
        /// <param name="driverPackagePath">Specifies the path to the driver package.</param>
        /// <param name="operatingSystems">Specifies the operating systems that the driver package supports.</param>
        /// <param name="microsoftDriverPackage">Specifies whether the driver package is a Microsoft package.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="driverPackagePath"/> is <b>null</b>.</exception>
        /// <exception cref="System.ArgumentException"><list>
        ///                                                <item>
        ///                                                  <description><paramref name="driverPackagePath"/> is Empty, or contains invalid characters.</description>
        ///                                                </item>
        ///                                                <item>
        ///                                                  <description><paramref name="operatingSystems"/> is <see cref="OperatingSystems.None"/>.</description>
        ///                                                </item>
        ///                                              </list>
        ///                                              <para>-or-</para></exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory specified by <paramref name="driverPackagePath"/> is a invalid (for example, it is on an unmapped drive).</exception>
        public DriverPackageInfo(string driverPackagePath, OperatingSystems operatingSystems, bool microsoftDriverPackage)
            : this(driverPackagePath, operatingSystems, microsoftDriverPackage, false)
        {
        }

        /// <summary>
        /// Creates a new instance of the DriverPackageInfo class.
        /// </summary>
        /// <param name="driverPackagePath">Specifies the path to the driver package.</param>
        /// <param name="operatingSystems">Specifies the operating systems that the driver package supports.</param>
        /// <param name="microsoftDriverPackage">Specifies whether the driver package is a Microsoft package.</param>
        /// <param name="useLocalDate">Specifies whether the local date or the UTC date should be used when testing the driver date.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="driverPackagePath"/> is <b>null</b>.</exception>
        /// <exception cref="System.ArgumentException"><list>
        ///                                                <item>
        ///                                                  <description><paramref name="driverPackagePath"/> is Empty, or contains invalid characters.</description>
        ///                                                </item>
        ///                                                <item>
        ///                                                  <description><paramref name="operatingSystems"/> is <see cref="OperatingSystems.None"/>.</description>
        ///                                                </item>
        ///                                              </list>
        ///                                              <para>-or-</para></exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory specified by <paramref name="driverPackagePath"/> is a invalid (for example, it is on an unmapped drive).</exception>
        public DriverPackageInfo(string driverPackagePath, OperatingSystems operatingSystems, bool microsoftDriverPackage, bool useLocalDate)
            : this(driverPackagePath, operatingSystems, microsoftDriverPackage, useLocalDate, true, true)
        {
        }

        /// <summary>
        /// Creates a new instance of the DriverPackageInfo class.
        /// </summary>
        /// <param name="driverPackagePath">Specifies the path to the driver package.</param>
        /// <param name="operatingSystems">Specifies the operating systems that the driver package supports.</param>
        /// <param name="microsoftDriverPackage">Specifies whether the driver package is a Microsoft package.</param>
        /// <param name="useLocalDate">Specifies whether the local date or the UTC date should be used when testing the driver date.</param>
        /// <param name="isAudioDriver">Specifies whether the driver package is for an audio driver.</param>
        /// <param name="isGraphicsDriver">Specifies whether the driver package is for an graphics driver.</param>
        /// <param name="workingDirectory">Specifies where to expand the driver package and work in.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="driverPackagePath"/> is <b>null</b>.</exception>
        /// <exception cref="System.ArgumentException"><list>
        ///                                                <item>
        ///                                                  <description><paramref name="driverPackagePath"/> is Empty, or contains invalid characters.</description>
        ///                                                </item>
        ///                                                <item>
        ///                                                  <description><paramref name="operatingSystems"/> is <see cref="OperatingSystems.None"/>.</description>
        ///                                                </item>
        ///                                              </list>
        ///                                              <para>-or-</para></exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory specified by <paramref name="driverPackagePath"/> is a invalid (for example, it is on an unmapped drive).</exception>
        public DriverPackageInfo(string driverPackagePath, OperatingSystems operatingSystems, bool microsoftDriverPackage, bool useLocalDate, bool isAudioDriver, bool isGraphicsDriver, string workingDirectory = null)
        {
            _isAudioDriver = isAudioDriver;
            _isGraphicsDriver = isGraphicsDriver;
            if (driverPackagePath == null)
            {
                throw new ArgumentNullException("driverPackagePath");
            }
            if (driverPackagePath.Length == 0)
            {
                throw new ArgumentException("The driver package path cannot be empty.", "driverPackagePath");
            }
            if (operatingSystems == OperatingSystems.None)
            {
                throw new ArgumentException(NoOperatingSystemErrorMessage, "operatingSystems");
            }
            this._useLocalTimeToVerify = useLocalDate;
            // DirectoryInfo throws ArgumentException when the path has invalid characters.
            // FullName gives the absolute form stored below.
            DirectoryInfo driverPackageInfo = new DirectoryInfo(driverPackagePath);
            if (!driverPackageInfo.Exists)
            {
                throw new DirectoryNotFoundException("The driver package path was not found.");
            }
            // Only stored here. A null or blank value makes CreateCache pick a temporary path.
            this._cachePath = workingDirectory;
            this._driverPackagePath = driverPackageInfo.FullName;
            this._microsoftDriverPackage = microsoftDriverPackage;
            this._operatingSystems = operatingSystems;
            // Appends a trailing separator so relative paths can be cut with Length - 1 and joined
            // by plain concatenation further down.
            if (this._driverPackagePath[this._driverPackagePath.Length - 1] != Path.DirectorySeparatorChar)
            {
                this._driverPackagePath += Path.DirectorySeparatorChar;
            }
            this._driverPackageXml = new XmlDocument();
            XmlElement element = this._driverPackageXml.CreateElement("driverPackage");
            this._driverPackageXml.AppendChild(element);
            XmlAttribute attribute = this._driverPackageXml.CreateAttribute("path");
            attribute.Value = this._driverPackagePath;
            element.Attributes.Append(attribute);
            attribute = this._driverPackageXml.CreateAttribute("operatingSystems");
            attribute.Value = this._operatingSystems.ToString();
            element.Attributes.Append(attribute);
            attribute = this._driverPackageXml.CreateAttribute("useLocalTime");
            attribute.Value = this._useLocalTimeToVerify.ToString();
            // FirstChild is the driverPackage element appended above, so this is the same element
            // as the earlier attributes.
            this._driverPackageXml.FirstChild.Attributes.Append(attribute);
            this._status = DriverPackageStatus.Initialized;
        }

        /// <summary>
        ///  Releases unmanaged resources and performs other cleanup operations before the DriverPackageInfo is reclaimed by garbage collection.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1816:CallGCSuppressFinalizeCorrectly")]
        ~DriverPackageInfo()
        {
            // Passes false so the finalizer never touches the cache folder.
            this.Dispose(false);
        }

        #region SignabilityStatus Event

        /// <summary>
        /// Occurs when the progress on a submission changes.
        /// </summary>
        public event EventHandler<SubmissionEventArgs> SignabilityStatus;

        #endregion SignabilityStatus Event

        #region CabbingStatus Event

        internal delegate void CabbingStatusEventHandler(CabinetStatus status, object context);

        /// <summary>
        /// Occurs when the progress on cab creation changes.
        /// </summary>
        internal event CabbingStatusEventHandler CabbingStatus;

        #endregion CabbingStatus Event

        #region Public Properties

        /// <summary>
        /// Gets the path to the driver package.
        /// </summary>
        public string DriverPackagePath
        {
            get { return this._driverPackagePath; }
        }

        /// <summary>
        /// Gets or sets the operating systems that the driver package supports.
        /// </summary>
        public OperatingSystems OperatingSystems
        {
            get { return this._operatingSystems; }
            set
            {
                if (value == OperatingSystems.None)
                {
                    throw new ArgumentException(NoOperatingSystemErrorMessage, "value");
                }
                if (this._operatingSystems != value)
                {
                    this._operatingSystems = value;
                    // Reloading the saved parse snapshot drops nodes added by an earlier
                    // processing pass. The next access then re-runs processing with the new OS
                    // filter without copying and expanding files again.
                    if (this._status == DriverPackageStatus.DriverInfsProcessed)
                    {
                        // If the driver has already been processed we need to re-process it with the operating system filter
                        _driverPackageXml.Load(this._cachePath + DriverPackageInfo.DriverInfsParsedFileName);
                        this._status = DriverPackageStatus.DriverInfsParsed;
                    }
                    // Written after a possible reload, because the reloaded document still carries
                    // the old operatingSystems value.
                    this._driverPackageXml.FirstChild.Attributes["operatingSystems"].Value = this._operatingSystems.ToString();
                }
            }
        }

        /// <summary>
        /// Returns whether the driver package contains at least one Inf-Only subdirectory and catalog.
        /// </summary>
        public bool ContainsInboxDriverInf
        {
            get
            {
                if (this._status == DriverPackageStatus.Disposed)
                {
                    throw new ObjectDisposedException("DriverPackageInfo", "Cannot generate catalogs from a disposed instance of DriverPackageInfo.");
                }
                if (this._status != DriverPackageStatus.DriverInfsProcessed)
                {
                    this.PrepareDriverPackage();
                }
                // Reading this property may copy, expand, parse and process the whole package on
                // first use.
                return this._driverPackageXml.SelectNodes("/driverPackage/file[@inboxDriverInf]").Count > 0;
            }
        }

        /// <summary>
        /// Gets the path where the driver package is expanded and processed.
        /// </summary>
        public string CachePath
        {
            get { return this._cachePath; }
        }
        #endregion Public Properties

        #region Private Properties

        private XmlNodeList InfNodeList
        {
            get
            {
                // Any state short of processed triggers full preparation before the query.
                if (this._status != DriverPackageStatus.DriverInfsProcessed)
                {
                    this.PrepareDriverPackage();
                }
                return this._driverPackageXml.SelectNodes("/driverPackage/file/inf");
            }
        }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Closes the instance of the DriverPackageInfo class. Equivalent to calling <see cref="Dispose"/>.
        /// </summary>
        public void Close()
        {
            this.Dispose();
        }

        /// <summary>
        /// Releases all resources used by the current DriverPackageInfo.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Suppresses the finalizer because cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tests driver package Inf signability against the set of rules specified by Windows Logo Program 
        /// for Device and WHQL signing requirements.
        /// </summary>
        /// <param name="errors">Returns a list of Inf signability errors.</param>
        /// <param name="warnings">Returns a list of Inf signability warnings.</param>
        /// <returns>
        /// True if the Inf signability tests succeed, False otherwise.
        /// </returns>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public bool TestSignability(out List<string> errors, out List<string> warnings)
        {
            if (this._status == DriverPackageStatus.Disposed)
            {
                throw new ObjectDisposedException("DriverPackageInfo", "Cannot test signability from a disposed instance of DriverPackageInfo.");
            }
            if (this._status != DriverPackageStatus.DriverInfsProcessed)
            {
                this.PrepareDriverPackage();
            }
            errors = new List<string>();
            warnings = new List<string>();
            int current = 0;
            string infRelativePath;
            // The nodes are selected after preparation, so the count reflects the current OS
            // filter.
            XmlNodeList infNodeList = this._driverPackageXml.SelectNodes("/driverPackage/file/inf");

            // Each INF runs DriverInfSignabilityTests.Count tests and the package runs
            // DriverPackageSignabilityTests.Count more. If a test is added or removed, change that
            // count too, or progress will stop short of or overshoot the maximum.
            int totalSignabilityTests = (infNodeList.Count * DriverInfSignabilityTests.Count) + DriverPackageSignabilityTests.Count;
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.InfInRoot(errors, _driverPackageXml);
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.ZeroLengthFiles(errors, _driverPackageXml);
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.InfCopiedToWindowsDirectory(errors, _driverPackageXml);
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.CatalogFileCopied(errors, _driverPackageXml);
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.ProtectedWindowsFiles(errors, warnings, _driverPackageXml, _operatingSystems);
            this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
            DriverPackageSignabilityTests.ValidateSignatureAttributeCombinations(errors, this._driverPackageXml);

            // Each INF path is reported relative to the package folder's name. For example,
            // "pkg\sub\a.inf".
            var driverPackageDirName = new DirectoryInfo(this.DriverPackagePath).Name;
            for (int count = 0; count < infNodeList.Count; count++)
            {
                infRelativePath = Path.Combine(
                    driverPackageDirName,
                    infNodeList[count].ParentNode.Attributes["path"].Value.Trim(Path.DirectorySeparatorChar),
                    infNodeList[count].ParentNode.Attributes["name"].Value.Trim(Path.DirectorySeparatorChar));
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.Installation(errors, infNodeList[count], infRelativePath);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.DirectoryExcursion(errors, infNodeList[count], infRelativePath, _driverPackagePath);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.SourceDisksFiles(errors, warnings, infNodeList[count], infRelativePath);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.SourceDisksNames(errors, infNodeList[count], infRelativePath);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.CatalogFileNames(errors, infNodeList[count], infRelativePath, _operatingSystems);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.Find64BitModelDecorations(errors, infNodeList[count], infRelativePath, _operatingSystems);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.VerifyDriverDate(errors, infNodeList[count], infRelativePath, _operatingSystems);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.VerifyHardwareIds(errors, warnings, infNodeList[count], infRelativePath, _operatingSystems, _microsoftDriverPackage);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.VerifySignatureAttributes(errors, infNodeList[count], _operatingSystems, _isAudioDriver, _isGraphicsDriver);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.ValidateInfSignatureAttributeFilesExist(errors, infNodeList[count]);
                this.SignabilityEvent(0, current++, totalSignabilityTests, "Testing driver package...");
                DriverInfSignabilityTests.FindARMModelDecorations(errors, infNodeList[count], infRelativePath, _operatingSystems);
            }
            // Reports completion explicitly, so listeners see current == maximum after the last
            // test.
            this.SignabilityEvent(0, totalSignabilityTests, totalSignabilityTests, "Testing driver package...");

            return errors.Count == 0;
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs()
        {
            return GenerateCatalogs(null, null, null);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="appendInfAttributes">When true, appends catalog attributes using Inf 
        /// references in the driver package.</param>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(bool appendInfAttributes)
        {
            return GenerateCatalogs(null, null, null, appendInfAttributes);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="globalAttributes">Specifies all the global attributes to be added to Attribute File.</param>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes)
        {
            return GenerateCatalogs(globalAttributes, null, null);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="globalAttributes">Specifies all the global attributes to be added to Attribute File.</param>
        /// <param name="appendInfAttributes">When true, appends catalog attributes using Inf 
        /// references in the driver package.</param>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, bool appendInfAttributes)
        {
            return GenerateCatalogs(globalAttributes, null, null, appendInfAttributes);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="globalAttributes">Specifies all the global attributes to be added to Attribute File.</param>
        /// <param name="fileAttributes">Specifies all the file attributes to be added to Attribute File.</param>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes)
        {
            return GenerateCatalogs(globalAttributes, fileAttributes, null);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="globalAttributes">Specifies all the global attributes to be added to Attribute File.</param>
        /// <param name="fileAttributes">Specifies all the file attributes to be added to Attribute File.</param>
        /// <param name="fileNameToFileAttributes">Specifies the set of file attributes to add based on the file name.</param>
        /// <param name="appendInfAttributes">When true, appends catalog attributes using Inf 
        /// references in the driver package.</param>
        /// <returns>The names of the generated catalogs.</returns>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes, bool appendInfAttributes)
        {
            if (this._status == DriverPackageStatus.Disposed)
            {
                throw new ObjectDisposedException("DriverPackageInfo", "Cannot generate catalogs from a disposed instance of DriverPackageInfo.");
            }
            if (this._status != DriverPackageStatus.DriverInfsProcessed)
            {
                this.PrepareDriverPackage();
            }
            string catalogName;
            StringBuilder osAttribute = new StringBuilder(32);
            StringCollection catalogNames = new StringCollection();
            ListDictionary catalogs = new ListDictionary();
            CatalogInfo catalog;
            CatalogFileInfo catalogFile;
            // Hardware IDs are collected once and shared by every catalog built in this call.
            StringCollection hardwareIds = this.GetHardwareIds();
            OperatingSystems catalogNodeOperatingSystems;
            // Every catalog reference from the processed INFs is selected. Several nodes can share
            // one catalog name.
            XmlNodeList catalogNodes = this._driverPackageXml.FirstChild.SelectNodes(Constants.XPathCatalogNodes);
            // The collections are created here because the append step below adds to them and
            // cannot take null.
            if (appendInfAttributes)
            {
                if (globalAttributes == null)
                {
                    globalAttributes = new Collection<CatalogAttributeInfo>();
                }
                if (fileAttributes == null)
                {
                    fileAttributes = new Collection<CatalogAttributeInfo>();
                }
                if (fileNameToFileAttributes == null)
                {
                    fileNameToFileAttributes = new ListDictionary();
                }
                // Attributes taken from the INFs are merged into the caller's collections, so a
                // caller passing its own collections sees them grow.
                DriverPackageInfo.AppendDriverPackageXmlAttributes(this._driverPackageXml, globalAttributes, fileAttributes, fileNameToFileAttributes);
            }
            foreach (XmlNode catalogNode in catalogNodes)
            {
                catalogName = catalogNode.Attributes["name"].Value;
                catalogNodeOperatingSystems = (OperatingSystems)Enum.Parse(typeof(OperatingSystems), catalogNode.Attributes["operatingSystems"].Value);
                // A catalog is created only once per name, with its HWID, OS and global
                // attributes. Later catalog nodes with the same name only add files to it.
                if (!catalogs.Contains(catalogName))
                {
                    OperatingSystems globalOperatingSystems;
                    string globalOSValue = this.GetGlobalCatalogOSValue(catalogName, out globalOperatingSystems);
                    // Version2 is chosen only when the catalog targets some V2 OS and no V1 OS. If
                    // any V1 OS is present, Version1 is used.
                    CatalogVersion catalogVersion =
                        OSUtility.ContainsAny(globalOperatingSystems, OperatingSystems.V2CatalogOSes) && !OSUtility.ContainsAny(globalOperatingSystems, OperatingSystems.V1CatalogOSes)
                            ? CatalogVersion.Version2
                            : CatalogVersion.Version1;
                    catalog = CatalogInfo.Create(catalogName, catalogVersion);
                    catalogs.Add(catalogName, catalog);
                    catalogNames.Add(catalogName);
                    for (int count = 0; count < hardwareIds.Count; count++)
                    {
                        // HWID attribute names are numbered from 1 in GetHardwareIds order. Three
                        // IDs give HWID1, HWID2 and HWID3.
                        catalog.Attributes.Add(new CatalogAttributeInfo("HWID" + (count + 1).ToString(CultureInfo.InvariantCulture), hardwareIds[count]));
                    }
                    // The global OS value is the union over every catalog node sharing this name,
                    // not just the current node.
                    catalog.Attributes.Add(new CatalogAttributeInfo("OS", globalOSValue));
                    if (globalAttributes != null)
                    {
                        for (int count = 0; count < globalAttributes.Count; count++)
                        {
                            catalog.Attributes.Add(globalAttributes[count]);
                        }
                    }
                }
                else
                {
                    catalog = (CatalogInfo)catalogs[catalogName];
                }
                // The relative path is rooted at the package folder's own name. For example,
                // "pkg\sub\a.sys" for a package at "C:\pkg\".
                string driverPackageDirName = new DirectoryInfo(this.DriverPackagePath).Name;
                string fileRelativePath = Path.Combine(
                    driverPackageDirName,
                    catalogNode.ParentNode.Attributes["path"].Value.Trim(Path.DirectorySeparatorChar),
                    catalogNode.ParentNode.Attributes["name"].Value.Trim(Path.DirectorySeparatorChar));
                // The catalog hashes the cached copy, which is named by the file id. The relative
                // path is only the name recorded in the catalog.
                catalogFile = new CatalogFileInfo(this._cachePath + catalogNode.ParentNode.Attributes["id"].Value, fileRelativePath);
                catalogFile.Attributes.Add(new CatalogAttributeInfo("File", catalogNode.ParentNode.Attributes["destinationName"].Value));
                // Clears the builder reused from the previous catalog node, so OS tokens do not
                // carry over.
                osAttribute.Length = 0;
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems, OperatingSystems.Windows2000))
                {
                    osAttribute.Append(",2:5.00");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems, OperatingSystems.AllWindowsXP))
                {
                    osAttribute.Append(",2:5.1");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems,
                    OperatingSystems.WindowsXPX64 |
                    OperatingSystems.WindowsServer2003X86 |
                    OperatingSystems.WindowsServer2003IA64 |
                    OperatingSystems.WindowsServer2003X64))
                {
                    osAttribute.Append(",2:5.2");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems,
                    OperatingSystems.WindowsVistaX86 |
                    OperatingSystems.WindowsVistaX64 |
                    OperatingSystems.WindowsServer2008X86 |
                    OperatingSystems.WindowsServer2008IA64 |
                    OperatingSystems.WindowsServer2008X64))
                {
                    osAttribute.Append(",2:6.0");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems, OperatingSystems.AllWindows7andServerR2))
                {
                    osAttribute.Append(",2:6.1");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems, OperatingSystems.AllWindows8))
                {
                    osAttribute.Append(",2:6.2");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems, OperatingSystems.AllWindows_v63))
                {
                    osAttribute.Append(",2:6.3");
                }
                if (OSUtility.ContainsAny(catalogNodeOperatingSystems,
                    OperatingSystems.Windows_v100 |
                    OperatingSystems.Windows_v100_X64 |
                    OperatingSystems.WindowsServer_v100_X64 |
                    OperatingSystems.WindowsServer_v100_ARM64 |
                    OperatingSystems.Windows_v100_RS1 |
                    OperatingSystems.Windows_v100_X64_RS1 |
                    OperatingSystems.WindowsServer_v100_X64_RS1 |
                    OperatingSystems.Windows_v100_RS2 |
                    OperatingSystems.Windows_v100_X64_RS2 |
                    OperatingSystems.WindowsServer_v100_X64_RS2 |
                    OperatingSystems.Windows_v100_RS3 |
                    OperatingSystems.Windows_v100_X64_RS3 |
                    OperatingSystems.Windows_v100_ARM64_RS3 |
                    OperatingSystems.WindowsServer_v100_X64_RS3 |
                    OperatingSystems.Windows_v100_RS4 |
                    OperatingSystems.Windows_v100_X64_RS4 |
                    OperatingSystems.Windows_v100_ARM64_RS4 |
                    OperatingSystems.WindowsServer_v100_X64_RS4 |
                    OperatingSystems.WindowsServer_v100_ARM64_RS4 |
                    OperatingSystems.Windows_v100_RS5 |
                    OperatingSystems.Windows_v100_X64_RS5 |
                    OperatingSystems.Windows_v100_ARM64_RS5 |
                    OperatingSystems.WindowsServer_v100_X64_RS5 |
                    OperatingSystems.WindowsServer_v100_ARM64_RS5 |
                    OperatingSystems.Windows_v100_19H1 |
                    OperatingSystems.Windows_v100_X64_19H1 |
                    OperatingSystems.Windows_v100_ARM64_19H1 |
                    OperatingSystems.Windows_v100_X64_RS2_Teams |
                    OperatingSystems.Windows_v100_VB |
                    OperatingSystems.Windows_v100_X64_VB |
                    OperatingSystems.Windows_v100_ARM64_VB))
                {
                    osAttribute.Append(",2:10.0");
                }
                // Every token above is appended with a leading comma, so the first character is
                // dropped. Windows 7 plus Windows 8 gives ",2:6.1,2:6.2", which becomes
                // "2:6.1,2:6.2".
                osAttribute.Remove(0, 1);
                catalogFile.Attributes.Add(new CatalogAttributeInfo("OSAttr", osAttribute.ToString()));
                if (fileAttributes != null)
                {
                    foreach (CatalogAttributeInfo fileAttribute in fileAttributes)
                    {
                        // PageHashes is taken as a flag on the catalog file, not added as an
                        // attribute. bool.Parse throws FormatException unless the value is "true"
                        // or "false", ignoring case.
                        if (string.Equals("PageHashes", fileAttribute.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            catalogFile.PageHashes = bool.Parse(fileAttribute.Value);
                        }
                        else
                        {
                            catalogFile.Attributes.Add(fileAttribute);
                        }
                    }
                }
                // Per-file attributes come after the shared file attributes. A PageHashes entry
                // here overrides one set from fileAttributes.
                if (fileNameToFileAttributes != null)
                {
                    // The decompressed name is preferred because AppendDriverPackageXmlAttributes
                    // uses it as the dictionary key for compressed files. Both lookups must pick
                    // the same name.
                    string fileName = catalogNode.ParentNode.Attributes["decompressedName"] != null
                        ? catalogNode.ParentNode.Attributes["decompressedName"].Value
                        : catalogNode.ParentNode.Attributes["name"].Value;
                    // ListDictionary returns null for a missing key, so files with no named
                    // attributes are skipped.
                    var namedFileAttributes = (Collection<CatalogAttributeInfo>)fileNameToFileAttributes[fileName];
                    if (namedFileAttributes != null)
                    {
                        for (int count = 0; count < namedFileAttributes.Count; count++)
                        {
                            if (string.Equals("PageHashes", namedFileAttributes[count].Id, StringComparison.OrdinalIgnoreCase))
                            {
                                catalogFile.PageHashes = bool.Parse(namedFileAttributes[count].Value);
                            }
                            else
                            {
                                catalogFile.Attributes.Add(namedFileAttributes[count]);
                            }
                        }
                    }
                }
                catalog.Files.Add(catalogFile);
            }
            // Close is called only after every catalog node has been added, because several nodes
            // can feed the same catalog.
            foreach (string key in catalogs.Keys)
            {
                ((CatalogInfo)catalogs[key]).Close();
            }
            return catalogNames;
        }

        /// <summary>
        /// Creates a single CAB file that contains the contents of the driver package directory.
        /// </summary>
        /// <param name="path">The path and file name of the cabinet to create.</param>
        /// <exception cref="Microsoft.UniversalStore.HardwareWorkflow.Cabinets.CabinetException">An error occurred while performing a cabinet operation. The exceptions <see cref="System.Exception.InnerException">InnerException</see> property contains the underlying exception: <see cref="IOException"/> or <see cref="ArgumentException"/>.</exception>
        public void GenerateDriverPackageCab(string path)
        {
            CabinetInfo cabInfo = new CabinetInfo(path);
            // Compresses the original package folder, not the expanded cache copies.
            cabInfo.CompressDirectory(this._driverPackagePath, true, CabinetCompressionLevel.Folder, new CabinetStatusCallback(this.CompressionCallback), null);
        }

        /// <summary>
        /// Generates Global and File Attribute files for a driver package submission.
        /// </summary>
        /// <param name="globalAttributes">Specifies all the global attributes to be added to Attribute File.</param>
        /// <param name="fileAttributes">Specifies all the file attributes to be added to Attribute File.</param>
        /// <param name="fileNameToFileAttributes">Specifies the set of file attributes to add based on the file name.</param>
        /// <exception cref="InvalidOperationException">Could not generate catalogs for the driver package.</exception>
        /// <exception cref="System.ObjectDisposedException">The current instance has already been disposed.</exception>
        public StringCollection GenerateCatalogs(Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes)
        {
            return GenerateCatalogs(globalAttributes, fileAttributes, fileNameToFileAttributes, false);
        }

        /// <summary>
        /// Provides a map of the testable files to their applicable signature attribute.
        /// </summary>
        /// <param name="driverFolderPath">Specifies the path where the driver resides (before node flattening, if applicable).</param>
        /// <returns>
        /// A map of expanded files to their applicable signature attribute.
        /// </returns>
        /// <remarks>
        /// To know the list of test signabilty files for a given catalog this
        /// call is necessary to get the mapping of expanded files to catalog (.cat) attribute.
        /// </remarks>
        public Dictionary<string, string> GetFileToSignatureAttributeMap(string driverFolderPath)
        {
            if (this._status != DriverPackageStatus.DriverInfsProcessed)
            {
                this.PrepareDriverPackage();
            }
            XmlNodeList testSignabilityFilesNodes = _driverPackageXml.SelectNodes(Constants.XPathFilesNodeWithSigAttr);
            var fileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (XmlNode node in testSignabilityFilesNodes)
            {
                // Paths are rooted at the caller's folder, with the leading separator of the
                // stored path removed so Path.Combine does not treat it as rooted.
                string expandedFilePath = Path.Combine(driverFolderPath, node.Attributes["path"].Value.Trim(Path.DirectorySeparatorChar), node.Attributes["name"].Value);
                // Dictionary.Add throws ArgumentException if two nodes map to the same path,
                // compared case-insensitively.
                fileMap.Add(expandedFilePath, node.Attributes["signatureAttribute"].Value);
            }
            return fileMap;
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// This method fires the CabbingStatus event when the progress on cab creation changes.
        /// </summary>
        /// <param name="status"><see cref="CabinetStatus"/> describing the status of the cab creation.</param>
        /// <param name="context">The CabinetStatusCallback context.</param>
        internal void CompressionCallback(CabinetStatus status, object context)
        {
            // Raised only when a handler is attached. Cab creation works the same without
            // listeners.
            if (this.CabbingStatus != null)
            {
                this.CabbingStatus(status, context);
            }
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Returns the first enum name that starts with "Windows" and equals the value exactly, or
        /// an empty string if none does. Names that start otherwise, such as "AllWindowsXP", are
        /// never returned.
        /// </summary>
        private static string GetDiscreteOSValue(OperatingSystems operatingSystem)
        {
            foreach (string osName in from osName in Enum.GetNames(typeof(OperatingSystems))
                                      where osName.StartsWith("Windows") && operatingSystem == (OperatingSystems)Enum.Parse(typeof(OperatingSystems), osName, true)
                                      select osName)
            {
                return osName;
            }
            return string.Empty;
        }

        private static bool IsDiscreteOSValue(OperatingSystems os)
        {
            // Counts set bits and stops as soon as a second one is found. 0b100 gives true, 0b101
            // gives false, and 0 gives false because the loop ends at once on an all-zero value.
            ulong bits = (ulong)os;
            int bitsSet = 0;
            for (int i = 0; i < 64; i++)
            {
                // Once the shifted value reaches zero no higher bits remain, so the loop can stop
                // before 64 iterations.
                ulong bitset = bits >> i;
                if (bitset == 0)
                {
                    break;
                }
                if (bitset % 2 == 1)
                {
                    if (++bitsSet > 1)
                    {
                        break;
                    }
                }
            }
            return bitsSet == 1;
        }

        private static void AppendDriverPackageXmlAttributes(XmlDocument driverPackageXml, Collection<CatalogAttributeInfo> globalAttributes, Collection<CatalogAttributeInfo> fileAttributes, ListDictionary fileNameToFileAttributes)
        {
            // The INF catalog node must exist. Its Attributes are read without a null check.
            var infCatalogNode = driverPackageXml.FirstChild.SelectSingleNode(Constants.XPathInfCatalogNode);

            foreach (var infGlobalAttributeMap in Constants.GlobalInfAttributeToCatalogAttribute)
            {
                var infAttribute = infCatalogNode.Attributes[infGlobalAttributeMap.Key];
                // Adds a global attribute only once, and only when the INF catalog node carries
                // the matching INF attribute.
                if (infAttribute != null && !globalAttributes.Contains(infGlobalAttributeMap.Value))
                {
                    globalAttributes.Add(infGlobalAttributeMap.Value);
                }
            }

            foreach (XmlNode fileNode in driverPackageXml.SelectNodes("/driverPackage/file"))
            {
                var infAttribute = fileNode.Attributes["signatureAttribute"];
                if (infAttribute != null && !string.IsNullOrEmpty(infAttribute.Value))
                {
                    string attributeValueText = infAttribute.Value;
                    CatalogAttributeInfo targetCatalogAttribute;
                    // Find equivalent catalog attribute for the INF attribute
                    if (Constants.InfFileToCatalogAttribute.TryGetValue(attributeValueText, out targetCatalogAttribute))
                    {
                        string infFileName;
                        if (fileNode.Attributes["decompressedName"] != null)
                        {
                            //file was compressed, use the decompressedName attribute value because that is the name on disk, and the
                            //key value in the map, not the name.
                            infFileName = fileNode.Attributes["decompressedName"].Value;
                        }
                        else
                        {
                            infFileName = fileNode.Attributes["name"].Value;
                        }
                        var catalogAttributes = (Collection<CatalogAttributeInfo>)fileNameToFileAttributes[infFileName];
                        if (catalogAttributes == null)
                        {
                            catalogAttributes = new Collection<CatalogAttributeInfo>();
                            fileNameToFileAttributes.Add(infFileName, catalogAttributes);
                        }
                        // Guards against the same attribute being added twice when several INFs
                        // mark the same file. The PageHashes companion is added only alongside the
                        // first addition.
                        if (!catalogAttributes.Contains(targetCatalogAttribute))
                        {
                            catalogAttributes.Add(targetCatalogAttribute);
                            if (Constants.AttributesRequiringPageHashes.Contains(targetCatalogAttribute))
                            {
                                // Attributes listed as needing page hashes get the PageHashes
                                // entry, which GenerateCatalogs later turns into the catalog file
                                // flag.
                                catalogAttributes.Add(Constants.PageHashesAttribute);
                            }
                        }
                    }
                }
            }
        }

        private static void CopyAndExpand(string sourceFileName, string destFileName)
        {
            using (Process process = new Process())
            {
                // Both paths are quoted so names with spaces reach expand.exe as single arguments.
                process.StartInfo.Arguments = string.Format(CultureInfo.InvariantCulture, "\"{0}\" \"{1}\"", sourceFileName, destFileName);
                process.StartInfo.CreateNoWindow = true;
                // Uses expand.exe from the system folder. It writes the destination file whether
                // or not the source is compressed.
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "expand.exe");
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                // The output is read before waiting, so a full pipe cannot stall expand.exe.
                string standardOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                //if standard out asks for destination directory we have to exit.
                // example: Destination directory required for a multi-file cab (...).
                if (standardOut.ToUpper().Contains("DESTINATION DIRECTORY REQUIRED FOR A MULTI-FILE CAB"))
                {
                    throw new FileFormatException("We found an unsupported package type in your submission Filename: " + Path.GetFileName(sourceFileName) + ". Please remove these file types and resubmit your package.");
                }
            }
        }

        private static bool IsHardwareIdValid(string hardwareId)
        {
            bool isValid = false;
            // An empty ID is always invalid.
            if (hardwareId.Length > 0)
            {
                // A case-insensitive match against this fixed list makes the ID valid.
                if (("pnp0300,pnp0301,pnp0302,pnp0303,pnp0304,pnp0305,pnp0306,pnp0307,pnp0308,pnp0309," +
                     "pnp030a,pnp0320,pnp0321,pnp0322,pnp0323,pnp0324,pnp0325,pnp0326,pnp0327,pnp0340," +
                     "pnp0341,pnp0342,pnp0343,pnp0343,pnp0344,pnp0f00,pnp0f01,pnp0f02,pnp0f03,pnp0f04," +
                     "pnp0f05,pnp0f06,pnp0f07,pnp0f08,pnp0f09,pnp0f0a,pnp0f0b,pnp0f0c,pnp0f0d,pnp0f0e," +
                     "pnp0f0f,pnp0f10,pnp0f11,pnp0f12,pnp0f13,pnp0f14,pnp0f15,pnp0f16,pnp0f17,pnp0f18," +
                     "pnp0f19,pnp0f1a,pnp0f1b,pnp0f1c,pnp0f1d,pnp0f1e,pnp0f1f,pnp0f20,pnp0f21,pnp0f22," +
                     "pnp0f23").IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    isValid = true;
                }
                else
                {
                    // IDs with a separator are judged by the text before the first separator. For
                    // "acpi" and "bios" the rest is checked against the same fixed list.
                    int hwIdIndex = hardwareId.IndexOf(Path.DirectorySeparatorChar);
                    if (hwIdIndex > -1)
                    {
                        switch (hardwareId.Substring(0, hwIdIndex))
                        {
                            case "acpi":
                            case "bios":
                                // Guards the Substring call, so an ID ending right after the
                                // separator becomes empty instead of throwing.
                                hardwareId = hwIdIndex + 1 < hardwareId.Length ? hardwareId.Substring(hwIdIndex + 1) : string.Empty;
                                if (!hardwareId.StartsWith("pnp", StringComparison.OrdinalIgnoreCase) ||
                                    ("pnp0300,pnp0301,pnp0302,pnp0303,pnp0304,pnp0305,pnp0306,pnp0307,pnp0308,pnp0309," +
                                     "pnp030a,pnp0320,pnp0321,pnp0322,pnp0323,pnp0324,pnp0325,pnp0326,pnp0327,pnp0340," +
                                     "pnp0341,pnp0342,pnp0343,pnp0343,pnp0344,pnp0f00,pnp0f01,pnp0f02,pnp0f03,pnp0f04," +
                                     "pnp0f05,pnp0f06,pnp0f07,pnp0f08,pnp0f09,pnp0f0a,pnp0f0b,pnp0f0c,pnp0f0d,pnp0f0e," +
                                     "pnp0f0f,pnp0f10,pnp0f11,pnp0f12,pnp0f13,pnp0f14,pnp0f15,pnp0f16,pnp0f17,pnp0f18," +
                                     "pnp0f19,pnp0f1a,pnp0f1b,pnp0f1c,pnp0f1d,pnp0f1e,pnp0f1f,pnp0f20,pnp0f21,pnp0f22," +
                                     "pnp0f23").IndexOf(hardwareId, StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    isValid = true;
                                }
                                break;
                            case "pci":
                            case "1394":
                            case "sbp2":
                            case "dot4usb":
                            case "usb":
                            case "hid":
                            case "ide":
                            case "lptenum":
                            case "usbprint":
                            case "dot4prt":
                            case "dot4":
                            case "pcmcia":
                            case "irenum":
                                isValid = true;
                                break;
                            default:
                                isValid = true;
                                break;
                        }
                    }
                    else
                    {
                        // IDs with no separator are judged by length. Six- and seven-character IDs
                        // are valid only without the "pnp" or "*pnp" prefix. Any other length is
                        // valid.
                        switch (hardwareId.Length)
                        {
                            case 6:
                                if (!hardwareId.StartsWith("pnp", StringComparison.OrdinalIgnoreCase))
                                {
                                    isValid = true;
                                }
                                break;
                            case 7:
                                if (!hardwareId.StartsWith("*pnp", StringComparison.OrdinalIgnoreCase))
                                {
                                    isValid = true;
                                }
                                break;
                            default:
                                isValid = true;
                                break;
                        }
                    }
                }
            }
            return isValid;
        }

        private string GetGlobalCatalogOSValue(string catalogPath, out OperatingSystems catalogOperatingSystems)
        {
            // ORs the operatingSystems attribute of every catalog node with this name. Enum.Parse
            // accepts the comma-separated form produced by ToString for combined flags.
            catalogOperatingSystems =
                _driverPackageXml.FirstChild.SelectNodes(string.Format(CultureInfo.InvariantCulture, "//catalog[@name=\"{0}\"]", catalogPath))
                .Cast<XmlNode>()
                .Aggregate(OperatingSystems.None,
                    (current, catNode) => current | (OperatingSystems)Enum.Parse(typeof(OperatingSystems), catNode.Attributes["operatingSystems"].Value));
            List<string> osStrList = new List<string>();
            foreach (var os in (OperatingSystems[])Enum.GetValues(typeof(OperatingSystems)))
            {
                // Only single-bit enum values are listed, so combined members such as group names
                // never appear in the OS string.
                if (IsDiscreteOSValue(os) && OSUtility.Contains(catalogOperatingSystems, os))
                {
                    // Strips "Windows" from the name, so "WindowsVistaX86" becomes "VistaX86".
                    // Replace removes every occurrence, not only the prefix.
                    osStrList.Add(GetDiscreteOSValue(os).Replace("Windows", string.Empty));
                }
            }
            // Distinct keeps the list free of repeats if two single-bit members resolve to the
            // same name.
            return string.Join(",", osStrList.Distinct());
        }

        private void Dispose(bool disposing)
        {
            // Dispose can be called more than once. Only the first call does anything.
            if (this._status != DriverPackageStatus.Disposed)
            {
                // The cache folder is deleted only by an explicit Dispose or Close. The finalizer
                // path only marks the instance disposed.
                if (disposing)
                {
                    if (!string.IsNullOrEmpty(this._cachePath))
                    {
                        Utility.DeleteTempDirectory(this._cachePath);
                    }
                }
                this._status = DriverPackageStatus.Disposed;
            }
        }

        private void PrepareDriverPackage()
        {
            // The checks run in sequence so one call can advance from any earlier state through to
            // DriverInfsProcessed. Each stage sets the status the next check looks for.
            if (this._status == DriverPackageStatus.Initialized)
            {
                this.CreateCache();
            }
            if (this._status == DriverPackageStatus.CacheCreated)
            {
                this.ParseDriverInfs();
            }
            if (this._status == DriverPackageStatus.DriverInfsParsed)
            {
                this.ProcessDriverInfs();
            }
        }

        private void CreateCache()
        {
            // A blank working directory means a new temporary path is used. Otherwise the given
            // directory is turned into the cache path. Later code appends file names directly, so
            // the result is relied on to end with a separator.
            if (string.IsNullOrWhiteSpace(this._cachePath))
                this._cachePath = Utility.CreateTempPath();
            else
                this._cachePath = Utility.CreateCachePath(this._cachePath);

            // Copy and expand files, create driver package XML node tree
            this._fileId = 0;
            this._folderId = 0;
            this.CreateCache(this._driverPackagePath, this._driverPackageXml.DocumentElement, string.Empty);
            this._status = DriverPackageStatus.CacheCreated;
        }

        private void CreateCache(string path, XmlElement parent, string cabinetFileName)
        {
            // Put the source directory into a queue for breadth-first search
            StringCollection directories = new StringCollection();
            // The collection grows while it is being read. Indexing by pathCount instead of
            // enumerating lets subdirectories be visited breadth-first.
            directories.Add(path);

            // Get all files and directories and expand files
            for (int pathCount = 0; pathCount < directories.Count; pathCount++)
            {
                directories.AddRange(Directory.GetDirectories(directories[pathCount]));
                string[] filesToProcess = Directory.GetFiles(directories[pathCount], "*");
                for (int count = 0; count < filesToProcess.Length; count++)
                {
                    // Normalize path for case sensitive comparisons later; the file itself is
                    // still read through its own path, as a case-sensitive file system needs.
                    FileInfo sourceFile = new FileInfo(filesToProcess[count].ToLowerInvariant());
                    long sourceLength = new FileInfo(filesToProcess[count]).Length;
                    string eventText;
                    if (cabinetFileName.Length > 0)
                    {
                        eventText = string.Format(CultureInfo.InvariantCulture, "Processing cabinet ({0}) file ({1})", cabinetFileName, sourceFile.Name);
                    }
                    else
                    {
                        eventText = string.Format(CultureInfo.InvariantCulture, "Processing directory ({0}) file ({1})", directories[pathCount], sourceFile.Name);
                    }
                    // Progress is reported per directory. Counts restart for each directory and
                    // each cabinet.
                    this.SignabilityEvent(0, count + 1, filesToProcess.Length, eventText);
                    // Ids are zero-padded to three digits (0 gives "000"). From 1000 on they
                    // simply grow longer. The id also names the cached copy, so it must stay
                    // unique within one cache.
                    string fileId = this._fileId++.ToString("D3", CultureInfo.InvariantCulture);
                    string relativePath;
                    // Add file node
                    XmlElement fileNode = this._driverPackageXml.CreateElement("file");
                    parent.AppendChild(fileNode);
                    XmlAttribute attribute = this._driverPackageXml.CreateAttribute("id");
                    attribute.Value = fileId;
                    fileNode.Attributes.Append(attribute);
                    attribute = this._driverPackageXml.CreateAttribute("size");
                    attribute.Value = sourceLength.ToString(CultureInfo.InvariantCulture);
                    fileNode.Attributes.Append(attribute);
                    attribute = this._driverPackageXml.CreateAttribute("name");
                    attribute.Value = sourceFile.Name;
                    fileNode.Attributes.Append(attribute);
                    if (sourceFile.Extension.Length > 0)
                    {
                        attribute = this._driverPackageXml.CreateAttribute("type");
                        attribute.Value = sourceFile.Extension.Substring(1);
                        fileNode.Attributes.Append(attribute);
                    }
                    // Files from inside a cabinet are all given the root path "\", whatever their
                    // folder inside the cabinet.
                    if (cabinetFileName.Length > 0)
                    {
                        relativePath = Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // The package path always ends with a separator, so cutting at Length - 1
                        // keeps the leading separator. With package "C:\pkg\" (length 7), a file
                        // in "C:\pkg\sub" gives "\sub", and one in "C:\pkg" gives "". The next
                        // step adds the trailing separator, giving "\sub\" or "\".
                        relativePath = sourceFile.DirectoryName.Substring(this._driverPackagePath.Length - 1);
                        if (relativePath.Length == 0 || relativePath[relativePath.Length - 1] != Path.DirectorySeparatorChar)
                        {
                            relativePath += Path.DirectorySeparatorChar;
                        }
                    }
                    attribute = this._driverPackageXml.CreateAttribute("path");
                    attribute.Value = relativePath;
                    fileNode.Attributes.Append(attribute);
                    attribute = this._driverPackageXml.CreateAttribute("operatingSystems");
                    // Each file starts with no operating systems. Later INF processing can fill
                    // this in.
                    attribute.Value = OperatingSystems.None.ToString();
                    fileNode.Attributes.Append(attribute);
                    if (string.Equals(sourceFile.Extension, ".cpk", StringComparison.OrdinalIgnoreCase))
                    {
                        // Throws partway through building the cache. The status stays Initialized,
                        // so a later call starts over with a fresh CreateCache.
                        throw new SubmissionBuilderException(ErrorCode.CPK_FilesNotAllowedInDriverPackageFolders, ".cpk files are not allowed in driver package folders.");
                    }
                    if (string.Equals(sourceFile.Extension, ".devicemetadata-ms", StringComparison.OrdinalIgnoreCase))
                    {
                        // Devicemetadata-ms files cannot be compressed. They're always .xml.
                        File.Copy(filesToProcess[count], this._cachePath + fileId);
                    }
                    else
                    {
                        bool isCab = false;
                        if (string.Equals(sourceFile.Extension, ".cab", StringComparison.OrdinalIgnoreCase))
                        {
                            var cabFile = new CabinetInfo(filesToProcess[count]);
                            // A .cab that fails IsValid is not extracted. It falls through to
                            // expand.exe like any other file.
                            if (cabFile.IsValid())
                            {
                                isCab = true;
                                File.Copy(filesToProcess[count], this._cachePath + fileId);
                                // Extraction folders are named f000, f001 and so on. The "f"
                                // prefix keeps them apart from the numeric file-id copies in the
                                // same cache folder.
                                string cabPath = this._cachePath + string.Format(CultureInfo.InvariantCulture, @"f{0:D3}", this._folderId++);
                                cabFile.ExtractAll(cabPath, true);
                                // Recursion nests the cabinet's contents under its file node and
                                // passes the cabinet name, so those files get path "\" and
                                // cabinet-style progress text.
                                this.CreateCache(cabPath, fileNode, sourceFile.Name);
                            }
                        }
                        if (!isCab)
                        {
                            DriverPackageInfo.CopyAndExpand(filesToProcess[count], this._cachePath + fileId);
                            // expandedSize is recorded only when a non-empty source expands to an
                            // empty file. Its presence marks that case.
                            if (sourceLength > 0)
                            {
                                FileInfo expandedFile = new FileInfo(this._cachePath + fileId);
                                if (expandedFile.Length == 0)
                                {
                                    // Add error node
                                    attribute = this._driverPackageXml.CreateAttribute("expandedSize");
                                    attribute.Value = expandedFile.Length.ToString(CultureInfo.InvariantCulture);
                                    fileNode.Attributes.Append(attribute);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ParseDriverInfs()
        {
            // Examine files to identify INFs and parse the INFs
            XmlNodeList fileNodes = this._driverPackageXml.SelectNodes("/driverPackage/file[@type=\"inf\"]");
            for (int infFileCount = 0; infFileCount < fileNodes.Count; infFileCount++)
            {
                string infName = fileNodes[infFileCount].Attributes["name"].Value;
                // Inbox INFs are only flagged and never parsed, so they get no inf child and are
                // skipped by every "/driverPackage/file/inf" query.
                if (DriverInfInfo.IsInboxDriverInf(infName))
                {
                    XmlAttribute attribute = this._driverPackageXml.CreateAttribute("inboxDriverInf");
                    attribute.Value = true.ToString();
                    fileNodes[infFileCount].Attributes.Append(attribute);
                }
                else
                {
                    // The stored path starts with a separator and _driverPackagePath ends with
                    // one, so Substring(1) drops the leading one to avoid a doubled separator. For
                    // example, "C:\pkg\" + "sub\" + "a.inf".
                    string infFile = _driverPackagePath + fileNodes[infFileCount].Attributes["path"].Value.Substring(1) + infName;
                    this.SignabilityEvent(0, infFileCount, fileNodes.Count, "Parsing INF: " + infFile);
                    string xmlString;
                    // Only INFs recognised as driver INFs get an inf subtree. Others stay plain
                    // file nodes.
                    if (DriverInfInfo.IsDriverInf(this._cachePath + fileNodes[infFileCount].Attributes["id"].Value, out xmlString))
                    {
                        // If the file is a driver INF then append the XML node tree to the document
                        fileNodes[infFileCount].InnerXml = xmlString;
                    }
                }
            }
            this.SignabilityEvent(0, fileNodes.Count, fileNodes.Count, "Finished parsing INFs");
            // Save the document to processing file so that it's not expanded again after a call to SetOperatingSystem
            this._driverPackageXml.Save(this._cachePath + DriverInfsParsedFileName);
            this._status = DriverPackageStatus.DriverInfsParsed;
        }

        private void ProcessDriverInfs()
        {
            XmlNodeList infNodeList = this._driverPackageXml.SelectNodes("/driverPackage/file/inf");

            for (int count = 0; count < infNodeList.Count; count++)
            {
                // Builds the display path the same way as the INF parse step: leading separator
                // dropped, then the file name appended.
                this.SignabilityEvent(0, count, infNodeList.Count, "Processing INF: " + _driverPackagePath + infNodeList[count].ParentNode.Attributes["path"].Value.Substring(1) + infNodeList[count].ParentNode.Attributes["name"].Value);
                // Each INF node is processed against the whole document and the current OS filter.
                new DriverInfInfo(_driverPackageXml, infNodeList[count].ParentNode, _operatingSystems).Process();
            }
            this.SignabilityEvent(0, infNodeList.Count, infNodeList.Count, "Finished processing INFs");
            // Set after every INF is processed. If processing throws, the next access retries from
            // the parsed state.
            this._status = DriverPackageStatus.DriverInfsProcessed;
        }

        private StringCollection GetHardwareIds()
        {
            string modelDecoratedName;
            DriverInfStringsUtility stringsUtility;
            StringCollection hardwareIds = new StringCollection();
            XmlNodeList hardwareIdNodes = this._driverPackageXml.SelectNodes("/driverPackage/file/inf/section[@type=\"models\"]/item");
            foreach (XmlNode hwid in hardwareIdNodes)
            {
                // String tokens are resolved against the INF that owns this models section.
                stringsUtility = new DriverInfStringsUtility(hwid.ParentNode.ParentNode);
                // Index 0 of each model item is skipped, and only the later children are taken as
                // hardware IDs.
                for (int count = 1; count < hwid.ChildNodes.Count; count++)
                {
                    // Asterisks are removed before the string tokens are resolved, so a resolved
                    // token that contains "*" keeps it.
                    modelDecoratedName = hwid.ChildNodes[count].InnerText.Replace("*", string.Empty);
                    modelDecoratedName = stringsUtility.ResolveTokens(modelDecoratedName);

                    // StringCollection.Contains compares case-sensitively, so IDs differing only
                    // in case are both kept.
                    if (DriverPackageInfo.IsHardwareIdValid(modelDecoratedName) && !hardwareIds.Contains(modelDecoratedName))
                    {
                        hardwareIds.Add(modelDecoratedName);
                    }
                }
            }
            return hardwareIds;
        }

        /// <summary>
        /// This method fires the SignabilityStatus event when the progress on a submission changes.
        /// </summary>
        /// <param name='minimum'>Minimum progress bar value.</param>
        /// <param name='current'>Current progress bar value.</param>
        /// <param name='maximum'>Maximum progress bar value.</param>
        /// <param name='message'>Describes the test currently running.</param>
        private void SignabilityEvent(int minimum, int current, int maximum, string message)
        {
            SubmissionEventArgs e = new SubmissionEventArgs(minimum, maximum, current, message);
            // Event args are built even when no handler is attached.
            if (this.SignabilityStatus != null)
            {
                this.SignabilityStatus(this, e);
            }
        }

        /// <summary>
        /// The order matters: each preparation stage moves the status one step forward. Disposed is
        /// terminal, and public members check it before preparing.
        /// </summary>
        private enum DriverPackageStatus
        {
            Initialized,
            CacheCreated,
            DriverInfsParsed,
            DriverInfsProcessed,
            Disposed
        }
        #endregion Private Methods
    }
}
