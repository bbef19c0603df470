// Stand-in for the cabinet library, which wraps the Windows cabinet API that this machine lacks.
// It hands the work to Debian's gcab, with the library's Windows-style backslashes turned into
// slashes; gcab's verbose output reports each file as it goes into a cabinet. Only the members
// that the library calls are here.
namespace Microsoft.UniversalStore.HardwareWorkflow.Cabinets
{
    using System;
    using System.Collections.Generic;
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
            return RunGcab(null, null, "-t", this.RealPath) == 0;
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
            Dictionary<string, long> sizes = Directory.GetFiles(root, "*", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .ToDictionary(f => f.Substring(root.Length + 1), f => new FileInfo(f).Length);
            CabinetStatus status = new CabinetStatus { TotalFileBytes = sizes.Values.Sum() };
            Action<string> added = name =>
            {
                status.CurrentFileName = name;
                status.FileBytesProcessed += sizes[name];
                if (callback != null)
                {
                    callback(status, context);
                }
            };
            if (RunGcab(root, added, new[] { "-c", "-z", "-v", this.RealPath }.Concat(sizes.Keys).ToArray()) != 0)
            {
                throw new IOException("gcab could not make the cabinet " + this._path);
            }
        }

        private string RealPath
        {
            get { return Path.GetFullPath(this._path.Replace('\\', '/')); }
        }

        /// <summary>
        /// Runs gcab and returns its exit code; each line it prints goes to onLine.
        /// </summary>
        private static int RunGcab(string workingDirectory, Action<string> onLine, params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("gcab")
            {
                Arguments = string.Join(" ", arguments.Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
            };
            using (Process process = Process.Start(start))
            {
                // Standard error is drained as it comes, so a full pipe cannot stall gcab while
                // its standard output is read.
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (onLine != null)
                    {
                        onLine(line);
                    }
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Unpacks the cabinet into a temporary folder, hands its files to action, then deletes it.
        /// </summary>
        private void Unpack(Action<string, string[]> action)
        {
            string output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cab-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                if (RunGcab(null, null, "-x", "-C", output, this.RealPath) != 0)
                {
                    throw new IOException(this._path + " could not be unpacked.");
                }

                action(output, Directory.GetFiles(output, "*", SearchOption.AllDirectories));
            }
            finally
            {
                Directory.Delete(output, true);
            }
        }
    }
}
