namespace Aggregator.Agent.Core.Plugins
{
    using System.Collections.Generic;

    /// <summary>
    /// Plugin over one resource: discover properties as a dictionary, collect an optional metric
    /// under a schedule, and return string settings.
    /// </summary>
    public interface IPlugin
    {
        Dictionary<string, object> Discover(PluginResource pluginResource);
        float? CollectMetric(PluginResource pluginResource, PluginResourceSchedule schedule);
        Dictionary<string, string> GetConfig(PluginResource pluginResource);
    }
}
