namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;
    using Microsoft.UniversalStore.HardwareWorkflow.Catalogs;

    /// <summary>
    /// Utility class.
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// WST temporary folder format.
        /// </summary>
        private const string TempPathFormat = @"{0}WST\{1}\";

        /// <summary>
        /// Hash type.
        /// </summary>
        public enum HashType
        {
            /// <summary>
            /// Use SHA1 Hash.
            /// </summary>
            SHA1,

            /// <summary>
            /// Use SHA256 Hash.
            /// </summary>
            SHA256,

            /// <summary>
            /// Use SHA384 Hash.
            /// </summary>
            SHA384,

            /// <summary>
            /// Use SHA512 Hash.
            /// </summary>
            SHA512,

            /// <summary>
            /// Use MD5 Hash.
            /// </summary>
            MD5,

            /// <summary>
            /// Use RIPEMD160 Hash.
            /// </summary>
            RIPEMD160,
        }

        /// <summary>
        /// Returns a hash value for the file based on the hash type, encoded in hex.
        /// </summary>
        /// <param name="filePath">path to the file</param>
        /// <param name="hashType">type of hash we generate</param>
        /// <returns>hex-encoded hash code for the file.</returns>
        public static string GetFileHash(string filePath, HashType hashType)
        {
            // FileShare.Read lets other readers open the file while it is being hashed; the
            // 8192-byte buffer only affects read size.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
            using (HashAlgorithm hasher = GetHasher(hashType))
            {
                StringBuilder sb = new StringBuilder();
                byte[] hash = hasher.ComputeHash(stream);
                foreach (byte b in hash)
                {
                    // Two lowercase hex digits per byte, so a SHA1 result is always 40 characters
                    // long.
                    sb.AppendFormat("{0:x2}", b);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Create a SHA1 hash of the passed in file.
        /// </summary>
        /// <param name="filePath">path to the file</param>
        /// <returns>hex-encoded SHA1 hash code for the file.</returns>
        public static string GetSha1FileHash(string filePath)
        {
            return GetFileHash(filePath, HashType.SHA1);
        }

        /// <summary>
        /// Create unique name for a temporary folder.
        /// </summary>
        /// <returns>Folder path.</returns>
        internal static string CreateTempPath()
        {
            // The trailing backslash in the format is required, because callers append file names
            // directly to the result.
            string folder = string.Format(CultureInfo.InvariantCulture, TempPathFormat, Path.GetTempPath(), Guid.NewGuid().ToString());
            DirectoryInfo newFolder = Directory.CreateDirectory(folder);

            // DirectoryInfo.FullName keeps the trailing separator given in the format, so the
            // returned path still ends with it.
            return newFolder.FullName;
        }

        /// <summary>
        /// Given an existing path for products cache, create folder for the WPT cpk files cache.
        /// </summary>
        /// <param name="path">Path to the submission folder.</param>
        /// <returns>Folder path</returns>
        internal static string CreateCachePath(string path)
        {
            string folder = Path.Combine(path, Guid.NewGuid().ToString());
            DirectoryInfo newFolder = Directory.CreateDirectory(folder);

            // A separator is appended so callers can concatenate file names, matching
            // CreateTempPath.
            return newFolder.FullName + @"\";
        }

        /// <summary>
        /// Delete the temp directory.
        /// </summary>
        /// <param name="path">Path to the submission folder.</param>
        internal static void DeleteTempDirectory(string path)
        {
            try
            {
                // Deletion failures are swallowed, so a locked or missing folder never masks the
                // exception that triggered the cleanup.
                Directory.Delete(path, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get the hasher from the hash type.
        /// </summary>
        /// <param name="hashType">Hash type.</param>
        /// <returns>Hash algorithm.</returns>
        private static HashAlgorithm GetHasher(HashType hashType)
        {
            switch (hashType)
            {
                case HashType.SHA1:
                    return new SHA1CryptoServiceProvider();
                case HashType.SHA256:
                    return new SHA256Managed();
                case HashType.SHA384:
                    return new SHA384Managed();
                case HashType.SHA512:
                    return new SHA512Managed();
                case HashType.MD5:
                    return new MD5CryptoServiceProvider();
                case HashType.RIPEMD160:
                    return new RIPEMD160Managed();
                default:
                    // Unknown enum values fall back to SHA1 instead of throwing.
                    return new SHA1CryptoServiceProvider();
            }
        }
    }
}
