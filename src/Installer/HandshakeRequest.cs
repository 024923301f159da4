using System;
using System.Linq;
using Aggregator.Agent.Core.AgentCoordination;
using Aggregator.Agent.Core.SystemInfo;

namespace Aggregator.Agent.Core.Installer {
	/// <summary>
	/// Simple request to be sent for secure-registration and inventory-update calls to core.
	/// </summary>
	/// <remarks>
	/// This includes:
	/// 
	/// 1) A list of primary IP addresses for the node sending (for potential IP mismatch); typically the
	///    net0/eth0, etc. values.
	/// 2) The candidate hostname to be installed
	/// 3) A list of candidate URLs to attempt.  If coming via handshake in io-manager this list will also
	///    contain the previous URL, if any.
	/// </remarks>
	public class HandshakeRequest {

		/// <summary>
		/// Array of urls for the coordinator to try.  The coordinator will walk through these urls trying to make
		/// contact.  When the url contacts the coordinator the coordinator can determine if the target URL for handshake is the same
		/// and, if not, redirect us to that url (where we will repeat this exercise).
		/// </summary>
		public string[] RequestUrls {
			get;
			set;
		}

		/// <summary>
		/// Current agent version
		/// </summary>
		public string AgentVersion {
			get;
			set;
		}

		/// <summary>
		/// Hostname of this handshake request.
		/// </summary>
		public string Hostname {
			get;
			private set;
		}

		/// <summary>
		/// Array of IP addresses for this node, minus loopback adapter.
		/// </summary>
		public string[] IPAddresses {
			get;
			private set;
		}

		/// <summary>
		/// Static method to create the hostname/ip address combo under the MachineInfo instance.
		/// </summary>
		/// <remarks>
		/// See MachineInfo:GetCandidates for failure here.
		/// </remarks>
		/// <returns>HandshakeRequest instance</returns>
		/// <exception cref="MachineInfoException">Thrown upon failure to gather IP information</exception>
		public static HandshakeRequest Create( AbstractInstallLog log, string[] randomizedUrls, string agentVersion ) {
			// No failures here -> this gathers IP info for us as well as hostname
			// Note that if this fails the behavior of the upper-layer is the same
			if ( null == hostName ) {
				hostName = MachineInfo.Instance.GetHostName();
				log.Log( "Machine host name: {0}", hostName );
			}

			// No failures here -> this gathers IP info for us as well as hostname
			// Note that if this fails the behavior of the upper-layer is the same
			if ( null == ipAddresses ) {
				IpDiscoverResult foundIpAddresses = MachineInfo.Instance.GetIpAddresses();
				ipAddresses = foundIpAddresses.IPAddresses; // Supplies empty array if no IPs were found

				if ( foundIpAddresses.Found ) {
					log.Log( "Machine host addresses: {0}", string.Join( ",", ipAddresses ) );
				} else {
					log.Log( "HandshakeRequest caught an exception gathering IP addresses: {0}", foundIpAddresses.ErrorMessage );
				}
			}

			return new HandshakeRequest() {
				IPAddresses = ipAddresses,        // See above, either valid answers or empty array for failure.
				Hostname = hostName,              // Same result as above for IP changes...
				RequestUrls = randomizedUrls,
				AgentVersion = agentVersion,
			};
		}

		// Host name storage
		private static string hostName = null;

		// Ip Storage
		private static string[] ipAddresses = null;

	}
}
