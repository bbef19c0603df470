namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;

    using IO = System.IO;

    /// <summary>
    /// Signability checks over a driverPackage XML document. Each method only appends messages to
    /// the lists it is given and never clears them, so several checks can share one list.
    /// </summary>
    internal static class DriverPackageSignabilityTests
    {
        /// <summary>
        /// Equals the number of check methods in this class (six). Keep it in step when adding or
        /// removing one.
        /// </summary>
        internal const int Count = 6;

        /// <summary>
        /// 22.9.12: Cat files can be only copied by class installer INFs and Device installer INFs marked as (CatalogFile or CatalogFile.ntx86/ntia64/ntamd64)
        /// </summary>
        /// <param name="errors">list of error strings, invalid entries will be added to this list</param>
        /// <param name="driverPackage">the driver package to run this test against.</param>
        internal static void CatalogFileCopied(List<string> errors, XmlNode driverPackage)
        {
            // The path starts at the document root, so the whole document is searched whatever
            // node is passed. In XPath 1.0 a missing attribute never satisfies !=, so cat files
            // without operatingSystems are not reported.
            XmlNodeList catalogFilesCopiedByAnInf = driverPackage.SelectNodes("/driverPackage/file[@type=\"cat\" and @operatingSystems!=\"" + OperatingSystems.None.ToString() + "\"]");

            foreach (XmlNode catalogFilesCopiedByAnInfNode in catalogFilesCopiedByAnInf)
            {
                // Path and name are joined with no separator, so path is expected to end in one. A
                // missing path or name attribute throws NullReferenceException.
                errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.12: INF files must not copy .cat files. {0}{1} is copied by an INF.", catalogFilesCopiedByAnInfNode.Attributes["path"].Value, catalogFilesCopiedByAnInfNode.Attributes["name"].Value));
            }
        }

        /// <summary>
        /// 22.9.12: Inf files copied to the Windows Inf directory must be digitally signed.
        /// </summary>
        /// <param name="errors">list of error strings, invalid entries will be added to this list</param>
        /// <param name="driverPackage">the driver package to run this test against.</param>
        internal static void InfCopiedToWindowsDirectory(List<string> errors, XmlNode driverPackage)
        {
            // Only inf files that have destinationDirs and a copyInf other than None are checked.
            // As with != above, a missing copyInf leaves the file out.
            XmlNodeList infFilesCopiedByAnInf = driverPackage.SelectNodes("/driverPackage/file[@type=\"inf\" and @destinationDirs and @copyInf!=\"" + OperatingSystems.None.ToString() + "\"]");
            foreach (XmlNode infFileCopiedByAnInf in infFilesCopiedByAnInf)
            {
                var destinationDirs = infFileCopiedByAnInf.Attributes["destinationDirs"].Value;

                // In INF directory ids, 17 is the INF directory and 10 is %windir%, so both
                // prefixes land in %windir%\inf. The test is a case-insensitive prefix match on
                // the raw attribute text.
                if ((destinationDirs.StartsWith("17", StringComparison.OrdinalIgnoreCase)) ||
                    (destinationDirs.StartsWith("10,inf", StringComparison.OrdinalIgnoreCase)))
                {
                    errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.12: INF file ({0}{1}) cannot be copied to %windir%\\inf.", infFileCopiedByAnInf.Attributes["path"].Value, infFileCopiedByAnInf.Attributes["name"].Value));
                }
            }
        }

        /// <summary>
        /// An installation INF must be present in the root path of the driver package.
        /// </summary>
        /// <param name="errors">list of error strings, invalid entries will be added to this list</param>
        /// <param name="driverPackage">The driver package to run this test against.</param>
        internal static void InfInRoot(List<string> errors, XmlNode driverPackage)
        {
            bool rootFolderStringFound = false;
            // Each inf element sits inside its file element, so ParentNode carries the path. An
            // empty result leaves the flag false and the error below is added.
            XmlNodeList infNodesList = driverPackage.SelectNodes("/driverPackage/file/inf");
            foreach (XmlNode infNode in infNodesList)
            {
                // Root means the path is exactly the platform separator, for example "\" on
                // Windows. A path such as "\drv\" does not count.
                if (infNode.ParentNode.Attributes["path"].Value == IO.Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture))
                {
                    rootFolderStringFound = true;
                    // One INF in the root satisfies the rule, so the search stops at the first.
                    break;
                }
            }

            if (!rootFolderStringFound)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, "No installation INF found in the root path of the driver. For the driver to be digitally signed, and for it to install properly the installation inf must be in the root of each driver path you have provided. If you have separate folders with different driver packages for different languages, operating systems or device categories then specify each driver set as a separate driver. Each driver package must be selected separately and must contain an installation INF."));
            }
        }

        /// <summary>
        /// 22.9.8: Inbox/protected files cannot be distributed by an installation INF.
        /// </summary>
        /// <param name="errors">list of error strings, invalid entries will be added to this list</param>
        /// <param name="warnings">The collection of warnings.</param>
        /// <param name="driverPackage">the driver package to run this test against.</param>
        /// <param name="driverOperatingSystems">The OperatingSystems this driver package is valid for (copied during installation or otherwise).</param>
        internal static void ProtectedWindowsFiles(List<string> errors, List<string> warnings, XmlNode driverPackage, OperatingSystems driverOperatingSystems)
        {
            XmlNodeList filesNodeList = driverPackage.SelectNodes("/driverPackage/file");

            foreach (XmlNode fileNode in filesNodeList)
            {
                string destinationName;
                // The name the file has after copying decides protection. A renamed file is looked
                // up by destinationName, with name used only when no rename is given.
                if (fileNode.Attributes["destinationName"] != null)
                {
                    destinationName = fileNode.Attributes["destinationName"].Value;
                }
                else
                {
                    destinationName = fileNode.Attributes["name"].Value;
                }

                var fileProtectionOperatingSystems = WindowsFileProtection.Find(destinationName);
                // None means the name is not protected on any OS, so the file is skipped.
                if (fileProtectionOperatingSystems != WindowsFileProtection.FileProtectionOperatingSystems.None)
                {
                    // The parse is case-sensitive and throws if operatingSystems is missing or not
                    // an enum name. A comma list such as "A, B" parses to the combined flags.
                    OperatingSystems fileOperatingSystems = (OperatingSystems)Enum.Parse(typeof(OperatingSystems), fileNode.Attributes["operatingSystems"].Value);

                    // The count of defined names is used as the number of bits to scan, which
                    // assumes one single-bit value per name.
                    int numberOfBits = Enum.GetValues(typeof(WindowsFileProtection.FileProtectionOperatingSystems)).Length;
                    // Capped at 16 because the flags are read as a ushort below, so higher bits
                    // would be lost.
                    int max = sizeof(ushort) * 8;
                    for (ushort bitIndex = 0; (bitIndex < numberOfBits && bitIndex < max); bitIndex++)
                    {
                        // Tests bit bitIndex. For 6 (binary 110), bitIndex 1 gives 3, which is
                        // odd, so the bit is set; bitIndex 0 gives 6, which is even, so it is
                        // clear.
                        if(((((ushort)fileProtectionOperatingSystems) >> bitIndex) %2 == 1))
                        {
                            // The single flag is rebuilt so each protected OS is matched and
                            // reported on its own. A file protected on three OSes can add three
                            // messages.
                            var singleFileProtectionOperatingSystem = (WindowsFileProtection.FileProtectionOperatingSystems)(1 << bitIndex);

                            // A message is added only when the protected OS is one the driver
                            // targets, and the file is either not copied (None) or copied for that
                            // same OS.
                            if(WindowsFileProtection.MatchOS(singleFileProtectionOperatingSystem, driverOperatingSystems) && ((fileOperatingSystems == OperatingSystems.None) || WindowsFileProtection.MatchOS(singleFileProtectionOperatingSystem, fileOperatingSystems)))
                            {
                                // A file not copied by the INF, or with copyFlag exactly "16" as
                                // text, gives a warning. Every other copy is an error.
                                if (fileOperatingSystems == OperatingSystems.None || (fileNode.Attributes["copyFlag"] != null && fileNode.Attributes["copyFlag"].Value == "16")) // copied during setup is okay!
                                {
                                    warnings.Add(string.Format(CultureInfo.InvariantCulture, "22.9.8: Possible {0} file redistribution violation ({1}{2} --> {3}). File not copied by installation inf so this is a warning only.", WindowsFileProtection.ConvertToUserFriendly(singleFileProtectionOperatingSystem), fileNode.Attributes["path"].Value, fileNode.Attributes["name"].Value, destinationName));
                                }
                                else
                                {
                                    errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.8: {0} file redistribution violation ({1}{2} --> {3}).", WindowsFileProtection.ConvertToUserFriendly(singleFileProtectionOperatingSystem), fileNode.Attributes["path"].Value, fileNode.Attributes["name"].Value, destinationName));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 22.9.2: Zero Length files cannot be copied by an INF.
        /// </summary>
        /// <param name="errors">list of error strings, invalid entries will be added to this list</param>
        /// <param name="driverPackage">The driver package to run this test against.</param>
        internal static void ZeroLengthFiles(List<string> errors, XmlNode driverPackage)
        {
            // Unlike the other checks, this searches descendants of the passed node, not from the
            // document root. Size is compared as text, so only the exact value "0" matches.
            XmlNodeList zeroLengthFiles = driverPackage.SelectNodes(".//file[@operatingSystems!=\"" + OperatingSystems.None.ToString() + "\" and @size=\"0\"]");

            foreach (XmlNode zeroLengthFileNode in zeroLengthFiles)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.2: File ({0}{1}) copied by an INF must not be zero bytes.", zeroLengthFileNode.Attributes["path"].Value, zeroLengthFileNode.Attributes["name"].Value));
            }

            // This is a separate query, so a file with both size and expandedSize of "0" gets two
            // errors.
            zeroLengthFiles = driverPackage.SelectNodes(".//file[@operatingSystems!=\"" + OperatingSystems.None.ToString() + "\" and @expandedSize=\"0\"]");

            foreach (XmlNode zeroLengthFileNode in zeroLengthFiles)
            {
                errors.Add(string.Format(CultureInfo.InvariantCulture, "22.9.2: File ({0}{1}) copied by an INF must not expand to be zero bytes.", zeroLengthFileNode.Attributes["path"].Value, zeroLengthFileNode.Attributes["name"].Value));
            }
        }

        /// <summary>
        /// Validates that the submission is legal, based on signature identifier rules.
        /// </summary>
        /// <param name="errors">list of error strings. Invalid combinations, if any, will be added to this list.</param>
        /// <param name="driverPackage">the driver package to run this test against.</param>
        internal static void ValidateSignatureAttributeCombinations(List<string> errors, XmlNode driverPackage)
        {
            // Flags from all recognized sections are OR'd together. With no recognized section the
            // value stays None, and None then has to be in ValidAttributeCombinations to pass.
            var driverSignatureAttributes = SignatureAttributes.None;
            // [@name] already drops unnamed sections. Sections of every INF in the package are
            // combined into one result.
            var sections = driverPackage.SelectNodes("/driverPackage/file/inf/section[@name]");

            foreach (XmlNode section in sections)
            {
                var infSectionName = section.Attributes["name"];
                if (infSectionName == null)
                {
                    continue;
                }
                else
                {
                    // The match ignores case and the first matching entry wins. Sections with no
                    // entry add nothing, and a repeated section ORs in the same flag again, which
                    // changes nothing.
                    var nameToAttribute = Constants.SectionNameToSignatureAttribute.FirstOrDefault(sa => String.Equals(sa.SectionName, infSectionName.Value, StringComparison.OrdinalIgnoreCase));
                    if(nameToAttribute == null)
                    {
                        continue;
                    }
                    driverSignatureAttributes = driverSignatureAttributes | nameToAttribute.Attr;
                }
            }
            
            // The whole combination must equal one listed entry. For example, PETrust|DRM passes
            // only if that exact value is listed, not because PETrust and DRM are each listed.
            if(!Constants.ValidAttributeCombinations.Contains(driverSignatureAttributes))
            {
                errors.Add($"Incorrect signature request. There exists an incompatitible combination of signature attributes. Allowable combinations include {{PETrust+DRM, PETrust, DRM, HalExt, Elam}}");
            }
        }
    }
}
