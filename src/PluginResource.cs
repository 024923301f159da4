/*
 * A resource that plugins discover and collect metrics for. The contracts name it; its callers fill it.
 */
namespace Aggregator.Agent.Core
{
    public class PluginResource
    {
    }
}
