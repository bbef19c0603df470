// Stand-in for the cabinet library, which wraps the Windows cabinet API that this machine lacks.
// It hands the work to Debian's gcab: every cabinet is made, listed and unpacked by gcab in a
// fresh temporary folder, and files reach that folder through the framework's own file calls, so
// that the library's Windows-style and lowercased paths resolve as they do for the rest of it.
// Only the members that the library calls are here.
namespace Microsoft.UniversalStore.HardwareWorkflow.Cabinets
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Compression levels named by the library; gcab writes every level as MSZIP.
    /// </summary>
    public enum CabinetCompressionLevel
    {
        MsZipBest,
        Folder,
        mszipMaxCompression,
    }

    /// <summary>
    /// Progress of a cabinet being made.
    /// </summary>
    public class CabinetStatus
    {
        /// <summary>
        /// Gets the name, relative to the folder being compressed, of the file going in.
        /// </summary>
        public string CurrentFileName { get; internal set; }

        /// <summary>
        /// Gets the bytes of the cabinet's files that have gone in so far.
        /// </summary>
        public long FileBytesProcessed { get; internal set; }

        /// <summary>
        /// Gets the bytes of all the cabinet's files.
        /// </summary>
        public long TotalFileBytes { get; internal set; }
    }

    /// <summary>
    /// Called as files go into a cabinet.
    /// </summary>
    public delegate void CabinetStatusCallback(CabinetStatus status, object context);

    /// <summary>
    /// A cabinet file, made or not made yet.
    /// </summary>
    public class CabinetInfo
    {
        private readonly string _path;

        public CabinetInfo(string path)
        {
            this._path = path;
        }

        /// <summary>
        /// Gets whether the cabinet file is there.
        /// </summary>
        public bool Exists
        {
            get { return File.Exists(this._path); }
        }

        /// <summary>
        /// Returns true when the file is a cabinet; false for any other file.
        /// </summary>
        public bool IsValid()
        {
            return this.WithCopy((cab, work) => RunGcab(null, "-t", cab) == 0);
        }

        /// <summary>
        /// Writes one entry of the cabinet to destinationPath; a missing entry writes nothing.
        /// </summary>
        public void ExtractFile(string nameInCabinet, string destinationPath)
        {
            this.Unpack((output, files) =>
            {
                string found = files.FirstOrDefault(f => string.Equals(f.Substring(output.Length + 1), nameInCabinet.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    File.Copy(found, destinationPath, true);
                }
            });
        }

        /// <summary>
        /// Unpacks every entry into folder, creating it; subfolders are kept.
        /// </summary>
        public void ExtractAll(string folder, bool overwrite)
        {
            Directory.CreateDirectory(folder);
            this.Unpack((output, files) =>
            {
                foreach (string file in files)
                {
                    string target = Path.Combine(folder, file.Substring(output.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, overwrite);
                }
            });
        }

        /// <summary>
        /// Makes the cabinet from the files of folder, named relative to it (with its subfolders
        /// when includeSubfolders is true), replacing a cabinet already there.
        /// </summary>
        public void CompressDirectory(string folder, bool includeSubfolders, CabinetCompressionLevel level, CabinetStatusCallback callback, object context)
        {
            string root = folder.Replace('\\', '/').TrimEnd('/');
            string[] files = Directory.GetFiles(folder, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            string[] names = files.Select(f => f.Replace('\\', '/').Substring(root.Length).TrimStart('/')).ToArray();
            CabinetStatus status = new CabinetStatus { TotalFileBytes = files.Sum(f => new FileInfo(f).Length) };
            string stage = NewTempFolder();
            try
            {
                for (int i = 0; i < files.Length; i++)
                {
                    string staged = Path.Combine(stage, "in", names[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged));
                    File.Copy(files[i], staged);
                    status.CurrentFileName = names[i];
                    status.FileBytesProcessed += new FileInfo(files[i]).Length;
                    if (callback != null)
                    {
                        callback(status, context);
                    }
                }

                Directory.CreateDirectory(Path.Combine(stage, "in"));
                string cab = Path.Combine(stage, "out.cab");
                if (RunGcab(Path.Combine(stage, "in"), "-c -z", cab, names) != 0)
                {
                    throw new IOException("gcab could not make the cabinet " + this._path);
                }
                File.Copy(cab, this._path, true);
            }
            finally
            {
                Directory.Delete(stage, true);
            }
        }

        private static string NewTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cab-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static int RunGcab(string workingDirectory, string options, string cab, params string[] names)
        {
            ProcessStartInfo start = new ProcessStartInfo("gcab")
            {
                Arguments = options + " " + string.Join(" ", new[] { cab }.Concat(names).Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            if (workingDirectory != null)
            {
                start.WorkingDirectory = workingDirectory;
            }
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private T WithCopy<T>(Func<string, string, T> action)
        {
            string folder = NewTempFolder();
            try
            {
                string cab = Path.Combine(folder, "in.cab");
                File.Copy(this._path, cab);
                return action(cab, folder);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private void Unpack(Action<string, string[]> action)
        {
            this.WithCopy((cab, work) =>
            {
                string output = Directory.CreateDirectory(Path.Combine(work, "out")).FullName;
                if (RunGcab(null, "-x -C \"" + output + "\"", cab) != 0)
                {
                    throw new IOException(this._path + " could not be unpacked.");
                }
                action(output, Directory.GetFiles(output, "*", SearchOption.AllDirectories));
                return true;
            });
        }
    }
}
