/*
 * Describes an available component update and checks a downloaded file against it. Name, version
 * and a metadata JSON string come from data-contract serialization. The JSON is parsed once into a
 * dictionary on first access. The url, hash, raw_size and hash_algorithm properties read it
 * through GetOrThrow, so each one throws when its key is absent. Check compares size first and
 * hash second, and returns the first mismatch it finds.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    using Aggregator.Agent.Core.Extensions;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract]
    public class ComponentUpdateInfo 
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        public string DownloadUrl {
            get { return this.GetOrThrow<String>(this.Metadata, "url"); }
        }

        public string Hash {
            get { return this.GetOrThrow<string>(this.Metadata, "hash"); }
        }

        public long RawSize {
            get { return this.GetOrThrow<long>(this.Metadata, "raw_size"); }
        }

        public string HashAlgorithm {
            get { return this.GetOrThrow<string>(this.Metadata, "hash_algorithm"); }
        }

        [DataMember(Name = "version", EmitDefaultValue = false)]
        public string ComponentVersion { get; set; }

        /// <summary>
        /// Unlike the other metadata values, extract_root is optional: a missing key or a
        /// non-string value gives null.
        /// </summary>
        public string ExtractRoot {
            get {
                return this.Metadata.ContainsKey("extract_root") ? this.Metadata["extract_root"] as string : null;
            }
        }

        private Version version;
        public Version Version {
            get {
                // Parsed once and cached; a null or malformed version string throws on every
                // access, because nothing gets cached.
                if (null == this.version) {
                    this.version = new Version(this.ComponentVersion);
                }

                return this.version;
            }
        }

        [DataMember(Name = "metadata", EmitDefaultValue = false)]
        public string MetadataJson { get; set; }

        private Dictionary<string, object> metadata;
        public Dictionary<string, object> Metadata {
            get {
                if (null == this.metadata) {
                    // Parsed lazily and never refreshed, so changing MetadataJson after the first
                    // read has no effect.
                    this.metadata = JsonConvert.DeserializeObject<Dictionary<string, Object>>(this.MetadataJson);
                }

                return this.metadata;
            }
        }

        /// <summary>
        /// Convert.ChangeType turns the stored JSON value into T, so a JSON integer held as long
        /// serves RawSize directly; a value that cannot convert throws.
        /// </summary>
        private T GetOrThrow<T>(Dictionary<string, Object> metadata, string optionName) {

            if (!metadata.ContainsKey(optionName)) {
                throw new Exception($"Missing key '{optionName}'");
            }

            return (T)Convert.ChangeType(metadata[optionName], typeof(T));
        }

        public override string ToString() {
            // Every required metadata property is read here, so ToString throws when any of those
            // keys is missing.
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat("## Component Update Info ##{0}", Environment.NewLine);
            builder.AppendFormat(" URL                  -> {0}{1}", DownloadUrl, Environment.NewLine);
            builder.AppendFormat(" HASH                 -> {0}{1}", Hash, Environment.NewLine);
            builder.AppendFormat(" Size                 -> {0}{1}", RawSize, Environment.NewLine);
            builder.AppendFormat(" Algorithm            -> {0}{1}", HashAlgorithm, Environment.NewLine);
            builder.AppendFormat(" Version              -> {0}{1}", Version, Environment.NewLine);

            return builder.ToString();
        }

        public ComponentInfoCompareResult Check(string fileName) {

            // Only a null or empty name throws; a path to a missing file reaches the FileInfo
            // overload and returns InvalidTargetFile.
            if (string.IsNullOrEmpty(fileName)) {
                // just throw, not an expected use case.
                throw new ArgumentNullException("fileName");
            }
            
            return this.Check(new FileInfo(fileName));
        }

        public ComponentInfoCompareResult Check(FileInfo file)
        {
            // Really... this should never happen.
            if (file == null || !file.Exists) {
                return ComponentInfoCompareResult.InvalidTargetFile;
            }

            // Easy out, it can't possibly be the same file size, but still
            // have the same hash UNLESS you want a collision:
            if (RawSize != file.Length) {
                // Example: RawSize 1024 with a 1000-byte file returns FileSizeMismatch without
                // hashing the contents.
                return ComponentInfoCompareResult.FileSizeMismatch;
            }

            // Okay it's likely to be the same, but still could be different unless we
            // check it's hash.
            if (!file.Validate(Hash, HashAlgorithm)) {
                return ComponentInfoCompareResult.HashMismatch;
            }

            return ComponentInfoCompareResult.Success;
        }
    }
}
