/*
 * Tests the INF reader and the driver package check built on it. Each test writes INF text into a
 * temporary Workspace, turns it into an XML view of sections, items and fields, and checks which
 * inputs are refused. A using block around each Workspace deletes its folder at the end, and each
 * reader is disposed the same way.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.UniversalStore.HardwareWorkflow.InfReader;
    using Xunit;

    public class InfReaderTests
    {
        [Fact]
        public void ReadsSectionsItemsAndFields()
        {
            using (Workspace work = new Workspace())
            {
                // The text covers a leading comment and a blank line, spaces inside a section
                // header, a comment after a quoted value, and a quoted field holding a comma, a
                // semicolon and an equals sign. It also has a line with no key, empty trailing
                // fields, a key with no value, a backslash line continuation, doubled quotes
                // inside quotes, and a second [Files] section.
                string inf = work.Write("a.inf",
                    "; header comment\r\n\r\n[ Version ]\r\nSignature = \"$Windows NT$\" ; comment\r\n" +
                    "[Models.NTamd64]\r\n%Desc% = Install, PCI\\VEN_1&DEV_2 , \"a,b;c=d\"\r\n" +
                    "[Files]\r\nsample.sys\r\na = 1,,\r\nempty =\r\nlong = one, \\\r\n  two\r\n" +
                    "[Strings]\r\nQuote = \"say \"\"hi\"\"\"\r\n[Files]\r\nb.sys\r\n");

                using (InfReader reader = new InfReader(inf, true))
                {
                    Assert.True(reader.Read());
                    // Section names lose their spaces and comments disappear. "a = 1,," gives
                    // three fields, two of them empty, and "empty =" gives one empty field. The
                    // continued line becomes two fields, "" becomes a single quote and & is
                    // escaped as &amp;. The repeated [Files] stays a separate section, in file
                    // order, and is not merged into the first.
                    Assert.Equal(
                        "<inf><section name=\"Version\"><item key=\"Signature\"><field>$Windows NT$</field></item></section>" +
                        "<section name=\"Models.NTamd64\"><item key=\"%Desc%\"><field>Install</field><field>PCI\\VEN_1&amp;DEV_2</field><field>a,b;c=d</field></item></section>" +
                        "<section name=\"Files\"><item><field>sample.sys</field></item><item key=\"a\"><field>1</field><field /><field /></item>" +
                        "<item key=\"empty\"><field /></item><item key=\"long\"><field>one</field><field>two</field></item></section>" +
                        "<section name=\"Strings\"><item key=\"Quote\"><field>say \"hi\"</field></item></section>" +
                        "<section name=\"Files\"><item><field>b.sys</field></item></section></inf>",
                        reader.ReadOuterXml());
                }
            }
        }

        [Fact]
        public void RefusesContentThatIsNoInf()
        {
            using (Workspace work = new Workspace())
            {
                // The three inputs are an item before any section header, a header with no closing
                // bracket, and a value holding the control character U+0001.
                foreach (string text in new[] { "Signature = x\r\n[Version]", "[Version\r\nSignature = x", "[Version]\r\nSignature = \u0001" })
                {
                    using (InfReader reader = new InfReader(work.Write("bad.inf", text), true))
                    {
                        // Only Read is inside Assert.Throws, so building the reader must succeed
                        // and parsing must be what throws.
                        Assert.Throws<ParsingException>(() => reader.Read());
                    }
                }

                using (InfReader reader = new InfReader(Path.Combine(work.Root, "none.inf"), true))
                {
                    // A missing file also passes the constructor and fails only on Read.
                    Assert.Throws<FileNotFoundException>(() => reader.Read());
                }

                // A package whose only INF is no INF has no installation INF.
                string package = work.Driver("pkg", "binary \u0001 data");
                using (DriverPackageInfo driver = new DriverPackageInfo(package, OperatingSystems.Windows_v100_X64))
                {
                    List<string> errors;
                    List<string> warnings;
                    // TestSignability is expected to return false with exactly one error.
                    Assert.False(driver.TestSignability(out errors, out warnings));
                    Assert.Single(errors);
                    Assert.StartsWith("No installation INF found", errors[0]);
                }
            }
        }
    }
}
