/*
 * Facts about this machine for the handshake: its host name and the addresses of its network
 * interfaces, loopback left out. A failure to read the interfaces is reported in the result, not
 * thrown.
 */
using Aggregator.Agent.Core.AgentCoordination;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Aggregator.Agent.Core.SystemInfo
{
    public sealed class MachineInfo
    {
        private static readonly MachineInfo instance = new MachineInfo();

        private MachineInfo()
        {
        }

        public static MachineInfo Instance
        {
            get { return instance; }
        }

        public string GetHostName()
        {
            return Dns.GetHostName();
        }

        public IpDiscoverResult GetIpAddresses()
        {
            var result = new IpDiscoverResult();
            try
            {
                result.IPAddresses = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(each => each.GetIPProperties().UnicastAddresses)
                    .Select(each => each.Address)
                    .Where(each => !IPAddress.IsLoopback(each))
                    .Select(each => each.ToString())
                    .Distinct()
                    .ToArray();
                result.Found = result.IPAddresses.Length > 0;
                if (!result.Found)
                {
                    result.ErrorMessage = "No IP addresses found";
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }
    }
}
