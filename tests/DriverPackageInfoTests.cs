namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;
    using Xunit;

    public class DriverPackageInfoTests
    {
        private const string PETrust = "[SignatureAttributes]\nsample.sys = SignatureAttributes.PETrust\n\n[SignatureAttributes.PETrust]\nPETrust = true\n";

        [Fact]
        public void TestsSignability()
        {
            using (Workspace work = new Workspace())
            using (DriverPackageInfo package = new DriverPackageInfo(work.Driver("pkg"), OperatingSystems.Windows_v100_X64))
            {
                List<SubmissionEventArgs> progress = new List<SubmissionEventArgs>();
                package.SignabilityStatus += (sender, e) => progress.Add(e);
                List<string> errors;
                List<string> warnings;

                Assert.True(package.TestSignability(out errors, out warnings));
                Assert.Empty(errors);
                Assert.Empty(warnings);
                Assert.False(package.ContainsInboxDriverInf);
                Assert.Contains(progress, e => e.Message == "Parsing INF: " + Path.Combine(work.Root, "pkg", "sample.inf"));
                Assert.Equal(17, progress.Last().Current);

                // Another operating system filters the package again.
                package.OperatingSystems = OperatingSystems.Windows_v100_X64 | OperatingSystems.Windows_v100_ARM64_RS3;
                Assert.False(package.TestSignability(out errors, out warnings));
                Assert.Equal(new[] { "pkg/sample.inf does not have NTARM64 decorated model sections.", "pkg/sample.inf does not have NTARM64 decorated model sections." }, errors);

                // An NTarm64 decoration does not serve 32-bit ARM.
                using (DriverPackageInfo arm = new DriverPackageInfo(work.Driver("arm", Workspace.Inf.Replace("NTamd64", "NTarm64")), OperatingSystems.Windows_v63_ARM))
                {
                    Assert.False(arm.TestSignability(out errors, out warnings));
                    Assert.Equal(new[] { "arm/sample.inf does not have NTARM decorated model sections." }, errors);
                }
            }
        }

        [Theory]
        [InlineData("06/15/2023|6/15/2023", "22.9.6: DriverVer missing or in incorrect format in pkg/sample.inf")]
        [InlineData("06/15/2023|06/15/2099", "22.9.7: DriverVer set to a date in the future (postdated DriverVer not allowed) in pkg/sample.inf.")]
        [InlineData("sample.sys = 1,,|other.sys = 1,,", "22.9.10: sample.sys in [sample_files] is missing from [SourceDisksFiles] section in pkg/sample.inf; driver may not sign correctly until this is resolved.")]
        [InlineData("1 = %Disk%|2 = %Disk%", "22.9.11: sample.sys=1,, in [sourcedisksfiles] is missing corresponding entry in [SourceDisksNames] in pkg/sample.inf.")]
        [InlineData("\nsample.sys\n|\nsample.sys\nmissing.sys\n|sample.sys = 1,,|sample.sys = 1,,\nmissing.sys = 1,,", "22.9.1: missing.sys in [sample_files] of pkg/sample.inf is missing or cannot be decompressed from source media.")]
        [InlineData("Standard,NTamd64|Standard|[Standard.NTamd64]|[Standard]", "pkg/sample.inf does not have NTAMD64 decorated model sections.")]
        [InlineData("sample.cat|sample.txt", "22.9.4: Bad file name for catalogfile from [Version] section in pkg/sample.inf")]
        [InlineData("[Strings]|[SignatureAttributes]\nmissing.sys = SignatureAttributes.PETrust\n[SignatureAttributes.PETrust]\nPETrust = true\n[Strings]", "Filename 'missing.sys' in [signatureattributes] section of file 'sample.inf' was not found in driver package")]
        [InlineData("[Strings]|[SignatureAttributes.HalExt]\nHalExt = true\n[SignatureAttributes.Elam]\nElam = true\n[Strings]", "Incorrect signature request. There exists an incompatitible combination")]
        [InlineData("[Strings]|[SignatureAttributes.DRM]\nDrmLevel = 1200\n[Strings]", "Invalid drmlevel of 1200")]
        public void ReportsInfRuleErrors(string edits, string error)
        {
            string[] pairs = edits.Split('|');
            string inf = Workspace.Inf;
            for (int i = 0; i < pairs.Length; i += 2)
            {
                Assert.Contains(pairs[i], inf);
                inf = inf.Replace(pairs[i], pairs[i + 1]);
            }

            using (Workspace work = new Workspace())
            {
                Assert.StartsWith(error, Single(work.Driver("pkg", inf)));
            }
        }

        [Fact]
        public void ChecksPackageFiles()
        {
            using (Workspace work = new Workspace())
            {
                string layout = Workspace.Inf.Replace("sample.sys = 1,,", string.Empty).Replace("[Version]", "[Version]\nLayoutFile = layout.inf");
                Assert.EndsWith("/sample.inf; ok if file source is provided via LayoutFile in [Version].", Single(work, layout, false));

                string protectedCopy = Workspace.Inf.Replace("sample.sys", "ndis.sys");
                Assert.Equal("22.9.8: Windows 10/Windows Server 10 file redistribution violation (/ndis.sys --> ndis.sys).", Single(work, protectedCopy, true, "ndis.sys"));
                Assert.StartsWith("22.9.8: Possible Windows 10/Windows Server 10 file redistribution violation (/ndis.sys --> ndis.sys).", Single(work, Workspace.Inf, false, "ndis.sys"));

                string empty = work.Driver("empty");
                File.WriteAllText(Path.Combine(empty, "sample.sys"), string.Empty);
                Assert.Equal("22.9.2: File (/sample.sys) copied by an INF must not be zero bytes.", Single(empty));

                string nested = Path.Combine(work.Root, "nested");
                Directory.Move(work.Driver("nested.in"), Path.Combine(Directory.CreateDirectory(nested).FullName, "sub"));
                Assert.StartsWith("No installation INF found in the root path", Single(nested));

                // An INF in a subfolder named with capitals is read and its rule error reported.
                string upper = work.Driver("upper");
                work.Write(Path.Combine("upper", "X64", "sample.sys"), "MZ driver image");
                work.Write(Path.Combine("upper", "X64", "Second.inf"), Workspace.Inf.Replace("06/15/2023", "06/15/2099"));
                Assert.StartsWith("22.9.7: DriverVer set to a date in the future (postdated DriverVer not allowed) in upper/x64/second.inf", Single(upper));
            }
        }

        [Fact]
        public void ChecksFilesInsideCabinetsAndInboxInfs()
        {
            using (Workspace work = new Workspace())
            {
                string package = work.Driver("pkg");
                work.Cab(package, Path.Combine("pkg", "files.cab"), "sample.sys");
                File.Delete(Path.Combine(package, "sample.sys"));
                work.Write(Path.Combine("pkg", "ntprint.inf"), "[Version]\nSignature = \"$Windows NT$\"\n");
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    List<string> errors;
                    List<string> warnings;
                    Assert.True(driver.TestSignability(out errors, out warnings), string.Join("\n", errors));
                    Assert.True(driver.ContainsInboxDriverInf);
                }
            }
        }

        [Fact]
        public void GeneratesCatalogs()
        {
            using (Workspace work = new Workspace())
            {
                string package = work.Driver("pkg");
                byte[] image = File.ReadAllBytes(Path.Combine(package, "sample.sys"));
                string catalogPath = Path.Combine(package, "sample.cat");
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    Collection<CatalogAttributeInfo> global = new Collection<CatalogAttributeInfo> { new CatalogAttributeInfo("Submission ID", "42") };
                    Assert.Equal(new[] { catalogPath }, driver.GenerateCatalogs(global).Cast<string>());
                }

                byte[] catalog = File.ReadAllBytes(catalogPath);
                Assert.True(Contains(catalog, SHA256.Create().ComputeHash(image)));
                foreach (string name in new[] { "HWID1", "OS", "Submission ID", "File", "OSAttr", "pkg/sample.sys" })
                {
                    Assert.True(Contains(catalog, Encoding.UTF8.GetBytes(name)), name);
                }

                foreach (string value in new[] { "pci\\ven_1234&dev_5678", "_v100_X64", "42", "sample.sys", "2:10.0" })
                {
                    Assert.True(Contains(catalog, Encoding.Unicode.GetBytes(value + "\0")), value);
                }

                // Windows 7 takes the first catalog version, with SHA-1 member hashes.
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows7X64))
                {
                    driver.GenerateCatalogs();
                }

                catalog = File.ReadAllBytes(catalogPath);
                Assert.True(Contains(catalog, SHA1.Create().ComputeHash(image)));
                Assert.False(Contains(catalog, SHA256.Create().ComputeHash(image)));
                Assert.True(Contains(catalog, Encoding.Unicode.GetBytes("2:6.1\0")));
            }
        }

        [Fact]
        public void AppendsInfSignatureAttributesToCatalogs()
        {
            using (Workspace work = new Workspace())
            {
                string package = work.Driver("pkg", Workspace.Inf.Replace("[Strings]", PETrust + "[Strings]"));
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    Assert.Equal(new[] { Path.Combine(package, "sample.cat") }, driver.GenerateCatalogs(true).Cast<string>());
                }

                byte[] catalog = File.ReadAllBytes(Path.Combine(package, "sample.cat"));
                Assert.True(Contains(catalog, Encoding.UTF8.GetBytes("PETrusted")));
                Assert.True(Contains(catalog, Encoding.Unicode.GetBytes("TRUSTED\0")));
            }
        }

        [Fact]
        public void CabsDriverPackage()
        {
            using (Workspace work = new Workspace())
            {
                string package = work.Driver("pkg");
                work.Write(Path.Combine("pkg", "sub", "readme.txt"), "read me");
                string cab = Path.Combine(work.Root, "driver.cab");
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    driver.GenerateDriverPackageCab(cab);
                }

                Assert.Equal(new[] { "sample.inf", "sample.sys", "sub/readme.txt" }, Workspace.List(cab).OrderBy(e => e, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void MapsFilesToSignatureAttributes()
        {
            using (Workspace work = new Workspace())
            {
                string package = work.Driver("pkg", Workspace.Inf.Replace("[Strings]", PETrust + "[Strings]"));
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    Dictionary<string, string> map = driver.GetFileToSignatureAttributeMap("/expanded");
                    Assert.Equal("petrust", Assert.Single(map, pair => pair.Key == "/expanded/sample.sys").Value);
                    Assert.Single(map);
                }
            }
        }

        private static string Single(Workspace work, string inf, bool error, params string[] extraFiles)
        {
            string package = work.Driver("pkg" + Guid.NewGuid().ToString("N"), inf);
            foreach (string file in extraFiles)
            {
                File.WriteAllText(Path.Combine(package, file), "extra");
            }

            return Single(package, error);
        }

        private static string Single(string package, bool error = true)
        {
            using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
            {
                List<string> errors;
                List<string> warnings;
                bool passed = driver.TestSignability(out errors, out warnings);
                Assert.Equal(errors.Count == 0, passed);
                return Assert.Single(error ? errors : warnings);
            }
        }

        private static bool Contains(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                if (data.Skip(i).Take(part.Length).SequenceEqual(part))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
