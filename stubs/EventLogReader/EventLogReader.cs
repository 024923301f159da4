/*
 * Stand-in for System.Diagnostics.Eventing.Reader (EventLogQuery, PathType, EventLogReader,
 * EventRecord), which Mono's runtime lacks. It reads the entries of Mono's own event log (set
 * MONO_EVENTLOG_TYPE=local:FOLDER) through System.Diagnostics.EventLog and applies the XPath forms
 * that EventLogQueryHelper builds: Provider[@Name='..'], TimeCreated[@SystemTime >='..'] and the
 * or-lists of Level=N and EventID=N. Only the members the library calls are here.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored, so a FilePath query is looked up as a log name instead of reading
        /// the file, as the real class would.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
    }

    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message)
        {
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly string message;

        internal EventRecord(EventLogEntry entry)
        {
            Id = (int)entry.InstanceId;
            Level = LevelOf(entry.EntryType);
            LevelDisplayName = entry.EntryType.ToString();
            ProviderName = entry.Source;
            RecordId = entry.Index;
            TimeCreated = entry.TimeGenerated;
            message = entry.Message;
        }

        public int Id { get; }
        public byte? Level { get; }
        public string LevelDisplayName { get; }
        public string ProviderName { get; }
        public long? RecordId { get; }
        public DateTime? TimeCreated { get; }

        public string FormatDescription()
        {
            return message;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Windows levels: Error 2, Warning 3, Information 4; audit entries are LogAlways (0).
        /// </summary>
        private static byte LevelOf(EventLogEntryType type)
        {
            switch (type)
            {
                case EventLogEntryType.Error:
                    return 2;
                case EventLogEntryType.Warning:
                    return 3;
                case EventLogEntryType.Information:
                    return 4;
                default:
                    return 0;
            }
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly IEnumerator<EventRecord> records;

        public EventLogReader(EventLogQuery query)
        {
            var log = EventLog.GetEventLogs().FirstOrDefault(each => string.Equals(each.Log, query.Path, StringComparison.OrdinalIgnoreCase));
            if (log == null)
            {
                throw new EventLogNotFoundException($"The specified channel could not be found: {query.Path}");
            }

            var provider = Regex.Match(query.Query, @"Provider\[@Name='([^']*)'\]");
            var from = Regex.Match(query.Query, @"@SystemTime\s*>=\s*'([^']*)'");
            var levels = Numbers(query.Query, "Level");
            var ids = Numbers(query.Query, "EventID");
            DateTime? fromLocal = from.Success ? ParseSystemTime(from.Groups[1].Value) : (DateTime?)null;

            var entries = log.Entries.Cast<EventLogEntry>().Select(each => new EventRecord(each)).ToList();
            log.Dispose();
            // Query conditions other than the forms matched above are ignored here. Records that
            // Windows would filter out by such conditions still come back.
            records = entries
                .Where(each => !provider.Success || string.Equals(each.ProviderName, provider.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Where(each => fromLocal == null || each.TimeCreated >= fromLocal)
                .Where(each => levels.Count == 0 || levels.Contains(each.Level.Value))
                .Where(each => ids.Count == 0 || ids.Contains(each.Id))
                .GetEnumerator();
        }

        public EventRecord ReadEvent()
        {
            return records.MoveNext() ? records.Current : null;
        }

        public void Dispose()
        {
            records.Dispose();
        }

        private static List<int> Numbers(string query, string key)
        {
            return Regex.Matches(query, key + @"=(\d+)").Cast<Match>().Select(each => int.Parse(each.Groups[1].Value)).ToList();
        }

        /// <summary>
        /// Reads yyyy-MM-ddTHH:mm:ss.fffffff followed by two padding digits and Z (or an offset),
        /// and gives the local time.
        /// </summary>
        private static DateTime ParseSystemTime(string text)
        {
            string zone = text.Length > 29 ? text.Substring(29) : "Z";
            var time = DateTimeOffset.ParseExact(text.Substring(0, 27) + (zone == "Z" ? "+00:00" : zone),
                "yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
            return time.LocalDateTime;
        }
    }
}
