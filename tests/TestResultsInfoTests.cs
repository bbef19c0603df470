/*
 * Tests TestResultsInfo built in two ways: from a .cpk made by Workspace.Cpk, whose
 * SubmissionInfo.xml supplies the OS, category, qualification level and version, and by hand from
 * the same values. Problems with a package come back as SubmissionBuilderException codes, checked
 * by AssertCode. Bad arguments to the hand-built form raise the standard argument exceptions.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public class TestResultsInfoTests
    {
        [Fact]
        public void ReadsTestLogPackage()
        {
            using (Workspace work = new Workspace())
            {
                // A DeviceData element named AdditionalQualification is expected to show up in
                // AddlQualifications.
                string cpk = work.Cpk("log", extra: "<SubmissionDeviceData><DeviceData Name=\"AdditionalQualification\">Power Enabled</DeviceData></SubmissionDeviceData>");

                TestResultsInfo entry = new TestResultsInfo(cpk);

                Assert.Equal("Windows 7 Client x64", entry.OperatingSystem);
                Assert.Equal(OperatingSystems.Windows7X64, entry.OperatingSystemEnum);
                // The package records "Device Logo", but Category reads "Device".
                Assert.Equal("Device", entry.Category);
                Assert.Equal("Network", entry.Subcategory);
                Assert.Equal("Basic", entry.QualificationLevel);
                Assert.Equal("1.6.8318.0", entry.Version);
                Assert.False(entry.IsInbox);
                Assert.Equal(new[] { "Power Enabled" }, entry.AddlQualifications);
                Assert.Equal(cpk, entry.Path);
            }
        }

        [Fact]
        public void RefusesBrokenTestLogPackages()
        {
            using (Workspace work = new Workspace())
            {
                // A missing file throws FileNotFoundException rather than an error code.
                Assert.Throws<FileNotFoundException>(() => new TestResultsInfo(Path.Combine(work.Root, "none.cpk")));
                // Both plain text and a real cabinet without SubmissionInfo.xml count as
                // CorruptCpkFile.
                AssertCode(ErrorCode.CorruptCpkFile, work.Write("text.cpk", "not a cabinet"));
                work.Write("other/readme.txt", "no submission info");
                AssertCode(ErrorCode.CorruptCpkFile, work.Cab(Path.Combine(work.Root, "other"), "other.cpk", "readme.txt"));
                // A missing OS element gives MissingFields, while an unknown OS name gives
                // CorruptCpkFile.
                AssertCode(ErrorCode.MissingFields, work.Cpk("noos", os: null));
                AssertCode(ErrorCode.CorruptCpkFile, work.Cpk("bados", os: "Windows 99"));
                AssertCode(ErrorCode.OldDtmBuild, work.Cpk("old", version: "1.5.0.0"));
            }
        }

        [Fact]
        public void DescribesEntryByHand()
        {
            // The lower-case OS name comes back in its normal form.
            TestResultsInfo entry = new TestResultsInfo("1.6.8318.0", "windows 7 client x64", "Device", "Network", "Basic", false, @"C:\logs\a.cpk");
            // The DriverPath setter trims the spaces and the trailing slash, and SymbolsPath loses
            // its trailing slash the same way.
            entry.DriverPath = " /drivers/a/ ";
            entry.DriverLocales.Add("en-US");
            entry.SymbolsPath = "/symbols/a/";

            Assert.Equal("Windows 7 Client x64", entry.OperatingSystem);
            Assert.Equal(OperatingSystems.Windows7X64, entry.OperatingSystemEnum);
            Assert.Equal("/drivers/a", entry.DriverPath);
            Assert.Equal("/symbols/a", entry.SymbolsPath);
            Assert.Equal(TestResultsInfo.KnownDTMVersion.Version16, entry.DTMVersion);
            Assert.Equal(TestResultsInfo.KnownDTMVersion.VersionUnsupported, new TestResultsInfo("1.5.0.0", "Windows XP", "Device", "Network", "Basic", false, null).DTMVersion);
            Assert.Throws<ArgumentOutOfRangeException>(() => new TestResultsInfo("1.6.8318.0", "Windows 99", "Device", "Network", "Basic", false, null));
            // An empty category gives ArgumentException, while a null qualification level gives
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => new TestResultsInfo("1.6.8318.0", "Windows XP", string.Empty, "Network", "Basic", false, null));
            Assert.Throws<ArgumentNullException>(() => new TestResultsInfo("1.6.8318.0", "Windows XP", "Device", "Network", null, false, null));
            // Setting DriverPath on an inbox entry throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new TestResultsInfo("1.6.8318.0", "Windows XP", "Device", "Network", "Basic", true, null).DriverPath = "/drivers/a");
        }

        private static void AssertCode(ErrorCode code, string cpk)
        {
            Assert.Equal(code, Assert.Throws<SubmissionBuilderException>(() => new TestResultsInfo(cpk)).Code);
        }
    }
}
