namespace Aggregator.Agent.Core.ComponentModel
{
    /// <summary>
    /// Computes an optional metric for a resource and schedule, exposing a category and resource
    /// text keys.
    /// </summary>
    public interface ISyntheticPerfmonMetricHandler
    {
        string Category { get; }
        string[] SyntheticResourceTextkeys { get; }
        float? Collect(PluginResource resource, PluginResourceSchedule schedule);
    }
}
