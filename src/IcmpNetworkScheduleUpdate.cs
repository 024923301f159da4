/*
 * A set of ICMP schedule changes that an IIcmpNetworkService applies. The contracts name it; its callers fill it.
 */
namespace Aggregator.Agent.Core
{
    public class IcmpNetworkScheduleUpdate
    {
    }
}
