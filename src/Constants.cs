using System;
using System.Collections.Generic;

using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;
using Microsoft.UniversalStore.HardwareWorkflow.Cabinets;
using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Common strings for querying docsig XML files, and submission xml files.
    /// </summary>
    internal static class Constants
    {
        // PackageScanner XML configuration

        #region PackageScanner XML configuration

        /// <summary>
        /// Target element in XML file which specifies description and other properties
        /// of the driver package.
        /// </summary>
        internal const string XmlElementDriverPackage = "driverPackage";

        /// <summary>
        /// Target element in XML file which specifies description of a file in package.
        /// </summary>
        internal const string XmlElementFile = "file";

        /// <summary>
        /// Target element in XML file which specifies description a catalog file in package.
        /// </summary>
        internal const string XmlElementCatalog = "catalog";

        /// <summary>
        /// The attribute in the file element that indicates if the file requires Windows
        /// specific decompression.
        /// </summary>
        internal const string XmlAttributeCopyFlag = "copyFlag";

        /// <summary>
        /// The attribute in the file element that indicates if the file is an INF.
        /// </summary>
        internal const string XmlAttributeCopyInf = "copyInf";

        /// <summary>
        /// The attribute in the file element that details the files associated destination
        /// directory Id.
        /// </summary>
        internal const string XmlAttributeDestinationDirs = "destinationDirs";

        /// <summary>
        /// The attribute in the file element that indicates if the file might be renamed in
        /// the target directory.
        /// </summary>
        internal const string XmlAttributeDestinationName = "destinationName";

        /// <summary>
        /// Attribute which specifies the expanded size for the driver.
        /// </summary>
        internal const string XmlAttributeExpandedSize = "expandedSize";

        /// <summary>
        /// The local package key.
        /// </summary>
        internal const string XmlAttributeKey = "key";

        /// <summary>
        /// Attribute which specifies local package Id.
        /// </summary>
        internal const string XmlAttributeId = "id";

        /// <summary>
        /// The attribute specifying the file name.
        /// </summary>
        internal const string XmlAttributeName = "name";

        /// <summary>
        /// Attribute which reflects the operating systems supported by driver/package.
        /// </summary>
        internal const string XmlAttributeOperatingSystems = "operatingSystems";

        /// <summary>
        /// The attribute that store the path of the file associated with the key.
        /// </summary>
        internal const string XmlAttributePath = "path";

        /// <summary>
        /// Attribute which specifies the size of the file.
        /// </summary>
        internal const string XmlAttributeSize = "size";

        /// <summary>
        /// The file type.
        /// </summary>
        internal const string XmlAttributeType = "type";

        /// <summary>
        /// The attribute in the file element that indicates if the file is a compressed file.
        /// </summary>
        internal const string XmlAttributeDecompressedName = "decompressedName";

        /// <summary>
        /// The attribute indicating there was a directory excursion while extracting the .cab.
        /// </summary>
        internal const string XmlAttributeDirExcursionError = "directoryExcursionError";

        /// <summary>
        /// The attribute indicating there was an error in the Install section of the INF.
        /// </summary>
        internal const string XmlAttributeInstallationError = "installationError";

        /// <summary>
        /// The attribute indicating there was a source disk files error in the INF.
        /// </summary>
        internal const string XmlAttributeSdfError = "sourceDisksFilesError";

        /// <summary>
        /// The attribute indicating there was a source disk names error in the INF.
        /// </summary>
        internal const string XmlAttributeSdnError = "sourceDisksNamesError";

        /// <summary>
        /// XML attribute for indicating an error occurred while processing file.
        /// </summary>
        internal const string XmlAttributeValueError = "1";

        /// <summary>
        /// The Value to indicate if the Device ids are Model sections.
        /// </summary>
        internal const string XmlAttributeValueModels = "models";

        /// <summary>
        /// The infrastructure driver inf attribute.
        /// </summary>
        internal const string XmlAttributeInboxDriverInf = "inboxDriverInf";

        /// <summary>
        /// The attribute to indicate that in box driver inf validation failed.
        /// </summary>
        internal const string XmlAttributeInboxDriverInfValidationFailure = "inboxDriverInfValidationFailure";

        /// <summary>
        /// Xml file XPath to driver package node.
        /// </summary>
        internal const string XPathDriverPackage = "/driverPackage";

        /// <summary>
        /// Xml file XPath to file nodes.
        /// </summary>
        internal const string XPathFileNodes = "/driverPackage/file";

        /// <summary>
        /// Xml file XPath to files which have SignatureAttribute.
        /// </summary>
        internal static readonly string XPathFilesNodeWithSigAttr = $"/driverPackage/file[@{XmlSignatureAttribute}]";

        /// <summary>
        /// Xml file XPath to catalog nodes whose operating systems are recognized.
        /// </summary>
        internal static readonly string XPathCatalogNodes = $"//catalog[@operatingSystems != \"{OperatingSystems.None}\"]";

        /// <summary>
        /// Xml file XPath to inf nodes.
        /// </summary>
        internal const string XPathInfNodes = "/driverPackage/file/inf";

        /// <summary>
        /// Xml file XPath to the inf section nodes.
        /// </summary>
        internal const string XPathSectionNodes = "/driverPackage/file/inf/section";

        /// <summary>
        /// Xml file XPath to the inf catalog node.
        /// </summary>
        internal static readonly string XPathInfCatalogNode = $"//catalog[@{XmlInfCatalogIdentifierAttribute}]";

        /// <summary>
        /// Xml attribute name to an inf catalog's identifier global attribute.
        /// </summary>
        internal const string XmlInfCatalogIdentifierAttribute = "CatalogIdentifierAttribute";

        /// <summary>
        /// Xml attribute name to record if a file has trust attribute.
        /// </summary>
        internal const string XmlSignatureAttribute = "signatureAttribute";

        /// <summary>
        /// Attribute that specifies if we want to convert to Local time.
        /// </summary>
        internal const string XmlAttributeUseLocalTime = "useLocalTime";

        #endregion

        // Cabinet

        #region Cabinet options

        /// <summary>
        /// Compression Level we want to use for submission.
        /// </summary>
        internal const CabinetCompressionLevel CompressionLevel = CabinetCompressionLevel.MsZipBest;

        #endregion

        // Submission XML

        #region DTM category/Sub-category

        /// <summary>
        /// DTM default Category value.
        /// </summary>
        internal const string DtmUnknown = "Unknown";

        /// <summary>
        /// DTM qualification classification value.
        /// </summary>
        internal const string DtmUnclassified = "Unclassified Signature";

        /// <summary>
        /// DTM qualification classification value.
        /// </summary>
        internal const string DtmDevice = "Device Logo";

        /// <summary>
        /// DTM qualification classification value.
        /// </summary>
        internal const string DtmSystems = "Systems Logo";

        /// <summary>
        /// DTM qualification classification Subcategory value.
        /// </summary>
        internal const string DtmMobile = "Mobile";

        /// <summary>
        /// DTM qualification classification Subcategory value.
        /// </summary>
        internal const string DtmUltraMobile = "Ultra Mobile";

        /// <summary>
        /// DTM qualification classification Subcategory value.
        /// </summary>
        internal const string DtmUltraPortable = "Ultra Portable";

        /// <summary>
        /// DTM qualification classification Subcategory value.
        /// </summary>
        internal const string DtmServerSubcategory = "Standard";

        /// <summary>
        /// DTM Supported category.
        /// </summary>
        internal const string DtmSupported = "Supported";

        /// <summary>
        /// DTM SVVP category.
        /// </summary>
        internal const string DtmSvvp = "Server Virtualization Validation";

        /// <summary>
        /// DTM Unclassified Subcategory.
        /// </summary>
        internal const string DtmUnclassifiedSubcategory = "Unclassified";

        #endregion

        #region HLK category/Sub-categories

        /// <summary>
        /// HLK Device category.
        /// </summary>
        internal const string DeviceCategory = "Device";

        /// <summary>
        /// HLK Systems category.
        /// </summary>
        internal const string SystemsCategory = "Systems";

        /// <summary>
        /// HLK Cluster category
        /// </summary>
        internal const string ClusterCategory = "Failover Cluster Solution";

        /// <summary>
        /// HLK Device sub-category.
        /// </summary>
        internal const string Driver = "Driver";

        /// <summary>
        /// HLK Server sub-category.
        /// </summary>
        internal const string ServerSubcategory = "Server";

        #endregion

        #region HLK audience

        /// <summary>
        /// The audience values include their parentheses. Any code that compares or appends them
        /// sees the full text, for example "(Business)" rather than "Business". Matching is exact
        /// for an ordinary string comparison, so changing the punctuation changes what matches.
        /// </summary>
        internal const string Business = "(Business)";
        /// <summary>
        /// Same form as Business: the value is the word Consumer wrapped in parentheses.
        /// </summary>
        internal const string Consumer = "(Consumer)";
        /// <summary>
        /// A separate value for the combined audience. It is not built by joining Business and
        /// Consumer, so editing either of those leaves this string unchanged.
        /// </summary>
        internal const string BusNConsumer = "(Business and Consumer)";

        #endregion

        // File names

        #region File names

        /// <summary>
        /// The name of the submission XML file.
        /// </summary>
        internal const string SubmissionXmlFileName = "WQReady.xml";

        /// <summary>
        /// The name of the submission info XML file.
        /// </summary>
        internal const string SubmissionInfoXmlFileName = "SubmissionInfo.xml";

        #endregion

        // General

        #region General Microsoft catalog values

        /// <summary>
        /// Value in a catalog file included by Microsoft to indicate the file allows the loading of a
        /// driver in the Pass 0 phase of Pnp Installation.
        /// </summary>
        internal const string Pass = "Pass";

        /// <summary>
        /// Name of the Catalog attribute that indicates DRM qualification at all DRM levels.
        /// </summary>
        internal const string DrmLevelCatalogAttributeName = "drmlevel";

        /// <summary>
        /// Name of the Catalog attribute that indicates DRM qualification at DRM level 1200.
        /// </summary>
        internal const string DrmLevel1200CatalogAttributeName = "drmlevel1200";

        /// <summary>
        /// Name of the Catalog attribute that indicates DRM qualification at DRM level 1300.
        /// </summary>
        internal const string DrmLevel1300CatalogAttributeName = "drmlevel1300";

        /// <summary>
        /// Name of the Catalog attribute that indicates DRM qualification at DRM level 1200.
        /// </summary>
        internal const string Drm1200CatalogAttributeName = "drm1200";

        /// <summary>
        /// Name of the Catalog attribute that indicates DRM qualification at DRM level 1300.
        /// </summary>
        internal const string Drm1300CatalogAttributeName = "drm1300";

        /// <summary>
        /// Name of the catalog attribute that indicates PETrust qualification.
        /// </summary>
        internal const string PEtrustCatalogAttributeName = "petrust";

        /// <summary>
        /// Name of the catalog attribute that indicates Windows Hello qualification.
        /// </summary>
        internal const string WindowsHelloCatalogAttributeName = "windowshello";

        /// <summary>
        /// The name of the INF SignatureAttributes value that indicates PETrust qualification.
        /// </summary>
        internal const string PETrustInfName = "petrust";

        /// <summary>
        /// The name of the INF SignatureAttributes value that indicates DRM qualification.
        /// </summary>
        internal const string DrmInfName = "drm";

        /// <summary>
        /// The name of the INF SignatureAttributes value that indicates HalExt qualification.
        /// </summary>
        internal const string HalInfName = "halext";

        /// <summary>
        /// The name of the INF SignatureAttributes value that indicates ELAM qualification.
        /// </summary>
        internal const string ElamInfName = "elam";

        /// <summary>
        /// The identifier of the submission ID attribute.
        /// </summary>
        internal const string SubmissionIdAttributeId = "Submission ID";

        /// <summary>
        /// The identifier of the qualification level attribute.
        /// </summary>
        internal const string QualificationLevelAttributeId = "Qualification Level";

        #endregion

        #region Global INF attribute to catalog attribute translation

        // Note: we're using Lazy here for performance. We've noticed that creating these dictionaries was taking
        // lots of unnecessary CPU cycles during submission scanning. We're getting around that by creating
        // them only upon request.

        /// <summary>
        /// Lazy keys for dictionary that translates an INF global attribute to a catalog attribute.
        /// </summary>
        private static readonly Lazy<Dictionary<string, CatalogAttributeInfo>> LazyGlobalInfAttributeToCatalogAttribute =
            new Lazy<Dictionary<string, CatalogAttributeInfo>>(() => new Dictionary<string, CatalogAttributeInfo>(StringComparer.OrdinalIgnoreCase)
            {
                { PETrustInfName, PETrustedGlobalAttribute }
            });

        /// <summary>
        /// Dictionary that translates an INF global attribute to a catalog attribute.
        /// </summary>
        internal static IReadOnlyDictionary<string, CatalogAttributeInfo> GlobalInfAttributeToCatalogAttribute
        {
            // The dictionary is built on first read of this property, not when the class loads.
            // Lazy<T> created with only a factory is thread-safe, so concurrent first reads build
            // it once and all callers get the same instance. Deferring the build also matters for
            // static field order. Static initializers run in textual order, and
            // PETrustedGlobalAttribute is declared further down than the Lazy field. A dictionary
            // built eagerly at that point would store null for the "petrust" entry. Inside the
            // factory, every static field has already been assigned. Lookups use
            // OrdinalIgnoreCase, so "PETrust", "petrust" and "PETRUST" all find the same entry.
            // Any key added here must differ from the others under that comparison. Otherwise the
            // collection initializer throws, and Lazy caches that exception, so every later read
            // of this property throws the same exception.
            get { return LazyGlobalInfAttributeToCatalogAttribute.Value; }
        }

        #endregion

        #region General INF file to catalog attribute translation

        /// <summary>
        /// Lazy dictionary that translates generall INF file attributes to catalog attributes.
        /// </summary>
        private static readonly Lazy<Dictionary<string, CatalogAttributeInfo>> LazyGeneralFileInfAttributeToCatalogAttribute =
            new Lazy<Dictionary<string, CatalogAttributeInfo>>(() => new Dictionary<string, CatalogAttributeInfo>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Dictionary that translates generall INF file attributes to catalog attributes.
        /// </summary>
        internal static IReadOnlyDictionary<string, CatalogAttributeInfo> GeneralFileInfAttributeToCatalogAttribute
        {
            // The backing dictionary is created empty and nothing in this class adds to it.
            // Reading Value here therefore returns a map with no entries, and every lookup misses:
            // TryGetValue returns false and the indexer throws KeyNotFoundException. Keys are
            // compared with OrdinalIgnoreCase, as in the other translation maps. The factory runs
            // only once, so the same instance is returned on every read.
            get { return LazyGeneralFileInfAttributeToCatalogAttribute.Value; }
        }
        #endregion

        #region INF file to catalog attribute translation

        /// <summary>
        /// Lazy dictionary that translates INF file attributes to catalog attributes.
        /// </summary>
        private static readonly Lazy<Dictionary<string, CatalogAttributeInfo>> LazyInfFileToCatalogAttribute =
            new Lazy<Dictionary<string, CatalogAttributeInfo>>(() => new Dictionary<string, CatalogAttributeInfo>(StringComparer.OrdinalIgnoreCase)
            {
                { PETrustInfName, PETrustedFileAttribute },
                { Drm1200CatalogAttributeName, DrmLevel1200Attribute },
                { Drm1300CatalogAttributeName, DrmLevel1300Attribute },
                { DrmLevel1200CatalogAttributeName, DrmLevel1200Attribute },
                { DrmLevel1300CatalogAttributeName, DrmLevel1300Attribute },
                { WindowsHelloCatalogAttributeName, WindowsHelloFileAttribute }
            });

        /// <summary>
        /// Dictionary that translates INF file attributes to catalog attributes.
        /// </summary>
        internal static IReadOnlyDictionary<string, CatalogAttributeInfo> InfFileToCatalogAttribute
        {
            // Built on first access, like the other maps, so the static CatalogAttributeInfo
            // fields it refers to are already assigned when the factory runs. Two spellings map to
            // each DRM level: "drm1200" and "drmlevel1200" both give DrmLevel1200Attribute, and
            // likewise for 1300. A caller may therefore get the same CatalogAttributeInfo instance
            // for different keys. Keys compare with OrdinalIgnoreCase, so a new key that equals an
            // existing one apart from case makes the initializer throw. That exception is then
            // cached by Lazy and rethrown on every later read. The "petrust" key here maps to the
            // per-file attribute PETrustedFileAttribute. The same key in
            // GlobalInfAttributeToCatalogAttribute maps to the catalog-wide
            // PETrustedGlobalAttribute. Which map is consulted decides where the attribute lands.
            get { return LazyInfFileToCatalogAttribute.Value; }
        }
        #endregion

        #region Qualification Level Constants
        /// <summary>
        /// Names of the qualification levels.
        /// </summary>
        internal static readonly string[] QualificationLevels = { "Unclassified", "DFW", "Basic", "Premium", "Logo"};
        #endregion

        /// <summary>
        /// This class is public, but it is nested inside an internal class, so its members are
        /// reachable only from this assembly and its friend assemblies.
        /// </summary>
        public static class AdditionalQualifications
        {
            /// <summary>
            /// A const string is copied into each call site at compile time. Code compiled against
            /// an older value keeps that value until it is recompiled.
            /// </summary>
            public const string HyperV = "Hyper-V Support";
            /// <summary>
            /// Contains a space; comparisons against this value must include it exactly.
            /// </summary>
            public const string HighAvailability = "High Availability";
            /// <summary>
            /// Contains a space; as with the other qualification names, the text must match exactly
            /// wherever it is compared.
            /// </summary>
            public const string PowerEnabled = "Power Enabled";
        }

        #region Catalog Attributes

        /// <summary>
        /// Catalog attribute used to indicate that a file is DRM qualified at DRM level 1200.
        /// </summary>
        internal static readonly CatalogAttributeInfo DrmLevel1200Attribute = new CatalogAttributeInfo("DRMLevel", "1200");

        /// <summary>
        /// Catalog attribute used to indicate that a file is DRM qualified at DRM level 1300.
        /// </summary>
        internal static readonly CatalogAttributeInfo DrmLevel1300Attribute = new CatalogAttributeInfo("DRMLevel", "1300");

        /// <summary>
        /// Catalog attribute that must be applied to all DRM qualified binaries.
        /// </summary>
        internal static readonly CatalogAttributeInfo PageHashesAttribute = new CatalogAttributeInfo("PageHashes", "true");

        /// <summary>
        /// Catalog attribute that must be applied to individual files that have PETrust verified INF entries.
        /// </summary>
        internal static readonly CatalogAttributeInfo PETrustedFileAttribute = new CatalogAttributeInfo("PETrusted", "1");

        /// <summary>
        /// Catalog attribute that must be applied to the global namespace of catalogs that have PETrust verified INFs.
        /// </summary>
        internal static readonly CatalogAttributeInfo PETrustedGlobalAttribute = new CatalogAttributeInfo("PE", "TRUSTED", 0x00010001);

        /// <summary>
        /// Catalog attribute that must be applied to all ELAM qualified binaries.
        /// </summary>
        internal static readonly CatalogAttributeInfo DtcAttribute = new CatalogAttributeInfo("DTC", "1");

        /// <summary>
        /// Cataglo attribute that must be applied to Windows Hello binaries.
        /// </summary>
        internal static readonly CatalogAttributeInfo WindowsHelloFileAttribute = new CatalogAttributeInfo("WindowsHello", "1");

        /// <summary>
        /// Array of Catalog Attribute Infos that correspond to catalog attributes that must be bundled with page hashes.
        /// </summary>
        internal static readonly IEnumerable<CatalogAttributeInfo> AttributesRequiringPageHashes = new[] {PETrustedFileAttribute, DrmLevel1200Attribute, DrmLevel1300Attribute, WindowsHelloFileAttribute};

        #endregion

        #region SignatureAttributes

        /// <summary>
        /// Collection of trust attribute names and their associated <see cref="SignatureAttributes"/>.
        /// </summary>
        internal static readonly IEnumerable<SignatureAttributeName> SectionNameToSignatureAttribute = new[]
        {
            new SignatureAttributeName("signatureattributes.drm", SignatureAttributes.DRM),
            new SignatureAttributeName("signatureattributes.petrust", SignatureAttributes.PETrust),
            new SignatureAttributeName("signatureattributes.halext", SignatureAttributes.HAL),
            new SignatureAttributeName("signatureattributes.elam", SignatureAttributes.ELAM),
            new SignatureAttributeName("signatureattributes.windowshello", SignatureAttributes.WindowsHello)
        };

        /// <summary>
        /// Collection of <see cref="SignatureAttributes"/> that combine to indicate the driver has successfully
        /// passed through the upload pipeline and can be rendered to submission.xml
        /// If a combination of attributes does not occur in this list, part of our verification stages 
        /// failed to produce a valid result.
        /// </summary>
        internal static readonly IEnumerable<SignatureAttributes> ValidAttributeCombinations = new[]
        {
                SignatureAttributes.DRM,                            // DRM levels coverage
                SignatureAttributes.PETrust,                        // PE file coverage
                SignatureAttributes.DRM | SignatureAttributes.PETrust,  // DRM and PE file coverage
                SignatureAttributes.HAL,                            // HAL file coverage
                SignatureAttributes.ELAM,                           // Early Launch Anti Malware coverage
                SignatureAttributes.WindowsHello,                   // Windows Hello qualification level
                SignatureAttributes.None                            // The empty set of attributes
        };

        #endregion
    }
}
