/*
 * An ICMP check schedule that an IIcmpNetworkService is set up from. The contracts name it; its callers fill it.
 */
namespace Aggregator.Agent.Core
{
    public class IcmpNetworkCheckSchedule
    {
    }
}
