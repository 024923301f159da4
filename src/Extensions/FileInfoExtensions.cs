/*
 * Helpers for files used in component updates: retried exclusive locking, deletion that reports
 * success as a bool, and content hashing. Validate checks a file against an expected lowercase-hex
 * digest, using the algorithm named in the update info, and HashCompare compares two files' SHA256
 * digests byte for byte. All hashing funnels through HashFileAsBytes, which opens the file
 * read-only for the length of the hash.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using Aggregator.Agent.Core.ComponentModel;

namespace Aggregator.Agent.Core.Extensions
{
    public static class FileInfoExtensions
    {
        const String DefaultHashAlgorithm = "SHA256";

        /// <summary>
        /// Tries up to attempts times to open the file ReadWrite with FileShare.None, sleeping one
        /// second after each failure. It returns the first stream that opens, or null if all
        /// attempts fail or attempts is zero or less. The caller owns and must dispose the returned
        /// stream.
        /// </summary>
        public static FileStream AcquireLock(this FileInfo file, int attempts = 10)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            if (!file.Exists)
            {
                throw new ArgumentException(String.Format("File {0}does not exist", file.FullName));
            }
            FileStream currentStream = null;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    currentStream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }
            return currentStream;
        }

        /// <summary>
        /// Returns true when the file is already gone or the delete succeeds, and false on any
        /// exception.
        /// </summary>
        public static bool SafeDelete(this FileInfo fi)
        {
            if (fi == null)
            {
                throw new ArgumentNullException("fi");
            }
            if (!fi.Exists)
            {
                return true;
            }
            try
            {
                fi.Delete();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool Validate(this FileInfo fileInfo, ComponentUpdateInfo info)
        {
            return Validate(fileInfo, info.Hash, info.HashAlgorithm);
        }

        /// <summary>
        /// The stored hash is compared ignoring case, so an uppercase hex digest still matches the
        /// lowercase string that HashChecked produces.
        /// </summary>
        public static bool Validate(this FileInfo fileInfo, String hash, String hashAlgorithm)
        {
            if (!fileInfo.Exists)
            {
                throw new ArgumentException("fileInfo");
            }
            if (String.IsNullOrEmpty(hash))
            {
                throw new ArgumentNullException("hash");
            }
            using (var algorithm = HashAlgorithm.Create(hashAlgorithm))
            {
                return String.Equals(HashChecked(fileInfo, algorithm), hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Both files are hashed with SHA256, and the result is true only when every digest byte
        /// matches.
        /// </summary>
        public static bool HashCompare(this FileInfo fileInfo, FileInfo target)
        {
            if (!fileInfo.Exists)
            {
                throw new ArgumentException("fileInfo");
            }
            if (!target.Exists)
            {
                throw new ArgumentNullException("target");
            }
            var sourceHash = HashToArray(fileInfo, FileInfoExtensions.DefaultHashAlgorithm);
            if (sourceHash == null)
            {
                return false;
            }
            var targetHash = HashToArray(target, FileInfoExtensions.DefaultHashAlgorithm);
            if (targetHash == null)
            {
                return false;
            }
            return sourceHash.SequenceEqual(targetHash);
        }

        public static String Hash(this FileInfo file, string hashAlgorithm = DefaultHashAlgorithm)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            if (!file.Exists)
            {
                throw new ArgumentException("Specified file does not exist");
            }
            using (var algorithm = HashAlgorithm.Create(hashAlgorithm))
            {
                return HashChecked(file, algorithm);
            }
        }

        public static byte[] HashToArray(this FileInfo fi, string hashAlgorithm = FileInfoExtensions.DefaultHashAlgorithm)
        {
            if (fi == null)
            {
                throw new ArgumentNullException("fi");
            }
            if (!fi.Exists)
            {
                throw new ArgumentException("Specified file does not exist");
            }
            using (var algorithm = HashAlgorithm.Create(hashAlgorithm))
            {
                return HashFileAsBytes(algorithm, fi);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so a byte of 10 gives "0a" and a SHA256
        /// digest gives 64 characters.
        /// </summary>
        private static String HashChecked(FileInfo fileInfo, HashAlgorithm algorithm)
        {
            byte[] hashBytes = HashFileAsBytes(algorithm, fileInfo);
            if (hashBytes == null)
            {
                return String.Empty;
            }
            var sb = new StringBuilder();
            Array.ForEach(hashBytes, ((b) =>
            {
                sb.Append(b.ToString("x2"));
            }));
            return sb.ToString();
        }
        private static byte[] HashFileAsBytes(HashAlgorithm algorithm, FileInfo fi)
        {
            // FileAccess.Read with the default share mode opens the file only if no other handle
            // is writing to it, so hashing fails while AcquireLock holds the file.
            using (var stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
            {
                return algorithm.ComputeHash(stream);
            }
        }
    }
}
