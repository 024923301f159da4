/*
 * How JmxServer reads a bean: through the long-running bridge server, or by one JVM run per query.
 */
namespace Aggregator.Agent.Core.Utilities
{
    public enum JmxQueryMode
    {
        Server,
        Jvm
    }
}
