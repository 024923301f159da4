/*
 * Checks how EventLogFilter is read from schedule option JSON and how it turns log type and
 * severity names into the log names and level numbers that the event-log queries use.
 */
using Aggregator.Agent.Core.EventLog;
using System.Collections.Generic;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class EventLogFilterTests
    {
        [Fact]
        public void FromJsonReadsAllFields()
        {
            var filter = EventLogFilter.FromJson("{\"log_type\":\"Application\",\"log_severity\":[\"Error\",\"Information\"],\"log_source\":\"MyApp\",\"filter\":\"fail.*\",\"timescale\":15,\"event_id\":\"1033\"}");
            Assert.Equal(new List<string> { "Application" }, filter.GetLogNames());
            // Error maps to level 2 and Information to 4, and the test expects a 0 to be added
            // after Information.
            Assert.Equal(new List<byte> { 2, 4, 0 }, filter.GetLevels());
            Assert.Equal("MyApp", filter.Source);
            Assert.Equal("fail.*", filter.DescriptionRegex);
            Assert.Equal(15, filter.MinutesBack);
            Assert.Equal(1033, filter.EventIdentifier);
        }

        [Fact]
        public void FromJsonValidatesTheEventId()
        {
            const string invalid = "{\"log_type\":\"System\",\"event_id\":\"abc\"}";
            // A non-numeric event_id makes FromJson return null unless its second argument is
            // false, in which case the filter is kept without an identifier; NONE also means no
            // identifier, and bad JSON or null input gives null.
            Assert.Null(EventLogFilter.FromJson(invalid));
            var unchecked_ = EventLogFilter.FromJson(invalid, false);
            Assert.NotNull(unchecked_);
            Assert.Null(unchecked_.EventIdentifier);
            Assert.Null(EventLogFilter.FromJson("{\"event_id\":\"NONE\"}").EventIdentifier);
            Assert.Null(EventLogFilter.FromJson("not json"));
            Assert.Null(EventLogFilter.FromJson(null));
        }

        [Fact]
        public void LogTypesAndLevels()
        {
            Assert.Equal(new List<string> { "Application", "System" }, new EventLogFilter { LogType = "both" }.GetLogNames());
            // Log types are split on commas and trimmed, with blank parts dropped; both expands to
            // Application and System, and Verbose maps to no level.
            Assert.Equal(new List<string> { "Application", "Setup" }, new EventLogFilter { LogType = "Application, ,Setup " }.GetLogNames());
            Assert.Empty(new EventLogFilter { LogType = " " }.GetLogNames());
            Assert.Equal(new List<byte> { 1, 3 }, new EventLogFilter { Severities = new[] { "Critical", "Warning", "Verbose" } }.GetLevels());
        }
    }
}
