/*
 * Collects, once per polling cycle, the event records that a set of filters needs, then answers
 * count queries from memory. Callers first pass filters to one of the BuildQueries overloads.
 * Process records each log name, lowercased, with the largest MinutesBack seen for it. The private
 * BuildQueries then reads each log once through EventLogQueryHelper and stores the records in
 * queryTable. Query and GetCount narrow those cached records for each filter without reading the
 * system log again. All windows are measured back from the single creation time, so every filter
 * in a cycle sees the same moment.
 */
namespace Aggregator.Agent.Core.EventLog
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Used to perform EventLog queries locally. Caches information concerning     
    /// REMARK: This class is meant to be used in a single-threaded environment!
    /// </summary>
    public sealed class EventLogQueryCache : IDisposable
    {
        /// <summary>
        /// A dictionary that contains information on the events for a log name. 
        /// </summary>
        private readonly Dictionary<string, List<EventRecord>> queryTable = new Dictionary<string, List<EventRecord>>();

        /// <summary>
        /// Provides information on the number of minutes that should be gathered for a given log.
        /// </summary>
        private readonly Dictionary<string, int> logNamesToCount = new Dictionary<string, int>();

        /// <summary>
        /// The UTC time when this cache was created. Standard plugins currently run at every minute
        /// mark, so we need to keep track of when we create query table 
        /// as a reference.
        /// </summary>
        private readonly DateTime utcCacheCreated;
        /// <summary>
        /// Source of raw records; only the private BuildQueries calls it, once per tracked log.
        /// </summary>
        private readonly EventLogQueryHelper helper;

        /// <summary>
        /// See the <see cref="EventLogQueryCache(EventLogQueryHelper, DateTime)"/>, the UTC event time is by default set to
        /// <see cref="DateTime.UtcNow"/>.
        /// </summary>
        /// <param name="helper"></param>
        public EventLogQueryCache(EventLogQueryHelper helper) : this(helper, DateTime.UtcNow) { }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="helper">An instance of a <see cref="EventLogQueryHelper"/>.</param>
        /// <param name="utcEventTime">The base mark to use when performing queries. This is typically the time that some upstream
        /// component wants to say that events look like reported in this point in time.</param>
        public EventLogQueryCache(EventLogQueryHelper helper, DateTime utcEventTime)
        {
            this.helper = helper;
            // Every time window in this instance is measured back from this fixed instant, so
            // repeated queries in one cycle agree even if the clock moves on.
            this.utcCacheCreated = utcEventTime;
        }

        /// <summary>
        /// Cleans up the caches in the instance.
        /// </summary>
        public void Dispose()
        {
            // Every cached record is disposed before its list is emptied, so records taken from
            // the cache must not be used after this call.
            foreach(string eachLog in queryTable.Keys)
            {
                List<EventRecord> records = queryTable[eachLog];

                // Dispose her properly.
                records.ForEach(each => each.Dispose());
                records.Clear();
            }

            // Clean out our references.
            logNamesToCount.Clear();
        }

        /// <summary>
        /// Parses each schedule's Option with true as the second FromJson argument, unlike the
        /// string overload, then builds the cache for every log those filters name.
        /// </summary>
        public EventLogQueryBuildResult BuildQueries(IEnumerable<PluginResourceSchedule> schedules)
        {
            // Timing starts before parsing, so the reported execution time covers filter parsing
            // as well as log reads.
            DateTime buildStart = DateTime.Now;

            foreach(PluginResourceSchedule each in schedules)
            {
                EventLogFilter filter = EventLogFilter.FromJson(each.Option, true);
                Process(filter);
            }

            return BuildQueries(buildStart);
        }

        /// <summary>
        /// Performs a full build without knowing log names. Most useful when combined with <see cref="Query(EventLogFilter)"/>.
        /// </summary>
        /// <param name="jsonFilters"></param>
        /// <returns></returns>
        public EventLogQueryBuildResult BuildQueries(IEnumerable<string> jsonFilters)
        {
            // Same flow as the schedule overload, but FromJson is called with false as its second
            // argument.
            DateTime startBuild = DateTime.Now;
            foreach (string json in jsonFilters)
            {
                EventLogFilter filter = EventLogFilter.FromJson(json, false);
                Process(filter);
            }

            return BuildQueries(startBuild);
        }

        /// <summary>
        /// Takes filters that are already parsed; null entries are skipped inside Process.
        /// </summary>
        public EventLogQueryBuildResult BuildQueries(IEnumerable<EventLogFilter> filters) {
            DateTime startBuild = DateTime.Now;
            foreach(EventLogFilter each in filters) {
                Process(each);
            }

            return BuildQueries(startBuild);
        }

        /// <summary>
        /// Performs the <see cref="EventLogFilter"/> query using the cache.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public int Query(EventLogFilter filter) {
            int count = 0;
            // Before any build, or when every log came back empty, the table has no keys and every
            // filter counts 0.
            if (queryTable.Keys.Count == 0) {
                return count;
            }

            // The window end is the creation instant converted to local time for the comparison
            // against TimeCreated in GetCount.
            DateTime localNow = this.utcCacheCreated.ToLocalTime();
            foreach(string eachLog in filter.GetLogNames()) {
                // A log that was never built, or that returned no records, yields null and adds
                // nothing, so the sum covers only cached logs.
                int? result = GetCount(eachLog, filter, localNow);
                if (result != null) {
                    count += (int)result;
                }
            }

            return count;
        }

        /// <summary>
        /// Null means the log is not in the cache; 0 means it is cached but has no records.
        /// Example: MinutesBack 5 with localTime 10:00 keeps records created at or after 09:55,
        /// then drops those whose id, provider, description or level do not match.
        /// </summary>
        public int? GetCount(string log, EventLogFilter filter, DateTime localTime) {
            // Process stores keys lowercased, so the log name lookup ignores case.
            string key = log.ToLower();
            IEnumerable<EventRecord> results;
            if (!queryTable.ContainsKey(key)) {
                return null;
            }

            results = queryTable[key];
            if (!results.Any())
            {
                return 0;
            }

            // The cache may hold a longer window than this filter wants, because it was read for
            // the largest MinutesBack of the log; this cut narrows it to the filter's own window.
            DateTime back = localTime.AddMinutes(-filter.MinutesBack);

            // 1st filter set of records based on time back.
            results = results.Where(each => each.TimeCreated >= back);
            
            // ... and then if they provided an event id, let's reject those that don't match.
            if (filter.EventIdentifier.HasValue) {
                results = results.Where(each => each.Id == filter.EventIdentifier.Value);
            }

            if (!String.IsNullOrEmpty(filter.Source)) {
                // Provider names are compared ignoring case under the current culture; a null or
                // empty Source accepts any provider.
                results = results.Where(each => each.ProviderName.Equals(filter.Source, StringComparison.CurrentCultureIgnoreCase));
            }

            if (!String.IsNullOrEmpty(filter.DescriptionRegex)) {
                // The pattern is matched against each record's formatted message. The Where calls
                // run lazily in order, so the message is only formatted for records that passed
                // the earlier checks.
                results = results.Where(each => Regex.Matches(each.FormatDescription(), filter.DescriptionRegex).Count > 0);
            }

            List<byte> levels = filter.GetLevels();
            // Unlike the other criteria, levels are always applied: a record with no Level never
            // counts, and an empty level list rejects every record.
            results = results.Where(each => each.Level != null && levels.Contains(each.Level.Value));
            
            // Count enumerates the chained filters once; nothing above is evaluated before this
            // line.
            return results.Count();
        }

        /// <summary>
        /// All this Process() method does is keep track of logs it's seen (e.g. based on the PluginSchedule)
        /// and keeps track of the maximum 'back' value it has seen for each particular log.
        /// </summary>
        /// <param name="filter"></param>
        private void Process(EventLogFilter filter)
        {
            // A null filter adds no log to the build and does not stop the other filters.
            if (filter == null) {
                return;
            }

            foreach (string log in filter.GetLogNames()) {
                string key = log.ToLower();

                // If we haven't encountered this log before, let's track it.
                if (!logNamesToCount.ContainsKey(key)) {
                    this.logNamesToCount[key] = filter.MinutesBack;
                }
                else {
                    // If we have process it, let's watch out for the maximum
                    // 'back' count.
                    if (logNamesToCount[key] < filter.MinutesBack) {
                        // Example: filters on the same log with MinutesBack 5 and 15 leave 15
                        // here, so one read covers both filters.
                        logNamesToCount[key] = filter.MinutesBack;
                    }
                }
            }
        }

        /// <summary>
        /// Reads each tracked log once and fills queryTable; each public overload calls it after
        /// Process has seen all of its filters.
        /// </summary>
        private EventLogQueryBuildResult BuildQueries(DateTime buildStart) {
            EventLogQueryBuildResult result = new EventLogQueryBuildResult();

            int count = 0;
            foreach (string key in logNamesToCount.Keys) {
                // Example: back 15 with a creation time of 12:00 UTC reads records created from
                // 11:45 UTC onward.
                int back = logNamesToCount[key];

                // Okay it's important we use the 'UtcNow' from this class as that
                // will be the same for the entire polling attempt.
                DateTime utcThen = utcCacheCreated.AddMinutes(-back);

                try {
                    // Copy the data from the system event log into the cache, we'll use this 
                    // to aggregate data later.
                    List<EventRecord> records = helper.GetRecordsFrom(utcThen, key);
                    // Logs with no records are not stored, so GetCount later returns null for them
                    // rather than zero.
                    if (records.Any()) {
                        queryTable[key] = records;
                        count += records.Count;
                    }
                }
                catch (Exception ex)
                {
                    // A failing log is reported and skipped, so the remaining logs are still
                    // cached.
                    result.BuildErrors.Add($"Build query for log {key} caught an exception: {ex.Message}");
                }
            }

            result.ExecutionTime = DateTime.Now.Subtract(buildStart);
            // QueryCount is the total number of records cached across all logs, not the number of
            // logs.
            result.QueryCount = count;

            return result;
        }
    }
}
