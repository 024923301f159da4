using System;
using System.IO;

namespace Aggregator.Agent.Core.Tests
{
    /// <summary>
    /// A fresh folder under the temp folder, removed on Dispose.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "agent-core-" + System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// A path under the repository root (the test assembly runs from tests/NAME/bin/CONFIG/TFM).
        /// </summary>
        public static string Repo(string relative)
        {
            var bin = System.IO.Path.GetDirectoryName(typeof(TestFolder).Assembly.Location);
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(bin, "../../../../..", relative));
        }

        public string Write(string relative, string text)
        {
            var file = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
