namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// This namespace has methods regarding INF signability tests.
    /// Each method is for a test, and in the order of releveance to the tests.
    /// 
    /// If an exception occurs, the caller function should handle it. It will bubble up
    /// this far. Which could end up in a failed submission.
    /// </summary>
    internal static class DriverInfSignabilityTests
    {
        /// <summary>
        /// The number of validation tests in this class.
        /// </summary>
        internal const Int32 Count = 11;

        /// <summary>
        /// Gets all FileInstallError files from the INF document.
        /// USES XPATH.
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        internal static void Installation(List<String> errors, XmlNode inf, String infPath)
        {
            // Each matched item carries an installationError attribute set by the INF parser.
            // Every match adds one error, so a file listed in several sections is reported once
            // per section.
            XmlNodeList fileInstallErrors = inf.SelectNodes("section/item[@installationError]");

            foreach (XmlNode fileInstallError in fileInstallErrors)
            {
                // This assumes every item sits in a section with a name attribute. An unnamed
                // parent would throw here.
                String parent = fileInstallError.ParentNode.Attributes["name"].Value;
                // The first child holds the key text of the INF line. This is the file name in the
                // message.
                String keyVal = fileInstallError.FirstChild.InnerText;

                errors.Add(String.Format(CultureInfo.InvariantCulture,
                    "22.9.1: {0} in [{1}] of {2} is missing or cannot be decompressed from source media.  Please verify all path values specified in SourceDisksNames, SouceDisksFiles, and CopyFiles sections resolve to the actual location of the file, and are expressed in terms relative to the location of the inf.",
                    keyVal, parent, infPath));
            }
        }

        /// <summary>
        /// Gets all SourceDisksFilesErrors from the INF document.
        /// USES XPATH.
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="warnings">The list of warnings</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        internal static void SourceDisksFiles(List<String> errors, List<String> warnings,
            XmlNode inf, String infPath)
        {
            // The LayoutFile lookup is done once before the loop. It only decides whether each
            // miss below is an error or a warning.
            XmlNode layoutFileDirective = inf.SelectSingleNode("section[@name=\"version\"]/item[@key=\"layoutfile\"]");

            XmlNodeList sourceDisksFilesErrors = inf.SelectNodes("section/item[@sourceDisksFilesError]");

            foreach (XmlNode sourceDisksFilesError in sourceDisksFilesErrors)
            {
                String parent = sourceDisksFilesError.ParentNode.Attributes["name"].Value;
                String keyVal = sourceDisksFilesError.FirstChild.InnerText;

                // Without LayoutFile the file has no other source, so the miss is an error. With
                // it, the file may come from the layout, so it is only a warning.
                if (layoutFileDirective == null)
                {
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.10: {0} in [{1}] is missing from [SourceDisksFiles] section in {2}; driver may not sign correctly until this is resolved.",
                        keyVal, parent, infPath));
                }

                else
                {
                    warnings.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.10: {0} in [{1}] is missing from [SourceDisksFiles] section in {2}; ok if file source is provided via LayoutFile in [Version].",
                        keyVal, parent, infPath));
                }
            }
        }

        /// <summary>
        /// Gets all SourceDisksNamesErrors from the INF document.
        /// USES XPATH.
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        internal static void SourceDisksNames(List<String> errors, XmlNode inf, String infPath)
        {
            // Every item flagged by the parser as pointing to a disk id with no SourceDisksNames
            // entry adds one error.
            XmlNodeList sourceDisksNamesErrors = inf.SelectNodes("section/item[@sourceDisksNamesError]");

            foreach (XmlNode sourceDisksNamesError in sourceDisksNamesErrors)
            {
                String parent = sourceDisksNamesError.ParentNode.Attributes["name"].Value;
                // CreateValue rebuilds the right-hand side, for example "1,,file.sys". The message
                // then shows the line as it reads in the INF.
                errors.Add(String.Format(CultureInfo.InvariantCulture,
                    "22.9.11: {0}={1} in [{2}] is missing corresponding entry in [SourceDisksNames] in {3}.",
                    sourceDisksNamesError.Attributes["key"].Value, CreateValue(sourceDisksNamesError), parent, infPath));
            }
        }

        /// <summary>
        /// Gets all DirectoryExcursionErrors from the INF document.
        /// USES XPATH.
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        /// <param name="driverPackagePath">The path to the actual driver package</param>
        internal static void DirectoryExcursion(List<String> errors, XmlNode inf, String infPath, String driverPackagePath)
        {
            // Items flagged as resolving to a path outside the package root are collected here.
            // The package path is only used in the message text.
            XmlNodeList directoryExcursionErrors = inf.SelectNodes("section/item[@directoryExcursionError]");

            foreach (XmlNode directoryExcursionError in directoryExcursionErrors)
            {
                String parent = directoryExcursionError.ParentNode.Attributes["name"].Value;
                errors.Add(String.Format(CultureInfo.InvariantCulture,
                    "22.9.1: {0}={1} in [{2}] of {3} appears to be referencing files outside of the path given ({4}). Please provide the parent directory that contains all of the driver files.",
                    directoryExcursionError.Attributes["key"].Value, CreateValue(directoryExcursionError),
                    parent, infPath, driverPackagePath));
            }
        }

        /// <summary>
        /// Goes through the inf removes one or more containing CatalogFile entries
        /// It should be pointing to all catalog files that apply to that OS. Since we do not check all the architectural variations of the file
        /// we have to loop through all of them. It is highly unusual, but possible to have mutliple file names associated with one architecture
        /// (e.g. CatalogFile.nt and CatalogFile.ntamd64), in such a scenario we want to fail to let the partner fix it themselves.
        /// 
        /// If a CatalogFileArchitecture (e.g. CatalogFile.nt or CatalogFile.ntamd64) is not found at all for the given DeviceDescription/OS combination
        /// we fail because we do not know what the partner intended
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file (relative to the root of driver package)</param>
        /// <param name="operatingSystems">The operating systems the driver supports</param>
        internal static void CatalogFileNames(List<String> errors, XmlNode inf, String infPath, OperatingSystems operatingSystems)
        {
            // This list is reused for each architecture block below. Each block queries it again,
            // so no result carries over from one block to the next.
            XmlNodeList catalogFileEntries;

            // First check for all ARM64 OSes (Windows 10 and greater AND ARM64 arch)
            if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllARM64))
            {
                // The architecture-specific key, the generic .nt key and the bare CatalogFile key
                // all count. Any one of them is enough to satisfy this architecture.
                catalogFileEntries = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntarm64\" or @key=\"catalogfile.nt\" or @key=\"catalogfile\"]");
                // An error is added only when none of the three keys exist. If several exist, each
                // one's file name is still checked.
                if (catalogFileEntries.Count == 0)
                {
                    // There were no CatalogFileEntries found using either the architecture specific catalog file directive or the CatalogFile.nt OR the CatalogFile directive
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing ARM64 CatalogFile entry (CatalogFile.ntarm64, CatalogFile.nt, CatalogFile) from [Version] section in {0}",
                        infPath));
                }
                else
                {
                    foreach (XmlNode catalogFileEntry in catalogFileEntries)
                    {
                        // Only the ".cat" suffix is checked, and case is ignored. A value such as
                        // "foo.CAT" passes, while "foo.cat2" fails.
                        if (!catalogFileEntry.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogFileEntry.Attributes["key"].Value,
                                infPath));
                        }
                    }
                }
            }

            // Second check for all ARM (Windows 10 and greater AND ARM arch)
            if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllARM))
            {
                // Same rule as the ARM64 block, using the ntarm key. A generic CatalogFile entry
                // can satisfy both blocks at once and be reported by each.
                catalogFileEntries = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntarm\" or @key=\"catalogfile.nt\" or @key=\"catalogfile\"]");
                if (catalogFileEntries.Count == 0)
                {
                    // There were no CatalogFileEntries found using either the architecture specific catalog file directive or the CatalogFile.nt OR the CatalogFile directive
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing ARM CatalogFile entry (CatalogFile.ntarm, CatalogFile.nt, CatalogFile) from [Version] section in {0}",
                        infPath));
                }
                else
                {
                    foreach (XmlNode catalogFileEntry in catalogFileEntries)
                    {
                        if (!catalogFileEntry.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogFileEntry.Attributes["key"].Value,
                                infPath));
                        }
                    }
                }
            }

            // Third check for all IA64 OSes (Windows 10 and greater AND IA64 arch)
            if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllIA64))
            {
                // Same rule for IA64 with the ntia64 key.
                catalogFileEntries = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntia64\" or @key=\"catalogfile.nt\" or @key=\"catalogfile\"]");
                if (catalogFileEntries.Count == 0)
                {
                    // There were no CatalogFileEntries found using either the architecture specific catalog file directive or the CatalogFile.nt OR the CatalogFile directive
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing IA64 CatalogFile entry (CatalogFile.ntia64, CatalogFile.nt, CatalogFile) from [Version] section in {0}",
                        infPath));
                }
                else
                {
                    foreach (XmlNode catalogFileEntry in catalogFileEntries)
                    {
                        if (!catalogFileEntry.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogFileEntry.Attributes["key"].Value,
                                infPath));
                        }
                    }
                }
            }

            // Fourth check for all x64 OSes (Windows Vista and greater AND x64 and IA64 arch)
            if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllX64))
            {
                // Check for x64 operating systems in the list
                catalogFileEntries = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntamd64\" or @key=\"catalogfile.nt\" or @key=\"catalogfile\"]");
                // Same rule for x64 with the ntamd64 key. The blocks are independent, so a package
                // for several architectures can get one missing-entry error per architecture.
                if (catalogFileEntries.Count == 0)
                {
                    // There were no CatalogFileEntries found using either the architecture specific catalog file directive or the CatalogFile.nt OR the CatalogFile directive
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing AMD64 CatalogFile entry (CatalogFile.ntamd64, CatalogFile.nt, CatalogFile) from [Version] section in {0}",
                        infPath));
                }
                else
                {
                    foreach (XmlNode catalogFileEntry in catalogFileEntries)
                    {
                        if (!catalogFileEntry.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogFileEntry.Attributes["key"].Value,
                                infPath));
                        }
                    }
                }
            }

            // Fifth check for all x86 OSes (Windows XP (based on the x86 type) and greater
            if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllX86))
            {
                // Check for x86 operating systems in the list
                catalogFileEntries = inf.SelectNodes("section[@name=\"version\"]/item[@key=\"catalogfile.ntx86\" or @key=\"catalogfile.nt\" or @key=\"catalogfile\"]");
                // Same rule for x86 with the ntx86 key.
                if (catalogFileEntries.Count == 0)
                {
                    // There were no CatalogFileEntries found using either the architecture specific catalog file directive or the CatalogFile.nt OR the CatalogFile directive
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "22.9.4: Missing 32-bit CatalogFile entry (CatalogFile.ntx86, CatalogFile.nt, CatalogFile) from [Version] section in {0}",
                        infPath));
                }
                else
                {
                    foreach (XmlNode catalogFileEntry in catalogFileEntries)
                    {
                        if (!catalogFileEntry.FirstChild.InnerText.EndsWith(".cat", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "22.9.4: Bad file name for {0} from [Version] section in {1}",
                                catalogFileEntry.Attributes["key"].Value,
                                infPath));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This will verify that the hardware ids are formatted correctly. If it finds a single hardware
        /// ID that starts with 1394\ and is followed by a VID\PID, this will add an error.
        /// 
        /// This utilizes xpath to browse the INF file.
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="warnings">The list of warnings</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        /// <param name="operatingSystems">Operating systems this driver supports</param>
        /// <param name="microsoftDriverPackage">If the driver does not belong to any OEM</param>
        internal static void VerifyHardwareIds(List<String> errors, List<String> warnings,
            XmlNode inf, String infPath, OperatingSystems operatingSystems, Boolean microsoftDriverPackage)
        {

            // Get all the hardware ids
            XmlNodeList hardwareIds = inf.SelectNodes("section[@type=\"models\"]/item");

            // Each item is one models line. Child 0 is the device description and child 1 onward
            // are hardware and compatible IDs.
            foreach (XmlNode hardwareId in hardwareIds)
            {
                // Check if there is more than one entry in the row
                String compatibleId = (hardwareId.ChildNodes.Count > 1) ? hardwareId.ChildNodes[1].InnerText : String.Empty;

                // Check if there is no hardware ID before first *, if so then warn.
                if (compatibleId.Replace("*", String.Empty).Length == 0)
                {
                    // A line with no usable hardware ID gets a warning, not an error. Lines
                    // without a key attribute are reported using their first child's text instead.
                    XmlAttribute key = hardwareId.Attributes["key"];
                    if (key == null)
                    {
                        warnings.Add(String.Format(CultureInfo.InvariantCulture,
                            "22.9.3: Missing hardware ID (cannot have just compatible ID) in line {0}= in section [{1}] of {2}",
                            hardwareId.FirstChild.InnerText, hardwareId.ParentNode.Attributes["name"].Value, infPath));
                    }
                    else
                    {
                        warnings.Add(String.Format(CultureInfo.InvariantCulture,
                            "22.9.3: Missing hardware ID (cannot have just compatible ID) in line {0}={1} in section [{2}] of {3}",
                            hardwareId.Attributes["key"].Value, CreateValue(hardwareId),
                            hardwareId.ParentNode.Attributes["name"].Value, infPath));
                    }
                }

                // These flags are reset for every models line, so each line adds at most one 1394
                // error and one USB class error. Many offending lines still add many errors.
                Boolean thirteen94Error = false;
                Boolean usbClassError = false;

                // A hardware ID can be made up of one or many comma delimited hardwareID values
                // if there is more than one "hardware ID", this will include all of them
                for (Int32 i = 1; i < hardwareId.ChildNodes.Count; i++)
                {
                    String hardwareIdStr = hardwareId.ChildNodes[i].InnerText;
                    // Stars are stripped and the text uppercased, so "*1394\abcd" is checked as
                    // "1394\ABCD". The hex range checks below rely on the uppercase form.
                    hardwareIdStr = hardwareIdStr.Replace("*", String.Empty).ToUpperInvariant();

                    // Check if the hardware id is IEEE 1394 that doesn't have vendor specific ID info
                    if (!thirteen94Error)
                    {
                        // This flags 1394 IDs whose first four characters after the backslash are
                        // all hex. For example, "1394\00A0&1234" is flagged, while
                        // "1394\VENDOR&MODEL" is not.
                        if (hardwareIdStr.StartsWith("1394\\", StringComparison.OrdinalIgnoreCase))
                        {
                            // Format: 1394\VVVVVVV&XXXXXXXX&TTTTTTT&LLLLLLLL&YYYYYYYY&XXXXXXXX

                            if (hardwareIdStr.Length >= 9)
                            {
                                // The ID needs at least 9 characters so that indexes 5 through 8
                                // exist. Shorter IDs such as "1394\AB" are never flagged.
                                if ((('0' <= hardwareIdStr[5] && hardwareIdStr[5] <= '9') || ('A' <= hardwareIdStr[5] && hardwareIdStr[5] <= 'F'))
                                    && (('0' <= hardwareIdStr[6] && hardwareIdStr[6] <= '9') || ('A' <= hardwareIdStr[6] && hardwareIdStr[6] <= 'F'))
                                    && (('0' <= hardwareIdStr[7] && hardwareIdStr[7] <= '9') || ('A' <= hardwareIdStr[7] && hardwareIdStr[7] <= 'F'))
                                    && (('0' <= hardwareIdStr[8] && hardwareIdStr[8] <= '9') || ('A' <= hardwareIdStr[8] && hardwareIdStr[8] <= 'F')))
                                {
                                    thirteen94Error = true;
                                    errors.Add("B2.2.4.14: All IEEE 1394 devices must have textual descriptors for the vendor and device IDs. Third-party 1394 function drivers must be installed through a unique PnP ID match in the specific hardware, for example, 1394\\VendorName&ModelName or 1394\\UnitSpecId&UnitSwVersion. The hardware ID matches only on the form that is specific to a device. Class drivers must not install through either a class ID match or a compatible ID match in the INF. The following formats are not acceptable: 1394\\<hex>, 1394\\<hex>&<hex>");
                                }
                            }
                        }
                    }

                    // Design document does not actually state who's hardware ids cannot have class, but originally it states that
                    // USB chipsets from 3rd parties cannot use this verification.
                    // First party driver packages belonging to Microsoft CAN and SHOULD use these class based IDs.
                    if (!microsoftDriverPackage)
                    {
                        // Check if the hardware id is USB that doesn't have VID & PID info
                        if (!usbClassError)
                        {
                            if (hardwareIdStr.StartsWith("USB\\CLASS_", StringComparison.OrdinalIgnoreCase))
                            {
                                // The exceptions compare the whole ID, so any extra segment after
                                // PROT_xx makes the ID fall back to an error.
                                Boolean usbClassExceptionBillBoard = String.Equals(
                                    "USB\\CLASS_EF&SUBCLASS_03&PROT_01",
                                    hardwareIdStr, StringComparison.OrdinalIgnoreCase);

                                Boolean usbClassExceptionWindowsOne = String.Equals(
                                    "USB\\CLASS_FE&SUBCLASS_03&PROT_00",
                                    hardwareIdStr, StringComparison.OrdinalIgnoreCase)
                                    || String.Equals("USB\\Class_FE&SUBCLASS_03&PROT_01",
                                    hardwareIdStr, StringComparison.OrdinalIgnoreCase);

                                // This is true if any of the listed older OSes appear in the
                                // submission. The billboard exception only applies then.
                                Boolean operatingSystemIsWindowsTwo = OSUtility.ContainsAny(operatingSystems,
                                    OperatingSystems.WindowsXPX86 | OperatingSystems.WindowsXPX64
                                    | OperatingSystems.WindowsVistaX86 | OperatingSystems.WindowsVistaX64
                                    | OperatingSystems.WindowsServer2008X86 | OperatingSystems.WindowsServer2008IA64 | OperatingSystems.WindowsServer2008X64
                                    | OperatingSystems.Windows7X86 | OperatingSystems.Windows7X64
                                    | OperatingSystems.WindowsServer2008R2IA64 | OperatingSystems.WindowsServer2008R2X64
                                    );

                                // && binds tighter than ||. The FE/03 IDs are exempt on every OS,
                                // and the EF/03/01 ID only when an OS from the list above is
                                // present.
                                Boolean bothExceptionsAndOSFound = (usbClassExceptionBillBoard && operatingSystemIsWindowsTwo || usbClassExceptionWindowsOne);

                                if (!bothExceptionsAndOSFound)
                                {
                                    usbClassError = true;
                                    errors.Add("B2.6.4.9: All Universal Serial Bus (USB) devices must have VID and PID sections in the PnP Device ID string. Third-party USB function drivers must not install through a compatible ID match. The following formats are not acceptable: USB\\Class_ii, USB\\Class_ii&SubClass_jj, USB\\Class_ii&SubClass_jj&Prot_kk");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates the driver date of format "mm/dd/yyyy" and checks to make sure it's not in the future
        /// </summary>
        /// <param name="errors">The list of errors</param>
        /// <param name="inf">The INF document</param>
        /// <param name="infPath">The path to the INF file
        /// (relative to the root of driver package)</param>
        /// <param name="operatingSystems">The operating systems the driver supports</param>
        internal static void VerifyDriverDate(List<String> errors, XmlNode inf, String infPath, OperatingSystems operatingSystems)
        {
            XmlNode driverVersionDirective;
            Boolean submissionError = false;
            Boolean useLocalTime = false;

            // This assumes the inf node has a grandparent. useLocalTime is read only when that
            // grandparent is a driverPackage element.
            XmlNode parentDriverPackageNode = inf.ParentNode.ParentNode;
            if (parentDriverPackageNode.LocalName.Equals("driverPackage", StringComparison.Ordinal) &&
                parentDriverPackageNode.Attributes["useLocalTime"] != null)
            {
                // Assign default value/value from the driver package if the attribute is available
                useLocalTime = Boolean.Parse(parentDriverPackageNode.Attributes["useLocalTime"].Value);
            }

            driverVersionDirective = inf.SelectSingleNode("section[@name=\"version\"]/item[@key=\"driverver\"]");

            // A missing DriverVer, or one with no fields, is reported through the same format
            // error below rather than a separate message.
            if ((driverVersionDirective == null) || (driverVersionDirective.ChildNodes.Count == 0))
            {
                // One of the few cases where the event could be weakened, driverInfo is not provided. This historically has not been the case
                // spot checking showed this never happened. This will not throw an error unless other cases are true
                submissionError = true;
            }

            else
            {
                DriverInfStringsUtility stringUtilities = new DriverInfStringsUtility(inf);
                // Tokens are resolved against every strings section, so a DriverVer made of
                // %tokens% gives one candidate per distinct localized value. Each candidate is
                // checked.
                StringCollection driverDateValues = stringUtilities.ResolveTokens(driverVersionDirective.FirstChild.InnerText, true);
                String dateExtracted;

                foreach (String driverDateValue in driverDateValues)
                {
                    if (driverDateValue.IndexOf(',') > -1)
                    {
                        dateExtracted = driverDateValue.Split(',')[0];
                    }
                    else
                    {
                        dateExtracted = driverDateValue;
                    }

                    // A candidate is accepted only if it is 10 characters long with '/' at indexes
                    // 2 and 5. "1/5/2020" is rejected even though it would parse.
                    if (!(dateExtracted.Length == 10 && dateExtracted[2] == '/') || dateExtracted[5] != '/')
                    {
                        // tried to parse an incorrectly formatted driver version value
                        submissionError = true;
                    }
                    else
                    {
                        try
                        {
                            // The invariant culture reads the date as month/day/year. An invalid
                            // value such as "13/40/2020" throws FormatException and ends up as a
                            // format error.
                            DateTime driverDateValueInTime = DateTime.Parse(dateExtracted, DateTimeFormatInfo.InvariantInfo);
                            DateTime compareTime = useLocalTime ? DateTime.Now : DateTime.UtcNow;
                            // One day of slack is allowed, so a date stamped in a time zone ahead
                            // of the checking clock is not reported as postdated.
                            compareTime = compareTime.Add(new TimeSpan(1, 0, 0, 0)); // 24 hours

                            if (driverDateValueInTime > compareTime)
                            {
                                // Postdated drivers are not allowed
                                errors.Add(String.Format(CultureInfo.InvariantCulture,
                                    "22.9.7: DriverVer set to a date in the future (postdated DriverVer not allowed) in {0}.",
                                    infPath));
                            }
                        }
                        catch (FormatException)
                        {
                            submissionError = true;
                        }
                    }
                }
            }

            // Only one format error is added per INF, however many candidates failed.
            if (submissionError)
            {
                errors.Add(String.Format(CultureInfo.InvariantCulture,
                    "22.9.6: DriverVer missing or in incorrect format in {0}",
                    infPath));
            }
        }

        /// <summary>
        /// Determines if there exists a model decoration on all sections that are marked as ARM. If so, error
        /// </summary>
        /// <param name="errors">A list of errors to append to</param>
        /// <param name="inf">The INF file to check</param>
        /// <param name="infPath">The path to the INF (for error messages)</param>
        /// <param name="operatingSystems">The operating systems supported</param>
        internal static void FindARMModelDecorations(List<String> errors, XmlNode inf, String infPath, OperatingSystems operatingSystems)
        {
            // osHandled is reset inside each architecture block, so a match for one architecture
            // never satisfies another.
            Boolean osHandled;
            // Pulls all the section with names mapping to models.
            // Grows linearly with the number of models
            XmlNodeList manufacturerSections = inf.SelectNodes("section[@name=\"manufacturer\"]/item");

            // With no Manufacturer items, no architecture error is added at all.
            if (manufacturerSections.Count > 0)
            { // There must always be at least one manufacturer, so this is a sanity check that is unlikely to have to be done, but could happen if driver packager defines all models via non-static constructions (like the "if"-construct)
                // so, we now have the item directives in the manufacturer section, which point to their respective models sections. That means any one of item directives pointing to a model section without architecture (ntx86, ntamd64, or ntia64)
                // are considered without architectural sections.
                if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllARM64))
                {
                    osHandled = false;

                    // The first item directive always only contains only one entry, the manufacturer display name. The architecture entries only start at index 1
                    foreach (XmlNode manufacturerSection in manufacturerSections)
                    {
                        // Index 0 is the models section name. Later children are the target
                        // decorations.
                        for (Int32 i = 1; i < manufacturerSection.ChildNodes.Count; i++)
                        {
                            // Looks for ntarm64 (case-insensitive)
                            if (manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                osHandled = true;
                                // The break only leaves the inner loop. The outer loop keeps
                                // going, which does not change the result once osHandled is true.
                                break;
                            }
                        }
                    }

                    if (!osHandled)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM64 decorated model sections.",
                            infPath
                            ));
                    }
                }

                if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllARM))
                {
                    osHandled = false;

                    foreach (XmlNode manufacturerSection in manufacturerSections)
                    {
                        for (Int32 i = 1; i < manufacturerSection.ChildNodes.Count; i++)
                        {
                            // Looks for ntarm, but not ntarm64, which is the 64-bit ARM decoration
                            if (manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntarm", StringComparison.OrdinalIgnoreCase) &&
                                !manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                osHandled = true;
                                break;
                            }
                        }
                    }

                    if (!osHandled)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM decorated model sections.",
                            infPath
                            ));
                    }
                }
            }
        }

        /// <summary>
        /// Determines if there exists a model decoration on all sections that are marked as ARM64, x64, or Ia64. If so, error
        /// </summary>
        /// <param name="errors">A list of errors to append to</param>
        /// <param name="inf">The INF file to check</param>
        /// <param name="infPath">The path to the INF (for error messages)</param>
        /// <param name="operatingSystems">The operating systems supported</param>
        internal static void Find64BitModelDecorations(List<String> errors, XmlNode inf, String infPath, OperatingSystems operatingSystems)
        {
            // This has the same structure as FindARMModelDecorations, checking the 64-bit
            // decorations.
            Boolean osHandled;

            // Pulls all the section with names mapping to models.
            // Grows linearly with the number of models
            XmlNodeList manufacturerSections = inf.SelectNodes("section[@name=\"manufacturer\"]/item");

            if (manufacturerSections.Count > 0)
            { // There must always be at least one manufacturer, so this is a sanity check that is unlikely to have to be done, but could happen if driver packager defines all models via non-static constructions (like the "if"-construct)
                // so, we now have the item directives in the manufacturer section, which point to their respective models sections. That means any one of item directives pointing to a model section without architecture (ntx86, ntamd64, or ntia64)
                // are considered without architectural sections.
                if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllARM64))
                {
                    osHandled = false;

                    // The first item directive always only contains only one entry, the manufacturer display name. The architecture entries only start at index 1
                    foreach (XmlNode manufacturerSection in manufacturerSections)
                    {
                        for (Int32 i = 1; i < manufacturerSection.ChildNodes.Count; i++)
                        {
                            // Looks for ntarm64 (case-insensitive)
                            if (manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntarm64", StringComparison.OrdinalIgnoreCase))
                            {
                                osHandled = true;
                                break;
                            }
                        }
                    }

                    if (!osHandled)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTARM64 decorated model sections.",
                            infPath
                            ));
                    }
                }

                if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllIA64))
                {
                    osHandled = false;

                    foreach (XmlNode manufacturerSection in manufacturerSections)
                    {
                        for (Int32 i = 1; i < manufacturerSection.ChildNodes.Count; i++)
                        {
                            // This is a prefix match on the decoration, so "ntia64.10.0" counts.
                            if (manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntia64", StringComparison.OrdinalIgnoreCase))
                            {
                                osHandled = true;
                                break;
                            }
                        }
                    }

                    if (!osHandled)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTIA64 decorated model sections.",
                            infPath
                            ));
                    }
                }

                if (OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllX64))
                {
                    osHandled = false;

                    foreach (XmlNode manufacturerSection in manufacturerSections)
                    {
                        for (Int32 i = 1; i < manufacturerSection.ChildNodes.Count; i++)
                        {
                            // A decoration such as "ntamd64.6.1" counts, because only the prefix
                            // is compared.
                            if (manufacturerSection.ChildNodes[i].InnerText.StartsWith("ntamd64", StringComparison.OrdinalIgnoreCase))
                            {
                                osHandled = true;
                                break;
                            }
                        }
                    }

                    if (!osHandled)
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "{0} does not have NTAMD64 decorated model sections.",
                            infPath
                            ));
                    }
                }
            }
        }

        /// <summary>
        /// This method validates the content in the following sections:
        /// signature attributes (e.g. PEtrusted) can only be defined once
        /// signature attributes can only be found in feature set
        /// drmlevel 
        /// </summary>
        /// <param name="errors">A list of errors to append to</param>
        /// <param name="inf">The INF file to check</param>
        /// <param name="operatingSystems">The operating systems supported</param>
        internal static void VerifySignatureAttributes(List<String> errors, XmlNode inf, OperatingSystems operatingSystems, Boolean isAudioDriver, Boolean isGraphicsDriver)
        {
            // Usage of SignatureAttributes becomes necessary if we have multiple catalog files, which don't define the same feature set.
            // Signature attributes allow us to say whether every catalog needs to comply with all (true) or just one requirement (false).
            // If there's only one documented catalog in the package validation doesn't work on signature attributes becuase we explicitly
            // tell the signer to sign all of its content with all requirements enforced.
            SignatureAttributes accumulativeAttributes = SignatureAttributes.None;

            // Valid attributes can only be found in the feature set of the respective section
            // Validation is omited if the package contains an INF that is not feature set specific (e.g. elam INF)

            // Feature set specific SignatureAttributes such as petrusted, elam or windowshello or root attributes are
            // caught if they're accidently defined in a catalog they're not supposed to be documented for (wrong feature set).
            XmlNodeList namedSections = inf.SelectNodes("section[@name]");
            // Every named section is matched against the known signature-attribute section names.
            // Sections that don't match are skipped.
            foreach (XmlNode signatureAttributeNode in namedSections)
            {
                XmlAttribute sectionName = signatureAttributeNode.Attributes["name"];
                if (sectionName == null)
                {
                    continue;
                }
                SignatureAttributeName name = Constants.SectionNameToSignatureAttribute.FirstOrDefault(sa => string.Equals(sa.SectionName, sectionName.Value, StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    continue;
                }
                // A section already seen, or a second section mapping to the same flag, is
                // reported as a duplicate. The flag is then OR-ed in again, which has no effect.
                if ((accumulativeAttributes & name.Attr) == name.Attr)
                {
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "Incorrect signature request. {0} is defined more than once",
                        name.SectionName));
                }
                accumulativeAttributes = accumulativeAttributes | name.Attr;

                // Enforce that feature set specific attributes can only by found in the feature set specific INF
                if (!IsAttributeInFeatureSet(isAudioDriver, isGraphicsDriver, name.SectionName.Split('.')[1]))
                {
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "Attribute {0} is not in feature set. ", name.SectionName));
                }

                // validate DRMLEVEL, since this is the only attr validated by signability
                if (name.Attr == SignatureAttributes.DRM)
                {
                    // This reads the first field of the first item. A section with no item/field
                    // gives an empty level, which is reported as invalid.
                    XmlNode sectionField = signatureAttributeNode.SelectSingleNode("item/field");
                    String drmLevel = sectionField == null ? String.Empty : sectionField.InnerText;
                    // This flag is true when any Windows 7 or later OS is present. In that case
                    // only "1300" is accepted, and otherwise "1200" or "1300" is accepted. The
                    // comparison is ordinal, so " 1300" with a space fails.
                    Boolean submissionOsSupportsWindows7 = OSUtility.ContainsAny(operatingSystems, OperatingSystems.AllWindows7AndAbove);

                    // DRMLEVEL 1300 is required on Windows 7 onwards, 1200 or 1300 is accepted below.
                    if ((string.Equals(drmLevel, "1300") && submissionOsSupportsWindows7) || ((string.Equals(drmLevel, "1200") || string.Equals(drmLevel, "1300")) && (!submissionOsSupportsWindows7)))
                    {

                        // all good
                    }
                    else
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                                "Invalid drmlevel of {0} (must be either 1300 for Windows7/Server2008R2 and above or 1200 for any OS below Windows7/Server2008R2 )", drmLevel));
                    }
                }
            }

            // Root attributes can be found in every INF, however, they must contain valid signature attributes in order to sign
            XmlNodeList rootSignatureAttributes = inf.SelectNodes("section[@name = 'signatureattributes']/item[@key]/field");
            // Each value listed in the signatureattributes section must name a feature-set section
            // that was found above. Unknown names are ignored without any error.
            foreach (XmlNode signatureAttributeNode in rootSignatureAttributes)
            {
                string signatureName = signatureAttributeNode.InnerText;
                SignatureAttributeName name = Constants.SectionNameToSignatureAttribute.FirstOrDefault(sa => string.Equals(sa.SectionName, signatureName, StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    if (((name.Attr & accumulativeAttributes) != name.Attr))
                    {
                        errors.Add(String.Format(CultureInfo.InvariantCulture,
                            "The signature attribute '{0}' you tried to use is not defined",
                            name.SectionName));
                    }
                }
            }
        }

        /// <summary>
        /// This methods catches all PETrusted color files that are missing in the driver package.
        /// The IIS submission builder does not validate against this file, but signing fails.
        /// Since we rather nail errors the Dev cycle it make sense to implement this one.
        /// 
        /// Note: This will not catch file that are missing, but NOT contained in the backup.
        /// </summary>
        /// <param name="errors">A list of errors to append to</param>
        /// <param name="inf">The INF file to check</param>
        internal static void ValidateInfSignatureAttributeFilesExist(List<string> errors, XmlNode inf)
        {
            // This assumes the inf element sits two levels below the driverPackage root, which
            // holds the file list.
            XmlNode rootNode = inf.ParentNode.ParentNode;

            //create list of all file paths in [signatureattributes] section (e.g. petrusted=petrustedcatalog.cat)
            XmlNodeList signatureAttributes = inf.SelectNodes("section[@name = 'signatureattributes']/item");
            foreach (XmlNode sigAttributeNode in signatureAttributes)
            {
                //validates whether exact match can be found or color file in non-x86 arch
                XmlAttribute keyAttribute = sigAttributeNode.Attributes["key"];
                if (keyAttribute == null)
                {
                    continue;
                }
                string fileName = keyAttribute.Value;
                // The name is the key with its last character replaced by '_'. For example,
                // "petrust.cat" gives "petrust.ca_". An empty key would throw here.
                string colorFileName = string.Format("{0}_", fileName.Substring(0, fileName.Length - 1));

                // The names are compared here rather than placed into the XPath, so a key holding a
                // quote is still read as a name. The path is absolute, so the query starts from the
                // document root.
                if (!rootNode.SelectNodes("/driverPackage/file").Cast<XmlElement>().Any(file => file.GetAttribute("name") == fileName || file.GetAttribute("name") == colorFileName))
                {
                    errors.Add(String.Format(CultureInfo.InvariantCulture,
                        "Filename '{0}' in [signatureattributes] section of file '{1}' was not found in driver package",
                        fileName, inf.ParentNode.Attributes["name"].Value));
                }
            }
        }

        /// <summary>
        /// Unknown attribute suffixes return false and so always produce a not-in-feature-set
        /// error. elam, halext and windowshello are allowed for any driver.
        /// </summary>
        private static Boolean IsAttributeInFeatureSet(Boolean isAudioDriver, Boolean isGraphicsDriver, string attribute)
        {
            switch (attribute)
            {
                case "petrust":
                    return isAudioDriver || isGraphicsDriver;
                case "drm":
                case "drm1200":
                case "drm1300":
                    return isAudioDriver;
                case "elam":
                case "halext":
                case "windowshello":
                    return true;
                default:
                    // should not be hit
                    return false;
            }
        }

        /// <summary>
        /// Creates the item value if there are multiple values.
        /// </summary>
        /// <param name="item">The item node with children</param>
        /// <returns>The comma separated values of the item</returns>
        private static String CreateValue(XmlNode item)
        {
            // Probably 128 is a good balance between container size and memory move operations
            StringBuilder sb = new StringBuilder(128);

            // All children of content nodes, are contents of the string field
            for (Int32 i = 0; i < item.ChildNodes.Count; i++)
            {
                // All children are joined with commas, including the first. For example, children
                // "a", "" and "b" give "a,,b". An item with no children gives "".
                sb.Append(item.ChildNodes[i].InnerText);

                if (i < item.ChildNodes.Count - 1)
                {
                    sb.Append(',');
                }
            }

            return sb.ToString();
        }
    }
}
