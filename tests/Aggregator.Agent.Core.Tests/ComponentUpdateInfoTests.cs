/*
 * Builds ComponentUpdateInfo records from metadata JSON and checks how Check compares a file on
 * disk with the recorded size and hash, and how the metadata-backed properties behave when a key
 * is absent.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Extensions;
using System;
using System.IO;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class ComponentUpdateInfoTests
    {
        /// <summary>
        /// The metadata JSON carries the download url, the expected hash, raw_size in bytes and
        /// SHA256 as the hash algorithm, so passing the real file's length and hash yields a match.
        /// </summary>
        internal static ComponentUpdateInfo InfoFor(long size, string hash, string url = "file:///tmp/agent.zip")
        {
            return new ComponentUpdateInfo
            {
                Name = "agent",
                ComponentVersion = "1.2.3.4",
                MetadataJson = $"{{\"url\":\"{url}\",\"hash\":\"{hash}\",\"raw_size\":{size},\"hash_algorithm\":\"SHA256\"}}"
            };
        }

        [Fact]
        public void CheckComparesSizeThenHash()
        {
            var file = new FileInfo(Path.GetTempFileName());
            File.WriteAllText(file.FullName, "component payload");
            var hash = file.Hash();

            Assert.Equal(ComponentInfoCompareResult.Success, InfoFor(file.Length, hash).Check(file.FullName));
            Assert.Equal(ComponentInfoCompareResult.HashMismatch, InfoFor(file.Length, new string('0', 64)).Check(file.FullName));
            // A wrong size wins over a wrong hash: the hash is never computed.
            Assert.Equal(ComponentInfoCompareResult.FileSizeMismatch, InfoFor(file.Length + 1, new string('0', 64)).Check(file));
            // A path that does not exist gives InvalidTargetFile before size or hash come into
            // play.
            Assert.Equal(ComponentInfoCompareResult.InvalidTargetFile, InfoFor(1, hash).Check(file.FullName + ".missing"));
            Assert.Contains(hash, InfoFor(file.Length, hash).ToString());
            file.Delete();
        }

        [Fact]
        public void MissingMetadataKeyThrows()
        {
            var info = new ComponentUpdateInfo { ComponentVersion = "1.0", MetadataJson = "{\"url\":\"u\"}" };
            Assert.Equal("u", info.DownloadUrl);
            Assert.Null(info.ExtractRoot);
            // Reading Hash without a hash key throws a plain Exception whose message names the
            // key, and ToString, which includes the hash, throws as well.
            var ex = Assert.Throws<Exception>(() => info.Hash);
            Assert.Contains("hash", ex.Message);
            Assert.Throws<Exception>(() => info.ToString());
        }
    }
}
