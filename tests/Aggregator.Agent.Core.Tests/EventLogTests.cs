/*
 * Writes a handful of entries to a private Mono event log once per test class, then checks
 * EventLogQueryHelper's raw queries and registry source listing and EventLogQueryCache's counts
 * per filter. Every expected count here comes from those entries: three under AgentCoreTests
 * (Error and Warning with id 7, Information with id 8) and two under the source that
 * SetupBranenorSource registers (one Error, one Information). The cache tests build queries before
 * reading counts, and a cache can be anchored at a given time so that each timescale window is
 * measured back from it.
 */
using Aggregator.Agent.Core.EventLog;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    /// <summary>
    /// Mono's own event log in a fresh folder (MONO_EVENTLOG_TYPE=local:FOLDER), filled once for the
    /// tests of this class.
    /// </summary>
    public sealed class EventLogFixture
    {
        public const string Source = "AgentCoreTests";
        public readonly EventLogQueryHelper Helper = new EventLogQueryHelper();

        public EventLogFixture()
        {
            var folder = Path.Combine(Path.GetTempPath(), "agent-eventlog-" + Path.GetRandomFileName());
            // Pointing MONO_EVENTLOG_TYPE at a fresh random folder gives each run an empty log, so
            // the counts below see only these entries; it is set before anything is written.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            Assert.True(Helper.SetupSource(Source));
            Assert.True(Helper.SetupBranenorSource());
            Assert.True(Helper.InsertEntry(Source, "disk 1 full", EventLogEntryType.Error, 7));
            Assert.True(Helper.InsertEntry(Source, "disk 2 full", EventLogEntryType.Warning, 7));
            Assert.True(Helper.InsertEntry(Source, "service started", EventLogEntryType.Information, 8));
            // The event id may be given as text; text that is not a number makes the insert fail
            // and write nothing, so that source holds just two entries.
            Assert.True(Helper.InsertBranenorTestEntry("branenor test", EventLogEntryType.Error, "7"));
            Assert.True(Helper.InsertBranenorTestEntry("branenor info", EventLogEntryType.Information, 9));
            Assert.False(Helper.InsertBranenorTestEntry("not written", EventLogEntryType.Error, "seven"));
        }
    }

    public class EventLogTests : IClassFixture<EventLogFixture>
    {
        private readonly EventLogQueryHelper helper;

        public EventLogTests(EventLogFixture fixture)
        {
            helper = fixture.Helper;
        }

        private static EventLogFilter Filter(string json)
        {
            return EventLogFilter.FromJson(json, false);
        }

        [Fact]
        public void CacheCountsMatchingEventsOncePerCycle()
        {
            // The source is given in lower case yet still matches AgentCoreTests, and event id 7
            // with Error or Warning picks the two disk entries.
            const string errors = "{\"log_type\":\"Application\",\"log_severity\":[\"Error\",\"Warning\"],\"log_source\":\"agentcoretests\",\"timescale\":5,\"event_id\":\"7\"}";
            const string described = "{\"log_type\":\"Application\",\"log_severity\":[\"Error\",\"Warning\",\"Information\"],\"filter\":\"disk \\\\d+ full\",\"timescale\":5}";
            const string info = "{\"log_type\":\"Application\",\"log_severity\":[\"Information\"],\"timescale\":5}";
            const string branenor = "{\"log_type\":\"Application\",\"log_severity\":[\"Error\"],\"log_source\":\"BranenorTesting\",\"timescale\":5}";

            using (var cache = new EventLogQueryCache(helper))
            {
                // An option that is not JSON is skipped without adding a build error.
                var build = cache.BuildQueries(new[] { new PluginResourceSchedule { Option = errors }, new PluginResourceSchedule { Option = "not json" } });
                Assert.Empty(build.BuildErrors);
                Assert.Equal(5, build.QueryCount);
                Assert.Equal(2, cache.Query(Filter(errors)));
                Assert.Equal(2, cache.Query(Filter(described)));
                // Information matches the service started entry and the branenor info entry.
                Assert.Equal(2, cache.Query(Filter(info)));
                Assert.Equal(1, cache.Query(Filter(branenor)));
            }

            using (var cache = new EventLogQueryCache(helper))
            {
                // BuildQueries also accepts the option strings themselves.
                cache.BuildQueries(new[] { errors });
                Assert.Equal(2, cache.Query(Filter(errors)));
            }

            // Measured back from half an hour ahead, a 5-minute window misses what was just written.
            using (var cache = new EventLogQueryCache(helper, DateTime.UtcNow.AddMinutes(30)))
            {
                var wide = Filter(info);
                wide.TimeScale = 60;
                Assert.Equal(5, cache.BuildQueries(new[] { Filter(info), wide }).QueryCount);
                // Because the window ends at the anchor 30 minutes ahead, 5 minutes back starts 25
                // minutes after the entries were written, so nothing counts; 60 minutes back
                // reaches them.
                Assert.Equal(0, cache.Query(Filter(info)));
                Assert.Equal(2, cache.Query(wide));
            }
        }

        [Fact]
        public void CacheRulesForUnbuiltAndFailingLogs()
        {
            using (var cache = new EventLogQueryCache(helper))
            {
                // A query before any build counts 0 rather than failing.
                Assert.Equal(0, cache.Query(Filter("{\"log_type\":\"Application\",\"log_severity\":[\"Error\"]}")));
                var build = cache.BuildQueries(new[] { Filter("{\"log_type\":\"NoSuchLog,Application\",\"log_severity\":[\"Error\"],\"timescale\":5}") });
                Assert.Single(build.BuildErrors);
                // An unknown log in the list adds one build error that names it in lower case,
                // while Application in the same list is still built and its two Error entries are
                // counted.
                Assert.Contains("nosuchlog", build.BuildErrors[0]);
                Assert.Equal(2, cache.Query(Filter("{\"log_type\":\"Application\",\"log_severity\":[\"Error\"],\"timescale\":5}")));
                // GetCount gives null for a log that was never built, and 0 when the filter lists
                // no severities or omits them.
                Assert.Null(cache.GetCount("System", Filter("{\"log_severity\":[\"Error\"]}"), DateTime.Now));
                Assert.Equal(0, cache.GetCount("Application", Filter("{\"log_severity\":[],\"timescale\":5}"), DateTime.Now));
                Assert.Equal(0, cache.GetCount("Application", Filter("{\"timescale\":5}"), DateTime.Now));
            }
        }

        [Fact]
        public void QueriesCountOneProviderByLevelAndId()
        {
            var start = DateTime.UtcNow.AddMinutes(-5);
            var logs = new List<string> { "Application" };
            // Empty level and id lists put no restriction on the query, so all three entries of
            // the source come back; each list narrows the results to any of its values.
            Assert.Equal(3, helper.ExecuteQueries(start, logs, EventLogFixture.Source, new List<string>(), new List<string>()).Count);
            Assert.Equal(1, helper.ExecuteQueries(start, logs, EventLogFixture.Source, new List<string> { "2" }, new List<string> { "7", "8" }).Count);
            Assert.Equal(2, helper.ExecuteQueries(start, logs, EventLogFixture.Source, new List<string> { "2", "3" }, new List<string> { "7" }).Count);
            // A start time in the future leaves nothing to return, and a log that does not exist
            // makes the query throw.
            Assert.Equal(0, helper.ExecuteQueries(DateTime.UtcNow.AddMinutes(5), logs, EventLogFixture.Source, new List<string>(), new List<string>()).Count);
            Assert.Equal(0, helper.TestQuery().Count);
            Assert.ThrowsAny<Exception>(() => helper.ExecuteQueries(start, new List<string> { "NoSuchLog" }, "x", new List<string>(), new List<string>()));
        }

        [Fact]
        public void SourcesAreListedFromTheRegistry()
        {
            const string key = @"SYSTEM\CurrentControlSet\Services\Eventlog";
            var source = "AgentCoreSource" + Guid.NewGuid().ToString("N");
            Registry.LocalMachine.CreateSubKey(key + @"\Application\" + source).Dispose();
            // The Empty log key has no source subkeys, so the listing is expected to cope with a
            // log that has no sources.
            Registry.LocalMachine.CreateSubKey(key + @"\Empty").Dispose();
            try
            {
                // Mono's registry keeps key names in lower case.
                Assert.Contains(helper.FindSourceNamesFromAllLogs(), name => string.Equals(name, source, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                // Both keys are removed even when the assert fails, so later runs do not find
                // them.
                Registry.LocalMachine.DeleteSubKey(key + @"\Application\" + source);
                Registry.LocalMachine.DeleteSubKey(key + @"\Empty");
            }
        }
    }
}
