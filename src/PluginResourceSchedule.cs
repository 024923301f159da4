/*
 * One monitoring schedule of a plugin resource: its id, the alert rule that
 * PluginResourceScheduleState applies (operator gt, lt, eq or ne, threshold, and how many seconds
 * a breach must last) and its option text, which for event-log schedules is the filter JSON that
 * EventLogQueryCache parses.
 */
namespace Aggregator.Agent.Core
{
    public class PluginResourceSchedule
    {
        public int Id { get; set; }
        public string AlertOperator { get; set; }
        public float AlertValue { get; set; }
        public int? AlertDuration { get; set; }
        public string Option { get; set; }
    }
}
