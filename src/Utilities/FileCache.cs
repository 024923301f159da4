/*
 * Detects new and changed files in one directory by remembering a SHA-256 hash for each file name.
 * GetFiles lists the top-level files whose lower-cased extension is in the given list.
 * ScanForChanges hashes each of them, compares the hash with the table, reports FileNew or
 * ContentChange, and updates the table as it goes. Initialize is the first scan, so every existing
 * file comes back as new. Deleted files are never reported and stay in the table.
 */
using Aggregator.Agent.Core.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aggregator.Agent.Core.Utilities
{
    public sealed class FileChangeResult
    {
        public override string ToString()
        {
            return string.Format(" File {0} -> {1}", FileName, Reason);
        }

        public FileChangeReason Reason { get; internal set; }
        public string FileName { get; internal set; }
    }

    public sealed class FileCache
    {
        public List<FileChangeResult> Initialize()
        {
            return ScanForChanges();
        }

        public List<FileChangeResult> ScanForChanges()
        {
            var result = new List<FileChangeResult>();
            if (!ValidateDirectory())
            {
                return result;
            }

            var files = GetFiles();
            foreach (var file in files)
            {
                var hash = file.Hash("SHA256");
                var name = file.Name;
                // The table is keyed by bare name, while the result carries the full path.
                if (!fileTable.ContainsKey(name))
                {
                    fileTable[name] = hash;
                    result.Add(new FileChangeResult { FileName = file.FullName, Reason = FileChangeReason.FileNew });
                }
                else if (fileTable[name] != hash)
                {
                    fileTable[name] = hash;
                    result.Add(new FileChangeResult { FileName = file.FullName, Reason = FileChangeReason.ContentChange });
                }
            }

            return result;
        }

        public List<FileInfo> GetFiles()
        {
            var result = new List<FileInfo>();
            if (!ValidateDirectory())
            {
                return result;
            }

            var directoryInfo = new DirectoryInfo(sourceDirectory);
            var files = directoryInfo.GetFiles("*", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                // Extension includes the dot and is lower-cased here, but the list is not. Entries
                // must therefore be lower case with a leading dot, for example ".json".
                if (extensions.Contains(file.Extension.ToLower()))
                {
                    result.Add(file);
                }
            }

            return result;
        }

        public FileCache(string directory, string[] fileExtensions)
        {
            this.sourceDirectory = directory;
            this.extensions = fileExtensions;
        }

        /// <summary>
        /// Creates a missing directory. Creation errors are swallowed and reported as false, which
        /// makes scans return empty lists.
        /// </summary>
        private bool ValidateDirectory(bool create = true)
        {
            if (Directory.Exists(this.sourceDirectory))
            {
                return true;
            }
            else if (!create)
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(this.sourceDirectory);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Maps each file name to the hash it had at the last scan.
        /// </summary>
        private readonly Dictionary<string, string> fileTable = new Dictionary<string, string>();
        private readonly string sourceDirectory;
        private readonly string[] extensions;
    }
}
