/*
 * Builds event-log XPath queries, reads matching records through EventLogReader, creates event
 * sources, writes entries, and lists the sources registered under the event log registry key.
 * GetRecordsFrom gives the cache every record since a UTC instant. ExecuteQueries counts records
 * per log for one provider, with optional level and event id conditions. Every time bound goes
 * through GetFormattedTime, and every read goes through GetRecords, which drains the reader into a
 * list whose records the caller must dispose.
 */
namespace Aggregator.Agent.Core.EventLog
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Eventing.Reader;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    public class EventLogQueryHelper {
        public const string BranenorSource = "BranenorTesting";
        private const string EventLogRegistryKey = @"SYSTEM\CurrentControlSet\Services\Eventlog";

        public EventLogQueryResult TestQuery() {
            DateTime startUtc = DateTime.Today;
            // The start is 11:00 local time today, converted to UTC for the query.
            startUtc = startUtc.AddHours(11);
            startUtc = startUtc.ToUniversalTime();

            var logs     = new List<string>() { "Application" };
            var eventIds = new List<string>() { "1033" };
            var levels   = new List<string>() { "4" };

            return this.ExecuteQueries(startUtc, logs, "MsiInstaller", levels, eventIds);
        }

        public List<EventRecord> GetRecordsFrom(DateTime startUtc, string log) {
            // Only the creation time is constrained here; provider, id, level and text filtering
            // happen later in memory.
            string q  = $"*[System[TimeCreated[@SystemTime >='{this.GetFormattedTime(startUtc)}']]]";
            // PathType.LogName means log names a channel such as Application, not a log file path.
            var query = new EventLogQuery(log, PathType.LogName, q);
            return GetRecords(query);
        }

        /// <summary>
        /// Executes queries and returns a (hopefully useful) dictionary
        /// </summary>
        public EventLogQueryResult ExecuteQueries(DateTime startUtc, List<string> logNames, string provider, List<string> levels, List<string> eventIds)
        {
            // One formatted start time goes into the single query string that every log below
            // shares.
            string formatted = this.GetFormattedTime(startUtc);

            // This query stuff was miserable. Lots of docs scattered through MSDN forums.
            // This is largely based off the example found here:
            // https://msdn.microsoft.com/en-us/library/system.diagnostics.eventing.reader.eventlogquery(v=vs.100).aspx
            StringBuilder builder = new StringBuilder();
            DateTime queryStart = DateTime.Now;

            // Build a query of the form: 
            // *[System[Provider[@Name='MsiInstaller' and TimeCreated[@SystemTime >='2015-09-01T22:21:40.000Z']] and Level=4 or Level=0 and EventID=1033]]
            builder.AppendFormat("*[System[Provider[@Name='{0}'] and TimeCreated[@SystemTime >='{1}']", provider, formatted);
            // Each non-empty list adds a bracketed or-group joined by and, so a record must match
            // one level and one event id. Example: levels 2 and 3 with event id 1033 append and
            // (Level=2 or Level=3) and (EventID=1033).
            this.IncludeOrs(levels, "Level", builder);
            this.IncludeOrs(eventIds, "EventID", builder);
            // Closes the System predicate and the outer bracket opened by the first AppendFormat.
            builder.Append("]]");

            string query = builder.ToString();
            int count = 0;

            // Counts are summed across logs, so the result does not say which log matched.
            foreach(string eachName in logNames) {
                var eventLogQuery = new EventLogQuery(eachName, PathType.LogName, query);
                // GetRecordCount disposes every record it reads, so nothing from this query
                // outlives the call.
                count += GetRecordCount(eventLogQuery);
            }

            // Error is left unset; any exception from the reader reaches the caller instead.
            return new EventLogQueryResult() { Count = count, ExecutionTime = DateTime.Now.Subtract(queryStart) };
        }

        /// <summary>
        /// Performs the equivalent of:
        /// New-EventLog -LogName Application -Source "BranenorTesting"
        /// </summary>
        /// <returns></returns>
        public bool SetupBranenorSource()
        {
            return this.SetupSource(BranenorSource);
        }

        /// <summary>
        /// Returns true when the source already exists or is created on the Application log; any
        /// exception during creation returns false.
        /// </summary>
        public bool SetupSource(string provider) {
            if (EventLog.SourceExists(provider)) {
                return true;
            }

            try {
                EventLog.CreateEventSource(provider, "Application");
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Performs the equivalent of:
        /// Write-EventLog -LogName Application -Category MyApp -Message "Uninstall Failure" -EventId 35
        /// </summary>
        /// <returns></returns>
        public bool InsertBranenorTestEntry(string message, EventLogEntryType type, string eventIdStr) {
            int result;
            // A non-numeric id string writes nothing and returns false.
            if (!int.TryParse(eventIdStr, out result)) {
                return false;
            }

            return this.InsertEntry(BranenorSource, message, type, result);
        }

        public bool InsertBranenorTestEntry(string message, EventLogEntryType type, int eventId) {
            return this.InsertEntry(BranenorSource, message, type, eventId);
        }

        /// <summary>
        /// Convenience method for integration testing.
        /// </summary>
        public bool InsertEntry(string provider, string message, EventLogEntryType type, int eventId)
        {
            // Any exception while opening or writing the log returns false instead of propagating.
            try {
                using (EventLog log = new EventLog("Application")) {
                    log.Source = provider;
                    log.WriteEntry(message, type, eventId);
                }

                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Collects source names as subkeys two levels below the event log key; names that appear
        /// under several logs are kept more than once.
        /// </summary>
        public List<string> FindSourceNamesFromAllLogs() {

            List<string> sources = new List<string>();

            using (var eventLogKey = Registry.LocalMachine.OpenSubKey(EventLogRegistryKey)) {

                var logs = eventLogKey.GetSubKeyNames();

                if (logs == null || logs.Length == 0) {
                    return sources;
                }

                // Each log name is opened again as its own subkey in FindSourceNamesFromLog.
                Array.ForEach(logs, eventLogName => {
                    List<string> logSources = this.FindSourceNamesFromLog(eventLogName);
                    sources.AddRange(logSources);
                });

                return sources;
            }

        }

        /// <summary>
        /// Returns an empty list when the log's key is missing or has no subkeys.
        /// </summary>
        private List<string> FindSourceNamesFromLog(string logName) {

            var names = new List<string>();
            string key = $@"{EventLogRegistryKey}\{logName}";

            using (var eventLogKey = Registry.LocalMachine.OpenSubKey(key)) {
                if (eventLogKey != null && eventLogKey.SubKeyCount > 0) {
                    var sourceNames = eventLogKey.GetSubKeyNames();

                    // It's possible that our installation wasn't fully completed so we have to
                    // take precautions.
                    if (sourceNames != null && sourceNames.Length > 0) {
                        names.AddRange(sourceNames);
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// The digits are taken from the DateTime as given, and K writes Z only when its Kind is
        /// Utc, so callers must pass a UTC value. Example: a UTC time of 13:05:30.25 formats its
        /// time part as 13:05:30.250000000Z.
        /// </summary>
        private string GetFormattedTime(DateTime dtUtc) {
            
            // Needs to be formatted in UTC time. The 'F7' is for maximum seven decimal precision. 
            // The '0' indicates that the character is a literal character.
            // see https://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx for a
            // detailed discussion of the formats. 
            // 
            //   *[System[Provider[@Name='MsiInstaller'] and TimeCreated[@SystemTime >='2015-09-01T22:21:40.000Z']]]
            //   *[System[Provider[@Name='MsiInstaller'] and TimeCreated[@SystemTime >='2015-09-01T22:21:40.0000000Z']]]
            //   *[System[Provider[@Name='MsiInstaller'] and TimeCreated[@SystemTime >='2015-09-01T22:21:40.0000000:00']]]
            //   *[System[Provider[@Name='MsiInstaller'] and TimeCreated[@SystemTime >='2015-10-12T15:39:30.2795130:00']]]
            return dtUtc.ToString(@"yyyy-MM-ddTHH:mm:ss.fffffff00K", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads all matches into memory, lets onRead see each record, then disposes them all and
        /// returns only the count, so onRead must not keep records.
        /// </summary>
        private int GetRecordCount(EventLogQuery query, Action<EventRecord> onRead = null) {

            List<EventRecord> records = this.GetRecords(query);

            if (onRead != null) {
                records.ForEach(each => onRead(each));
            }

            int count = records.Count;
            records.ForEach(each => each.Dispose());

            return count;
        }

        /// <summary>
        /// Drains the reader until ReadEvent returns null, which marks the end of results. The
        /// reader is disposed on exit but the records are not, so the caller must dispose them.
        /// </summary>
        private List<EventRecord> GetRecords(EventLogQuery query) {

            var records = new List<EventRecord>();
            using (EventLogReader eventsReader = new EventLogReader(query)) {
                
                while (true) {
                    EventRecord eventInstance = eventsReader.ReadEvent();

                    // Should just be, if null, or System.Collections.Generics were in play...
                    if (eventInstance == null) {
                        break;
                    }

                    records.Add(eventInstance);
                }
            }

            return records;
        }

        /// <summary>
        /// Values are inserted unquoted; an empty list appends nothing, and one item gives and
        /// (key=item).
        /// </summary>
        private void IncludeOrs(List<string> items, string key, StringBuilder query) {

            if (items.Any()) {
                query.Append(" and (");
                for (int i = 0; i < items.Count; i++) {
                    query.AppendFormat("{0}={1}", key, items[i]);
                    if (i != items.Count - 1) {
                        query.Append(" or ");
                    }
                }
                query.Append(")");
            }
        }

        private void DumpEventRecord(EventRecord record) {
            Console.WriteLine("Event:");
            Console.WriteLine(" ID        {0}", record.Id);
            Console.WriteLine(" Level     {0} ({1})", record.LevelDisplayName, record.Level);
            Console.WriteLine(" Provider  {0}", record.ProviderName);
            Console.WriteLine(" Record id {0}", record.RecordId ?? -2);
        }
    }
}
