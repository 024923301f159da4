using System.Linq;
using Aggregator.Agent.Core.ComponentModel;

namespace Aggregator.Agent.Core.Ipc.Server {
	/// <summary>
	/// Representation of a named pipe session from a client; it consists of a single
	/// pipe and executes one command at a time.
	/// </summary>
	internal class NamedPipeServerSession {

		private readonly BasePipeChannel channel = null;

		internal void ComLoop( IpcCommandFactory factory ) {
			// Send our hello to the client to start things off
			if ( !this.SendBasic( Messages.IpcMessage.Hello ) ) {
				// Send failed -- this is a pretty cut and dry test...
				this.channel.Dispose();
				return;
			}

			// Read and process logic
			do {
				// Read the command
				Messages.IpcMessage command = Messages.IpcMessage.Read( this.channel );

				// Error handling?
				if ( command.ChannelError || Messages.IpcMessage.Bye == command.Command ) {
					break;
				}

				// Find the command
				IIpcCommand serverCommand = factory.GetItem( command.Command );
				if ( null == serverCommand ) {
					// Failure?
					this.SendBasic( Messages.IpcMessage.Nack );

					// Time to go away
					break;
				}

				// Execute the command and get the payload; a command that throws fails like an unknown one
				string payload;
				try {
					payload = serverCommand.Execute( command.Payload );
				} catch {
					this.SendBasic( Messages.IpcMessage.Nack );
					break;
				}
				Messages.IpcMessage reply = new Messages.IpcMessage( Messages.IpcMessage.Ack, payload );
				reply.Send( this.channel );
			} while ( true );

			// Clean-up the associated channel
			this.channel.Dispose();
		}

		/// <summary>
		/// Initialize with the specified channel
		/// </summary>
		/// <param name="channel">Channel to use to communicate with client</param>
		internal NamedPipeServerSession( BasePipeChannel channel ) {
			this.channel = channel;
		}

		/// <summary>
		/// Helper function to send the most basic of commands without a payload on this channel
		/// </summary>
		/// <param name="command">Command to issue</param>
		/// <returns>True when success, false on error</returns>
		private bool SendBasic( string command ) {
			return new Messages.IpcMessage( command, null ).Send( this.channel );
		}
	}
}
