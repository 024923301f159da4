/*
 * One metric reading, whose value PluginResourceScheduleState compares with a schedule's
 * threshold.
 */
namespace Aggregator.Agent.Core.Metrics
{
    public class CollectedMetric
    {
        public float Value { get; set; }
    }
}
