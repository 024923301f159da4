/*
 * Tests the core utilities: URL normalization, VersionUpdate, file hashing and locking, FileCache,
 * AgentLogScraper, the two queues, IpcCommandFactory and typed settings. The three command classes
 * exist so that IpcCommandFactory, scanning this test assembly, finds two commands with one key
 * and one with an empty key. Each file test works in its own TestFolder, removed on dispose.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.ComponentModel.Attributes;
using Aggregator.Agent.Core.Extensions;
using Aggregator.Agent.Core.Ipc;
using Aggregator.Agent.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    /// <summary>
    /// Returns its payload unchanged, so the factory test can tell it from SecondEchoCommand, which
    /// shares its "echo" key.
    /// </summary>
    public class EchoCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "echo";
        public string Execute(string payload = null) => payload;
    }

    /// <summary>
    /// Shares the "echo" key; its "second" reply would show if the factory kept this type instead
    /// of EchoCommand.
    /// </summary>
    public class SecondEchoCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "echo";
        public string Execute(string payload = null) => "second";
    }

    /// <summary>
    /// Its empty key makes the factory skip it, so GetItem("") returns null and Foreach never
    /// visits it.
    /// </summary>
    public class UnkeyedCommand : IIpcCommand
    {
        [CacheKey]
        public string Command => "";
        public string Execute(string payload = null) => "never";
    }

    public class UtilitiesTests
    {
        [Fact]
        public void UrlsGetSchemeAndVersion()
        {
            // With no scheme, port 12345 gets http and the default path /v2.
            Assert.Equal("http://127.0.0.1:12345/v2", UrlHelper.Transform("127.0.0.1:12345/v2"));
            // Surrounding spaces are trimmed and a lone trailing slash becomes /v2.
            Assert.Equal("http://192.168.1.1:4567/v2", UrlHelper.Transform(" 192.168.1.1:4567/ "));
            // Ports 8443 and 443 get https; the host is lower-cased.
            Assert.Equal("https://192.168.1.2:8443/v2", UrlHelper.Transform("192.168.1.2:8443/v2"));
            Assert.Equal("https://agg.example.com:443/v2", UrlHelper.Transform("AGG.example.com:443"));
            // With no port the scheme is https, and the second argument replaces the default path.
            Assert.Equal("https://agg.example.com/v3", UrlHelper.Transform("agg.example.com", "/v3"));
            // An explicit scheme is kept and lower-cased; port 8080 gets http.
            Assert.Equal("http://agg.example.com/v1", UrlHelper.Transform("HTTP://agg.example.com/v1"));
            Assert.Equal("http://vhost.example.com:8080/v2", UrlHelper.Transform("vhost.example.com:8080"));
            // Randomize returns the transformed URLs in random order, so they are sorted before
            // comparing.
            var randomized = UrlHelper.Randomize(new[] { "a.example.com", "b.example.com:80" });
            Assert.Equal(new[] { "http://b.example.com:80/v2", "https://a.example.com/v2" }, randomized.OrderBy(u => u).ToArray());
        }

        [Fact]
        public void VersionUpdateBacksUpCleansAndRestores()
        {
            using (var folder = new TestFolder())
            {
                // The source has a changed app.dll, an identical same.txt and an excluded skip
                // folder; the destination adds stale.txt, an excluded local.config and
                // skip/kept.txt.
                folder.Write("src/bin/app.dll", "new app");
                folder.Write("src/bin/same.txt", "same");
                folder.Write("src/skip/ignored.txt", "excluded");
                folder.Write("dest/bin/app.dll", "old app");
                folder.Write("dest/bin/same.txt", "same");
                folder.Write("dest/bin/stale.txt", "stale");
                folder.Write("dest/bin/local.config", "local");
                folder.Write("dest/skip/kept.txt", "local");
                Directory.CreateDirectory(Path.Combine(folder.Path, "backup"));
                var update = new VersionUpdate(new VersionUpdateOptions
                {
                    SourceDirectory = Path.Combine(folder.Path, "src"),
                    DestinationDirectory = Path.Combine(folder.Path, "dest"),
                    BackupDirectory = Path.Combine(folder.Path, "backup"),
                    DirectoryNameExcludes = new[] { "skip" },
                    FileNameExcludes = new[] { "local.config" }
                });

                // Update copies changed files, deletes files that the source lacks, leaves
                // excluded folders and file names alone, and backs up only the files it
                // overwrites, so same.txt gets no backup.
                Assert.True(update.Update());
                string dest = Path.Combine(folder.Path, "dest");
                Assert.Equal("new app", File.ReadAllText(Path.Combine(dest, "bin/app.dll")));
                Assert.False(File.Exists(Path.Combine(dest, "bin/stale.txt")));
                Assert.False(File.Exists(Path.Combine(dest, "skip/ignored.txt")));
                Assert.True(File.Exists(Path.Combine(dest, "skip/kept.txt")));
                Assert.True(File.Exists(Path.Combine(dest, "bin/local.config")));
                Assert.Equal("old app", File.ReadAllText(Path.Combine(folder.Path, "backup/bin/app.dll")));
                Assert.False(File.Exists(Path.Combine(folder.Path, "backup/bin/same.txt")));

                // Restore copies the backed-up app.dll back over the new one.
                Assert.True(update.Restore());
                Assert.Equal("old app", File.ReadAllText(Path.Combine(dest, "bin/app.dll")));

                // A backup that cannot be written leaves the old file in place.
                folder.Write("blocked/bin", "a file where the backup wants a folder");
                // A file named bin stands where the backup needs a folder, so the backup fails and
                // Update returns false before touching the destination.
                Assert.False(new VersionUpdate(new VersionUpdateOptions { SourceDirectory = Path.Combine(folder.Path, "src"), DestinationDirectory = dest, BackupDirectory = Path.Combine(folder.Path, "blocked") }).Update());
                Assert.Equal("old app", File.ReadAllText(Path.Combine(dest, "bin/app.dll")));

                folder.Write("dest/bin/extra.txt", "kept");
                // With false, files missing from the source are kept.
                Assert.True(update.Update(false));
                Assert.True(File.Exists(Path.Combine(dest, "bin/extra.txt")));
                // Options with no destination raise ArgumentException in the constructor.
                Assert.Throws<ArgumentException>(() => new VersionUpdate(new VersionUpdateOptions { SourceDirectory = folder.Path }));
            }
        }

        [Fact]
        public void FileHelpersHashCompareValidateDeleteAndLock()
        {
            using (var folder = new TestFolder())
            {
                var a = new FileInfo(folder.Write("a.txt", "abc"));
                var b = new FileInfo(folder.Write("b.txt", "abc"));
                var c = new FileInfo(folder.Write("c.txt", "abd"));
                // The default Hash is lower-case hex; Validate with SHA256 accepts the same value
                // in upper case, so the compare ignores case.
                Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", a.Hash());
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", a.Hash("MD5"));
                Assert.True(a.HashCompare(b));
                Assert.False(a.HashCompare(c));
                Assert.True(a.Validate("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", "SHA256"));
                Assert.False(c.Validate(a.Hash(), "SHA256"));
                // An empty expected hash raises ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => a.Validate("", "SHA256"));

                // While the first lock is held, a second attempt with argument 1 returns null
                // instead of a lock.
                using (var locked = a.AcquireLock())
                {
                    Assert.NotNull(locked);
                    Assert.Null(new FileInfo(a.FullName).AcquireLock(1));
                }

                // SafeDelete returns true when it deletes a file and also when the file is already
                // gone.
                Assert.True(c.SafeDelete());
                Assert.False(File.Exists(c.FullName));
                Assert.True(new FileInfo(c.FullName).SafeDelete());
                // Hashing a missing file raises ArgumentException.
                Assert.Throws<ArgumentException>(() => new FileInfo(c.FullName).Hash());
            }
        }

        [Fact]
        public void FileCacheReportsNewThenChangedFiles()
        {
            using (var folder = new TestFolder())
            {
                var watched = Path.Combine(folder.Path, "watched");
                // The watched folder does not exist yet; Initialize creates it, since the next
                // lines write into it, and reports nothing.
                var cache = new FileCache(watched, new[] { ".json" });
                Assert.Empty(cache.Initialize());
                // The extension filter ignores case: one.JSON is tracked, two.txt is not.
                File.WriteAllText(Path.Combine(watched, "one.JSON"), "{}");
                File.WriteAllText(Path.Combine(watched, "two.txt"), "x");

                // The first scan reports the new file once; a second scan with no change reports
                // nothing.
                var first = cache.ScanForChanges().Single();
                Assert.Equal(FileChangeReason.FileNew, first.Reason);
                Assert.Equal(Path.Combine(watched, "one.JSON"), first.FileName);
                Assert.Empty(cache.ScanForChanges());

                File.WriteAllText(Path.Combine(watched, "one.JSON"), "{\"a\":1}");
                // Rewriting the file is reported as ContentChange, and the cache still holds one
                // file.
                Assert.Equal(FileChangeReason.ContentChange, cache.ScanForChanges().Single().Reason);
                Assert.Single(cache.GetFiles());
            }
        }

        [Fact]
        public void AgentLogsGiveStatistics()
        {
            using (var folder = new TestFolder())
            {
                // Lines take the form bracketed timestamp, source, message; elapsed times use a
                // decimal comma. agent.log.1 holds the earlier lines.
                folder.Write("agent.log.1",
                    "[2026-12-01 10:00:00,000],agent.log:1,Start Branenor agent\n" +
                    "[2026-12-01 10:00:01,000],agent.log:2,Performing metrics collection\n" +
                    "[2026-12-01 10:00:02,000],agent.log:3,Metrics collection finished - 40 metrics (100,0 ms)\n" +
                    "[2026-12-01 10:00:05,000],agent.log:4,Performing sync\n");
                folder.Write("agent.log",
                    "[2026-12-01 10:01:01,000],agent.log:5,Performing metrics collection\n" +
                    "[2026-12-01 10:01:02,000],agent.log:6,Metrics collection finished - 60 metrics (300,0 ms)\n" +
                    "[2026-12-01 10:01:03,000],agent.log:7,Collection not run\n" +
                    "[2026-12-01 10:01:50,000],agent.log:8,Performing sync\n" +
                    "[2026-12-01 10:01:51,000],agent.log:9,Sync complete (50,0 ms)\n" +
                    "[2026-12-01 10:02:00,000],agent.log:10,Call to /sync resulted in an error\n");
                // other.log does not belong to the agent log set; its earlier start line would
                // otherwise move FirstLogTime and add a restart.
                folder.Write("other.log", "[2026-12-01 09:00:00,000],x,Start Branenor agent\n");

                using (var stats = new AgentLogScraper().Scrape(new DirectoryInfo(folder.Path)))
                {
                    Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), stats.FirstLogTime);
                    Assert.Equal(new DateTime(2026, 12, 1, 10, 2, 0), stats.LastLogTime);
                    // One start line gives one restart; the collection times 100 and 300 come from
                    // the bracketed milliseconds.
                    Assert.Equal(1, stats.Restarts);
                    Assert.Equal(new[] { 100.0, 300.0 }, stats.Collections.Times);
                    Assert.Equal(new[] { 40, 60 }, stats.Collections.Count);
                    // The two collection starts are one minute apart, giving one period;
                    // "Collection not run" counts as one failure.
                    Assert.Equal(new[] { TimeSpan.FromMinutes(1).Ticks }, stats.Collections.Periods);
                    Assert.Equal(1, stats.Collections.Failures);
                    // The sync starts are 5 s past one minute and 50 s past the next, so the one
                    // period is 105 s; the /sync error line is the one failure.
                    Assert.Equal(new[] { TimeSpan.FromSeconds(105).Ticks }, stats.Sync.Periods);
                    Assert.Equal(1, stats.Sync.Failures);

                    var output = new StringWriter();
                    var console = Console.Out;
                    // Dump writes to Console, so output is captured and the old writer restored in
                    // the finally block.
                    Console.SetOut(output);
                    try { stats.Dump(); } finally { Console.SetOut(console); }
                    Assert.Contains("Expected 2 collections; found 1", output.ToString());
                    // 40 and 60 metrics average to 50.00, and 105 s prints as 00:01:45.
                    Assert.Contains("Avg collection count = 50.00", output.ToString());
                    Assert.Contains("Avg sync period = 00:01:45", output.ToString());
                }

                // Elapsed times read the same under a culture whose decimal separator is a comma.
                var culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    // Scraping one file starts from its own first line and sees no restart.
                    var single = new AgentLogScraper().Scrape(new FileInfo(Path.Combine(folder.Path, "agent.log")));
                    Assert.Equal(new DateTime(2026, 12, 1, 10, 1, 1), single.FirstLogTime);
                    Assert.Equal(0, single.Restarts);
                    Assert.Equal(new[] { 300.0 }, single.Collections.Times);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                // A log that opens with an untimed line and holds no collections or syncs.
                using (var stats = new AgentLogScraper().Scrape(new FileInfo(folder.Write("plain.log", "   at Agent.Main()\n[2026-12-01 11:00:00,000],x,Start Branenor agent\n"))))
                {
                    // The untimed first line is skipped, so the first time comes from the next
                    // line; Dump runs without collections or syncs.
                    Assert.Equal(new DateTime(2026, 12, 1, 11, 0, 0), stats.FirstLogTime);
                    stats.Dump();
                }
            }
        }

        [Fact]
        public void BlockingQueueHandsOutWhatWasQueuedBeforeShutdown()
        {
            // Capacity 2: the third Enqueue blocks until the Dequeue below frees a slot.
            var queue = new BlockingQueue<int>(2);
            Assert.True(queue.Enqueue(1));
            Assert.True(queue.Enqueue(2));
            var third = new Thread(() => queue.Enqueue(3));
            third.Start();
            Assert.Equal(DequeueResult.ItemFound, queue.Dequeue(out int item));
            Assert.Equal(1, item);
            // Joining ensures 3 is queued before Shutdown.
            third.Join();
            queue.Shutdown();
            // After Shutdown Enqueue returns false, yet items already queued are still handed out
            // before Dequeue reports Shutdown.
            Assert.False(queue.Enqueue(4));
            Assert.Equal(DequeueResult.ItemFound, queue.Dequeue(out item));
            Assert.Equal(2, item);
            Assert.Equal(DequeueResult.ItemFound, queue.Dequeue(out item));
            Assert.Equal(3, item);
            Assert.Equal(DequeueResult.Shutdown, queue.Dequeue(out item));
        }

        [Fact]
        public void BlockingQueueShutdownWakesAWaitingConsumer()
        {
            var queue = new BlockingQueue<string>();
            // Starts as ItemFound so the assertion shows that the consumer thread wrote its
            // result.
            DequeueResult result = DequeueResult.ItemFound;
            var consumer = new Thread(() => result = queue.Dequeue(out string unused));
            consumer.Start();
            Thread.Sleep(100);
            // The consumer is blocked on an empty queue; Shutdown must wake it within the 5 s
            // join.
            queue.Shutdown();
            Assert.True(consumer.Join(5000));
            Assert.Equal(DequeueResult.Shutdown, result);
        }

        [Fact]
        public void SynchronizedQueueIsFirstInFirstOut()
        {
            var queue = new SynchronizedQueue<string>();
            Assert.False(queue.HasItems);
            // Dequeue on an empty queue returns null.
            Assert.Null(queue.Dequeue());
            queue.Enqueue("a");
            queue.Enqueue("b");
            Assert.True(queue.HasItems);
            Assert.Equal("a", queue.Dequeue());
            Assert.Equal("b", queue.Dequeue());
        }

        [Fact]
        public void FactoryFindsKeyedTypesKeepingTheFirst()
        {
            var factory = new IpcCommandFactory(typeof(UtilitiesTests).Assembly);
            // The echo command returns its payload, so the factory kept EchoCommand rather than
            // SecondEchoCommand.
            Assert.Equal("payload", factory.GetItem("echo").Execute("payload"));
            Assert.Null(factory.GetItem(""));
            Assert.Null(factory.GetItem("missing"));
            var seen = new List<string>();
            // Foreach visits ItemCount commands, none with an empty key.
            factory.Foreach(each => seen.Add(each.Command));
            Assert.Equal(factory.ItemCount, seen.Count);
            Assert.DoesNotContain("", seen);
        }

        private enum Color { Red, Green }

        [Fact]
        public void SettingsAreTyped()
        {
            var settings = new Dictionary<string, string> { { "port", "9010" }, { "on", "true" }, { "mode", "GREEN" }, { "bad", "x" }, { "empty", "" } };
            // Get parses the stored text into the requested type; enum names match ignoring case.
            Assert.Equal(9010, settings.Get<int>("port"));
            Assert.True(settings.Get("on", false));
            Assert.Equal(Color.Green, settings.Get("mode", Color.Red));
            // Unparsable, empty and absent values all return the given default; Get<string> on an
            // absent key returns null.
            Assert.Equal(5, settings.Get("bad", 5));
            Assert.Equal(6, settings.Get("empty", 6));
            Assert.Equal(7, settings.Get("absent", 7));
            Assert.Null(settings.Get<string>("absent"));
            // An unknown name returns the default instead of throwing.
            Assert.Equal(Color.Red, Enum<Color>.ParseIgnoringCase("blue", Color.Red));
        }
    }
}
