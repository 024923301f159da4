using System;
using System.Linq;
using Aggregator.Agent.Core.Ipc.Messages;
namespace Aggregator.Agent.Core.Ipc.Client {
	/// <summary>
	/// NamedPipeClient -- this is the client-side implementation that hides the
	/// underlying details of establishing a connection to the server and communicating with
	/// it via IPC messages.
	/// </summary>
	/// <remarks>
	/// This performs its action upon construction to open the client->service connection.  Once this is
	/// created further commands may be issued in a synchronous manner for interaction with the
	/// service process.
	/// </remarks>
	public sealed class NamedPipeClient : IDisposable {

		#region Methods

		/// <summary>
		/// Dispose of this object, sending a quit message to the server to
		/// tell it to go away.
		/// </summary>
		public void Dispose() {
			// Guard against multiple dispose attempts
			if ( !disposed ) {
				this.disposed = true;

				// Send our quit message to the server indicating we are going away
				ByeMessage.SendQuit( this.clientChannel );

				// We are done with it -- completely shut down the service
				this.clientChannel.Dispose();
			}
		}

		/// <summary>
		/// Send the specified IpcMessage and return the response from the server
		/// </summary>
		/// <param name="message">Message to send</param>
		/// <returns>IpcMessage response from server</returns>
		public IpcMessage SendReceive( IpcMessage message ) {
			// Send and receive the command
			if ( !this.IsConnected || !message.Send( this.clientChannel ) ) {
				return new IpcMessage( string.Empty, string.Empty ) { ChannelError = true };
			}

			return IpcMessage.Read( this.clientChannel );
		}

		/// <summary>
		/// Execute the specified command and payload and return the server
		/// response as an IpcMessage.
		/// </summary>
		/// <param name="command">Command to send</param>
		/// <param name="payload">Payload to send (or null)</param>
		/// <returns>IpcMessage response object</returns>
		public IpcMessage ExecuteCommand( string command, string payload ) {
			return this.SendReceive( new IpcMessage( command, payload ) );
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// This is set on the construction of this instance to state
		/// whether we are able to connect to the named pipe (equivalent
		/// to insmod).
		/// </summary>
		public bool IsConnected {
			get;
			private set;
		}

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Create the pipe class and connect to the pipe by creating
		/// the pipe class instance -- if we can't connect then the
		/// interface is useless.
		/// </summary>
		public NamedPipeClient( string pipeName ) {
			// Set that we are not connected at the start
			this.IsConnected = false;

			// Initialize our client connection
			this.clientChannel = new ClientPipeChannel( pipeName );

			if ( this.clientChannel.Connect() ) {
				// See if we got the hello string when we connected, otherwise we are DOA
				IpcMessage helloMsg = IpcMessage.Read( this.clientChannel );
				this.IsConnected = IpcMessage.Hello == helloMsg.Command;
			}
		}

		#endregion Constructor

		#region Members

		/// <summary>
		/// The pipe connected to the service
		/// </summary>
		private readonly BasePipeChannel clientChannel = null;

		/// <summary>
		/// Did we already clean-up things?
		/// </summary>
		private bool disposed = false;

		#endregion Members
	}
}
