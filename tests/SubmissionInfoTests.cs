/*
 * Tests SubmissionInfo, which holds a list of TestResultsInfo entries. It checks adding, editing
 * and removing entries, saving and reloading the WQReady.xml manifest, and building the
 * WQReady.cab package. Refusals arrive as SubmissionBuilderException, whose Code AssertRefused
 * checks, and the tests confirm that a refused change leaves the list as it was. Entry makes
 * entries that share one OS, category and qualification level, so only the log, the driver and the
 * locales vary. The package tests need the gcab tool, which Workspace runs.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using Xunit;

    public class SubmissionInfoTests
    {
        [Fact]
        public void AssemblesSubmissionAndLeavesItWhenRefused()
        {
            SubmissionInfo submission = new SubmissionInfo(new Version(1, 0));
            TestResultsInfo second = Entry("/logs/a.cpk", "/drivers/b");
            submission.AddTestResults(Entry("/logs/a.cpk", "/drivers/a"));
            submission.AddTestResults(second);

            // Repeating the log and driver path of entry 0 gives DuplicateDriver, and the count
            // stays 2.
            AssertRefused(ErrorCode.DuplicateDriver, () => submission.AddTestResults(Entry("/logs/a.cpk", "/drivers/a")));
            Assert.Equal(2, submission.Count);
            // A refused edit keeps the original object at index 1, as Assert.Same shows.
            AssertRefused(ErrorCode.DuplicateDriver, () => submission.EditTestResults(1, Entry("/logs/a.cpk", "/drivers/a")));
            Assert.Equal(2, submission.Count);
            Assert.Same(second, submission.GetAt(1));

            TestResultsInfo edited = Entry("/logs/a.cpk", "/drivers/c");
            submission.EditTestResults(1, edited);
            Assert.Same(edited, submission.GetAt(1));
            // Removing index 0 moves the edited entry down to index 0.
            submission.RemoveAt(0);
            Assert.Same(edited, submission.GetAt(0));
            submission.RemoveAll();
            Assert.Equal(0, submission.Count);
        }

        [Fact]
        public void RefusesConflictingEntries()
        {
            SubmissionInfo submission = new SubmissionInfo(new Version(1, 0));
            TestResultsInfo first = Entry("/logs/a.cpk", "/drivers/a");
            first.DriverLocales.Add("en-US");
            submission.AddTestResults(first);

            // This entry has category Systems where the first has Device, and the refusal reported
            // is InconsistentCategory.
            AssertRefused(ErrorCode.InconsistentCategory, () => submission.AddTestResults(new TestResultsInfo("1.6.8318.0", "Windows 7 Client x64", "Systems", "Desktop", "Basic", true, "/logs/s.cpk")));
            // A null driver makes Entry build an inbox entry, and mixing it with a driver entry
            // gives InconsistentDriverType.
            AssertRefused(ErrorCode.InconsistentDriverType, () => submission.AddTestResults(Entry("/logs/a.cpk", null)));
            TestResultsInfo sameLocale = Entry("/logs/a.cpk", "/drivers/b");
            sameLocale.DriverLocales.Add("en-US");
            // The driver path differs, but a locale already used by another entry is enough for
            // DuplicateLocales.
            AssertRefused(ErrorCode.DuplicateLocales, () => submission.AddTestResults(sameLocale));
            Assert.Equal(1, submission.Count);

            SubmissionInfo inbox = new SubmissionInfo(new Version(1, 0));
            inbox.AddTestResults(Entry("/logs/a.cpk", null));
            // Two inbox entries with the same log have nothing else to tell them apart, so the
            // second is a DuplicateEntry.
            AssertRefused(ErrorCode.DuplicateEntry, () => inbox.AddTestResults(Entry("/logs/a.cpk", null)));

            // An update submission does not compare the test logs.
            inbox.Type = SubmissionType.Dua;
            // After the switch to Dua, the entry refused above is accepted and the count becomes
            // 2.
            inbox.AddTestResults(Entry("/logs/a.cpk", null));
            Assert.Equal(2, inbox.Count);
        }

        [Fact]
        public void SavesManifest()
        {
            using (Workspace work = new Workspace())
            {
                string xml = Path.Combine(work.Root, "WQReady.xml");
                SaveTwoDrivers(xml);

                XmlDocument manifest = new XmlDocument();
                manifest.Load(xml);
                // Both drivers share /logs/a.cpk, so the manifest lists that log once.
                XmlNodeList logs = manifest.SelectNodes("/wqReady/submissionDetails/logs/log");
                Assert.Equal(1, logs.Count);
                Assert.Equal("/logs/a.cpk", logs[0].SelectSingleNode("path").InnerText);
                Assert.Equal("Windows 7 Client x64", logs[0].SelectSingleNode("operatingSystem").InnerText);
                Assert.Equal("Basic", logs[0].SelectSingleNode("qualificationLevel").InnerText);
                XmlNodeList drivers = manifest.SelectNodes("/wqReady/submissionDetails/drivers/driver");
                Assert.Equal(new[] { "/drivers/a", "/drivers/b" }, drivers.Cast<XmlNode>().Select(d => d.SelectSingleNode("path").InnerText));
                Assert.Equal("en-US", drivers[0].SelectSingleNode("locales/locale").InnerText);
                Assert.Equal("/symbols/a", drivers[0].SelectSingleNode("symbols/@path").Value);
                // The second driver points back to the shared log by its zero-padded index, "000".
                Assert.Equal("000", drivers[1].SelectSingleNode("logs/logId").InnerText);
                // Qualification levels are keyed by OS name, and isInbox is False because every
                // entry has a driver.
                Assert.Equal("Basic", manifest.SelectSingleNode("/wqReady/osQualificationLevels/osQualificationLevel[@name='Windows 7 Client x64']").InnerText);
                Assert.Equal("False", manifest.SelectSingleNode("/wqReady/isInbox").InnerText);
            }
        }

        [Fact]
        public void LoadsSavedManifest()
        {
            using (Workspace work = new Workspace())
            {
                string xml = Path.Combine(work.Root, "WQReady.xml");
                SaveTwoDrivers(xml);
                // This reader is built with version 2.0 while the file was saved by a 1.0
                // instance.
                SubmissionInfo loaded = new SubmissionInfo(new Version(2, 0));
                List<ErrorCode> errors = new List<ErrorCode>();
                loaded.SubmissionError += (sender, e) => errors.Add(e.Code);

                // The load succeeds even though it raises one OldXml SubmissionError.
                Assert.True(loaded.LoadFile(xml));

                Assert.Equal(2, loaded.Count);
                Assert.Equal(ErrorCode.OldXml, Assert.Single(errors));
                TestResultsInfo first = loaded.GetAt(0);
                Assert.Equal("/logs/a.cpk", first.Path);
                Assert.Equal("Windows 7 Client x64", first.OperatingSystem);
                Assert.Equal("/drivers/a", first.DriverPath);
                Assert.Equal("/symbols/a", first.SymbolsPath);
                Assert.Equal(new[] { "en-US" }, first.DriverLocales.Cast<string>());
                Assert.Equal("/drivers/b", loaded.GetAt(1).DriverPath);
                // Truncated XML makes LoadFile return false instead of throwing.
                Assert.False(new SubmissionInfo(new Version(1, 0)).LoadFile(work.Write("broken.xml", "<wqReady><submissionDetails><logs><log>")));
            }
        }

        [Fact]
        public void CreatesSubmissionPackage()
        {
            using (Workspace work = new Workspace())
            {
                // The constructor reads the entry's details from the log package itself.
                TestResultsInfo entry = new TestResultsInfo(work.Cpk("log"));
                entry.DriverPath = work.Driver("driver");
                // SymbolsPath is the folder that holds sample.pdb, not the file.
                entry.SymbolsPath = Path.GetDirectoryName(work.Write("symbols/sample.pdb", "symbols"));
                SubmissionInfo submission = new SubmissionInfo(new Version(1, 0));
                submission.AddTestResults(entry);
                submission.ReadmeFile = work.Write("readme.txt", "read me");
                List<SubmissionEventArgs> progress = new List<SubmissionEventArgs>();
                submission.CabbingStatus += (sender, e) => progress.Add(e);
                Directory.CreateDirectory(Path.Combine(work.Root, "out"));

                // The cabinet is expected next to the manifest path, in the same folder, as
                // WQReady.cab.
                submission.CreateSubmissionPackage(Path.Combine(work.Root, "out", "WQReady.xml"));

                string[] entries = Workspace.List(Path.Combine(work.Root, "out", "WQReady.cab"));
                // The log, the driver folder and the symbols folder each go into their own inner
                // cab with a three-digit index, beside the manifest and the readme. The names are
                // sorted because the listing order is not checked.
                Assert.Equal(new[] { "WQReady.xml", "driver000.cab", "log000.cab", "readme.txt", "symbols000.cab" }, entries.OrderBy(e => e, StringComparer.Ordinal));
                Assert.True(File.Exists(Path.Combine(work.Root, "out", "WQReady.xml")));
                // The driver package goes through a signability test before packing.
                Assert.Contains(progress, e => e.Message.StartsWith("Testing driver package", StringComparison.Ordinal));
                List<SubmissionEventArgs> packing = progress.Where(e => e.Message.StartsWith("Creating the package: ", StringComparison.Ordinal)).ToList();
                Assert.Contains(packing, e => e.Message == "Creating the package: WQReady.xml...");
                // Packing progress ends at 100, and the second report is higher than the first.
                Assert.Equal(100, packing.Last().Current);
                Assert.True(packing.Skip(1).First().Current > packing.First().Current);
            }
        }

        [Fact]
        public void RefusesPackageWhenChecksFail()
        {
            using (Workspace work = new Workspace())
            {
                string output = Path.Combine(work.Root, "WQReady.xml");
                SubmissionInfo missing = new SubmissionInfo(new Version(1, 0));
                // AddTestResults takes a log path that does not exist; the file is only checked
                // when the package is created.
                missing.AddTestResults(Entry(Path.Combine(work.Root, "none.cpk"), "/drivers/a"));
                AssertRefused(ErrorCode.MissingCpkFile, () => missing.CreateSubmissionPackage(output));

                SubmissionInfo wrong = new SubmissionInfo(new Version(1, 0));
                // The hand-written OS name lacks the x64 that the package records, and the
                // mismatch gives WrongCpkFile.
                wrong.AddTestResults(new TestResultsInfo("1.6.8318.0", "Windows 7 Client", "Device", "Network", "Basic", false, work.Cpk("log")));
                AssertRefused(ErrorCode.WrongCpkFile, () => wrong.CreateSubmissionPackage(output));

                TestResultsInfo unsigned = new TestResultsInfo(work.Cpk("log2"));
                // A DriverVer month without a leading zero makes the driver fail the signability
                // check.
                unsigned.DriverPath = work.Driver("bad", Workspace.Inf.Replace("06/15/2023", "6/15/2023"));
                SubmissionInfo notSignable = new SubmissionInfo(new Version(1, 0));
                notSignable.AddTestResults(unsigned);
                SubmissionBuilderException refused = AssertRefused(ErrorCode.SignabilityFailed, () => notSignable.CreateSubmissionPackage(output));
                Assert.Contains(refused.SignabilityErrors, e => e.StartsWith("22.9.6:", StringComparison.Ordinal));
                // A refused package leaves no manifest behind.
                Assert.False(File.Exists(output));
            }
        }

        private static TestResultsInfo Entry(string log, string driver)
        {
            // An entry is inbox exactly when no driver is given, because TestResultsInfo refuses a
            // DriverPath on inbox entries.
            TestResultsInfo entry = new TestResultsInfo("1.6.8318.0", "Windows 7 Client x64", "Device", "Network", "Basic", driver == null, log);
            if (driver != null)
            {
                entry.DriverPath = driver;
            }

            return entry;
        }

        private static SubmissionBuilderException AssertRefused(ErrorCode code, Action action)
        {
            SubmissionBuilderException refused = Assert.Throws<SubmissionBuilderException>(action);
            Assert.Equal(code, refused.Code);
            return refused;
        }

        private static void SaveTwoDrivers(string xml)
        {
            SubmissionInfo submission = new SubmissionInfo(new Version(1, 0));
            TestResultsInfo first = Entry("/logs/a.cpk", "/drivers/a");
            first.DriverLocales.Add("en-US");
            first.SymbolsPath = "/symbols/a";
            submission.AddTestResults(first);
            submission.AddTestResults(Entry("/logs/a.cpk", "/drivers/b"));
            submission.SaveFile(xml);
        }
    }
}
