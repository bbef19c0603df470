namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// A temporary folder for one test's input: test log packages and driver packages.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        /// <summary>
        /// A driver INF written as a vendor would; tests replace parts of it.
        /// </summary>
        public const string Inf = @"; sample driver
[Version]
Signature   = ""$Windows NT$""
Class       = Sample
ClassGuid   = {78A1C341-4539-11d3-B88D-00C04FAD5171}
Provider    = %Mfg%
CatalogFile = sample.cat
DriverVer   = 06/15/2023,1.0.0.0

[DestinationDirs]
DefaultDestDir = 12

[SourceDisksNames]
1 = %Disk%,,,""""

[SourceDisksFiles]
sample.sys = 1,,

[Manufacturer]
%Mfg% = Standard,NTamd64

[Standard.NTamd64]
%Desc% = Sample_Device, PCI\VEN_1234&DEV_5678

[Sample_Device.NT]
CopyFiles = Sample_Files

[Sample_Files]
sample.sys

[Strings]
Mfg  = ""Contoso, Ltd.""
Disk = ""Sample Disk; 1""
Desc = ""Sample Device""
";

        public Workspace()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "sbtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Root);
        }

        public string Root { get; private set; }

        /// <summary>
        /// Writes text to a file under the workspace and returns its full path.
        /// </summary>
        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(this.Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a driver package folder holding the INF and a small sample.sys.
        /// </summary>
        public string Driver(string name, string inf = Inf)
        {
            this.Write(Path.Combine(name, "sample.sys"), "MZ driver image " + name);
            return Path.GetDirectoryName(this.Write(Path.Combine(name, "sample.inf"), inf));
        }

        /// <summary>
        /// Makes a test log package: a cabinet, made by gcab, holding SubmissionInfo.xml.
        /// </summary>
        public string Cpk(string name, string os = "Windows 7 Client x64", string extra = "", string version = "1.6.8318.0")
        {
            string xml = "<Submission><DTMResults><DTMVersion>" + version + "</DTMVersion><ProductTested>" +
                (os == null ? string.Empty : "<OS>" + os + "</OS>") +
                "<Category>Device Logo</Category><SubCategory>Network</SubCategory><Qualification>Basic</Qualification>" +
                "<SubmissionType>Driver</SubmissionType>" + extra + "</ProductTested></DTMResults></Submission>";
            string folder = Path.GetDirectoryName(this.Write(Path.Combine(name + ".in", "SubmissionInfo.xml"), xml));
            return this.Cab(folder, name + ".cpk", "SubmissionInfo.xml");
        }

        /// <summary>
        /// Makes a cabinet with gcab from files named relative to folder.
        /// </summary>
        public string Cab(string folder, string cabName, params string[] names)
        {
            string cab = Path.Combine(this.Root, cabName);
            Run("gcab", folder, "-c -z \"" + cab + "\" " + string.Join(" ", names));
            return cab;
        }

        /// <summary>
        /// Returns the entries that gcab lists in a cabinet, with '/' between folders.
        /// </summary>
        public static string[] List(string cab)
        {
            return Run("gcab", null, "-t \"" + cab + "\"").Replace('\\', '/').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            Directory.Delete(this.Root, true);
        }

        private static string Run(string program, string folder, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.WorkingDirectory = folder ?? Environment.CurrentDirectory;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " " + arguments + " failed");
                }

                return output;
            }
        }
    }
}
