/*
 * Gives server sessions the IIpcCommand lookup by command name; GetItem returning null makes a
 * session reply NACK.
 */
using System.Reflection;
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Utilities;

namespace Aggregator.Agent.Core.Ipc {
	public sealed class IpcCommandFactory : GenericCachingFactory<IIpcCommand> {
		/// <summary>
		/// The parameterless NamedPipeServiceHost.Start passes its own assembly here.
		/// </summary>
		public IpcCommandFactory( Assembly assembly ) {
			this.DiscoverItems( assembly );
		}
	}
}
