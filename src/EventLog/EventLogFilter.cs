/*
 * Holds one event-log filter read from JSON and turns its loose string settings into the typed
 * values a query needs. FromJson deserializes the filter and, when validating, rejects an event id
 * that is not an integer. GetLogNames expands the log type setting into log names, GetLevels maps
 * severity names to numeric event levels, and MinutesBack and EventIdentifier give the time window
 * and optional event id as numbers. The object keeps no state beyond its deserialized properties,
 * so the members can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.EventLog
{
    public sealed class EventLogFilter
    {
        [JsonProperty("log_type")]
        public String LogType { get; set; }

        [JsonProperty("log_severity")]
        public string[] Severities { get; set; }

        [JsonProperty("log_source")]
        public String Source { get; set; }

        [JsonProperty("filter")]
        public String DescriptionRegex { get; set; }

        [JsonProperty("timescale")]
        public float TimeScale { get; set; }

        [JsonProperty("event_id")]
        public string EventId { get; set; }

        /// <summary>
        /// Convert.ToInt32 rounds half to even, so a TimeScale of 2.5 gives 2 and 3.5 gives 4. NaN,
        /// infinity or a value outside the int range throws, and the catch then falls back to 1.
        /// </summary>
        public int MinutesBack
        {
            get
            {
                try
                {
                    return Convert.ToInt32(TimeScale);
                }
                catch
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Returns null for null input, for JSON that fails to deserialize, and, when validate is
        /// true, for an event id that is neither empty, "none" (any case) nor an integer. With
        /// validate false, any deserialized filter is returned as it is.
        /// </summary>
        public static EventLogFilter FromJson(string filterJson, bool validate=true)
        {
            if (filterJson == null)
                return null;

            try
            {
                var filter = JsonConvert.DeserializeObject<EventLogFilter>(filterJson);
                if (filter == null || !validate)
                    return filter;

                // An empty event id or "none" means no event-id restriction, so it passes
                // validation; EventIdentifier treats these values the same way.
                if (string.IsNullOrEmpty(filter.EventId) || "none".Equals(filter.EventId, StringComparison.InvariantCultureIgnoreCase))
                    return filter;
                
                int eventId;
                return int.TryParse(filter.EventId, out eventId)? filter : null; // invalid
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "both" (exact case) expands to Application and System. A comma-separated value is split,
        /// blank parts are dropped and the rest trimmed, so " Application, ,Security" gives
        /// Application and Security. Any other non-blank value is added untrimmed, and a null or
        /// blank value gives an empty list.
        /// </summary>
        public List<String> GetLogNames()
        {
            var logNames = new List<String>();
            
            if (LogType == "both")
            {
                logNames.Add("Application");
                logNames.Add("System");
            }
            else if (LogType != null && LogType.Contains(","))
            {
                var types = LogType.Split(',');
                foreach (var type in types)
                {
                    if (!String.IsNullOrWhiteSpace(type))
                    {
                        logNames.Add(type.Trim());
                    }
                }
            }
            else if (!String.IsNullOrWhiteSpace(LogType))
            {
                logNames.Add(LogType);
            }
            return logNames;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and the output order is fixed whatever the input
        /// order: ["Information","Error"] gives 2, 4, 0. Unknown names are ignored, and a null
        /// array gives an empty list.
        /// </summary>
        public List<Byte> GetLevels()
        {
            //To avoid conversion issues with Enum,hardcoded the values as per event log Id's
            var levels = new List<Byte>();
            if (Severities == null)
            {
                return levels;
            }

            if (Severities.Contains("Critical"))
            {
                levels.Add(1);
            }
            if (Severities.Contains("Error"))
            {
                levels.Add(2);
            }

            if (Severities.Contains("Warning"))
            {
                levels.Add(3);
            }

            if (Severities.Contains("Information"))
            {
                levels.Add(4);
                // Level 0 is added with Information so that events logged at the always-log level
                // are matched too.
                levels.Add(0);//LogAlways
            }

            return levels;
        }

        /// <summary>
        /// Null means no event-id filter: the id is empty, "none", or does not parse as an int.
        /// </summary>
        public int? EventIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(EventId) || "none".Equals(EventId, StringComparison.InvariantCultureIgnoreCase))
                    return null;
                int eventId;
                return int.TryParse(EventId, out eventId) ? (int?)eventId : null;
            }
        }
    }
}
