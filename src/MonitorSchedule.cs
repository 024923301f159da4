/*
 * A monitor schedule that an IPythonBridge checks. The contracts name it; its callers fill it.
 */
namespace Aggregator.Agent.Core
{
    public class MonitorSchedule
    {
    }
}
