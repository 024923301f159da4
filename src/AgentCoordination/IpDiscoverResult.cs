/*
 * What MachineInfo.GetIpAddresses found: the addresses (an empty array when none), whether any
 * were found, and the error text when the search failed.
 */
namespace Aggregator.Agent.Core.AgentCoordination
{
    public sealed class IpDiscoverResult
    {
        public string[] IPAddresses { get; internal set; } = new string[0];
        public bool Found { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }
}
