// Stand-in for the catalog library, which wraps the Windows catalog API that this machine lacks;
// no Debian or NuGet package writes Windows catalog files. Close() writes the catalog itself, DER
// encoded with System.Formats.Asn1: a PKCS #7 SignedData with no signers whose content is a
// certificate trust list of catalog members. Each member is keyed by the hash of its file (SHA-1
// for Version1, SHA-256 for Version2) and carries its relative path and its attributes; the
// catalog's own attributes stand at list level. Names and paths are UTF8Strings, so that standard
// ASN.1 tools print them; values are UTF-16 octet strings. Page hashes are not computed:
// PageHashes is kept as the caller sets it. Only the members that the library calls are here.
namespace Microsoft.UniversalStore.HardwareWorkflow.Catalogs
{
    using System;
    using System.Collections.ObjectModel;
    using System.Formats.Asn1;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Catalog formats: Version1 hashes members with SHA-1, Version2 with SHA-256.
    /// </summary>
    public enum CatalogVersion
    {
        Version1,
        Version2,
    }

    /// <summary>
    /// A name and value attribute of a catalog or of one of its members.
    /// </summary>
    public class CatalogAttributeInfo
    {
        /// <summary>
        /// Flags of an attribute given without them: authenticated, name and value as text.
        /// </summary>
        private const int DefaultFlags = 0x10010001;

        public CatalogAttributeInfo(string id, string value)
            : this(id, value, DefaultFlags)
        {
        }

        public CatalogAttributeInfo(string id, string value, int flags)
        {
            this.Id = id;
            this.Value = value;
            this.Flags = flags;
        }

        public string Id { get; private set; }

        public string Value { get; private set; }

        internal int Flags { get; private set; }
    }

    /// <summary>
    /// A file that a catalog holds.
    /// </summary>
    public class CatalogFileInfo
    {
        /// <param name="filePath">The file whose bytes are hashed.</param>
        /// <param name="relativePath">The name recorded in the catalog.</param>
        public CatalogFileInfo(string filePath, string relativePath)
        {
            this.FilePath = filePath;
            this.RelativePath = relativePath;
            this.Attributes = new Collection<CatalogAttributeInfo>();
        }

        public Collection<CatalogAttributeInfo> Attributes { get; private set; }

        public bool PageHashes { get; set; }

        internal string FilePath { get; private set; }

        internal string RelativePath { get; private set; }
    }

    /// <summary>
    /// A catalog being built; Close writes it.
    /// </summary>
    public class CatalogInfo
    {
        private const string SignedDataOid = "1.2.840.113549.1.7.2";
        private const string CertificateTrustListOid = "1.3.6.1.4.1.311.10.1";
        private const string CatalogListOid = "1.3.6.1.4.1.311.12.1.1";
        private const string CatalogMemberListOid = "1.3.6.1.4.1.311.12.1.2";
        private const string CatalogMemberList2Oid = "1.3.6.1.4.1.311.12.1.3";
        private const string NameValueOid = "1.3.6.1.4.1.311.12.2.1";
        private const string MemberInfoOid = "1.3.6.1.4.1.311.12.2.2";
        private const string IndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
        private const string FileLinkOid = "1.3.6.1.4.1.311.2.1.25";
        private const string Sha1Oid = "1.3.14.3.2.26";
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

        private readonly string _path;
        private readonly CatalogVersion _version;

        private CatalogInfo(string path, CatalogVersion version)
        {
            this._path = path;
            this._version = version;
            this.Attributes = new Collection<CatalogAttributeInfo>();
            this.Files = new Collection<CatalogFileInfo>();
        }

        public Collection<CatalogAttributeInfo> Attributes { get; private set; }

        public Collection<CatalogFileInfo> Files { get; private set; }

        /// <summary>
        /// Gets whether members are hashed with SHA-256 rather than SHA-1.
        /// </summary>
        private bool IsVersion2
        {
            get { return this._version == CatalogVersion.Version2; }
        }

        private string HashOid
        {
            get { return this.IsVersion2 ? Sha256Oid : Sha1Oid; }
        }

        /// <summary>
        /// Starts a catalog that Close writes at path.
        /// </summary>
        public static CatalogInfo Create(string path, CatalogVersion version)
        {
            return new CatalogInfo(path, version);
        }

        /// <summary>
        /// Writes the catalog file, replacing one already there.
        /// </summary>
        public void Close()
        {
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(SignedDataOid);
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                using (writer.PushSequence())
                {
                    writer.WriteInteger(1);
                    using (writer.PushSetOf())
                    {
                        WriteAlgorithm(writer, this.HashOid);
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(CertificateTrustListOid);
                        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                        {
                            this.WriteTrustList(writer);
                        }
                    }
                    using (writer.PushSetOf())
                    {
                    }
                }
            }
            File.WriteAllBytes(this._path, writer.Encode());
        }

        private static void WriteAlgorithm(AsnWriter writer, string oid)
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oid);
                writer.WriteNull();
            }
        }

        private static void WriteAttribute(AsnWriter writer, CatalogAttributeInfo attribute)
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(NameValueOid);
                using (writer.PushSetOf())
                using (writer.PushSequence())
                {
                    writer.WriteCharacterString(UniversalTagNumber.UTF8String, attribute.Id);
                    writer.WriteInteger(attribute.Flags);
                    writer.WriteOctetString(Encoding.Unicode.GetBytes(attribute.Value + "\0"));
                }
            }
        }

        private void WriteTrustList(AsnWriter writer)
        {
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(CatalogListOid);
                }
                writer.WriteOctetString(Guid.NewGuid().ToByteArray());
                writer.WriteUtcTime(DateTimeOffset.UtcNow);
                WriteAlgorithm(writer, this.IsVersion2 ? CatalogMemberList2Oid : CatalogMemberListOid);
                using (writer.PushSequence())
                {
                    foreach (CatalogFileInfo file in this.Files)
                    {
                        this.WriteMember(writer, file);
                    }
                }
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                using (writer.PushSequence())
                {
                    foreach (CatalogAttributeInfo attribute in this.Attributes)
                    {
                        WriteAttribute(writer, attribute);
                    }
                }
            }
        }

        private void WriteMember(AsnWriter writer, CatalogFileInfo file)
        {
            byte[] hash;
            using (HashAlgorithm hasher = this.IsVersion2 ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
            using (FileStream stream = File.OpenRead(file.FilePath))
            {
                hash = hasher.ComputeHash(stream);
            }
            using (writer.PushSequence())
            {
                writer.WriteOctetString(Encoding.Unicode.GetBytes(BitConverter.ToString(hash).Replace("-", string.Empty)));
                using (writer.PushSetOf())
                {
                    foreach (CatalogAttributeInfo attribute in file.Attributes)
                    {
                        WriteAttribute(writer, attribute);
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(MemberInfoOid);
                        using (writer.PushSetOf())
                        using (writer.PushSequence())
                        {
                            writer.WriteCharacterString(UniversalTagNumber.UTF8String, file.RelativePath);
                        }
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(IndirectDataOid);
                        using (writer.PushSetOf())
                        using (writer.PushSequence())
                        {
                            using (writer.PushSequence())
                            {
                                writer.WriteObjectIdentifier(FileLinkOid);
                            }
                            using (writer.PushSequence())
                            {
                                WriteAlgorithm(writer, this.HashOid);
                                writer.WriteOctetString(hash);
                            }
                        }
                    }
                }
            }
        }
    }
}
