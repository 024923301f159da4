using System.Runtime.Remoting.Messaging;
using System.Threading;
using Aggregator.Agent.Core.Ipc.Client;
using Aggregator.Agent.Core.Utilities;

namespace Aggregator.Agent.Core.Ipc.Server {
	public class NamedPipeServiceHost {

		#region Members

		/// <summary>
		/// The pipe name this service installs/run on
		/// </summary>
		private readonly string pipeName;

		/// <summary>
		/// Atomic flag stating whether this service is alive.
		/// </summary>
		private readonly AtomicFlag AliveFlag = new AtomicFlag( false );

		#endregion Members

		#region Methods

		/// <summary>
		/// Starts the named pipe service using the default options
		/// </summary>
		public void Start() {
			this.Start( new IpcCommandFactory( typeof( NamedPipeServiceHost ).Assembly ) );
		}

		/// <summary>
		/// Starts the named pipe service with the specified options
		/// </summary>
		public void Start( IpcCommandFactory factory ) {
			// Set the flag that we are alive
			this.Alive = true;

			// Create a service pipe and loop accepting connections
			NamedPipeServer pipe = new NamedPipeServer( this.pipeName );

			try {
				while ( this.Alive ) {
					// Block on connection acceptance and use the channel to spawn a thread
					BasePipeChannel channel = pipe.ConnectClient();
					if ( null != channel ) {
						// Create the session instance and queue it up with the thread pool
						NamedPipeServerSession session = new NamedPipeServerSession( channel );
						ThreadPool.QueueUserWorkItem( ( o ) => session.ComLoop( factory ) );
					}
				}
			} catch {
				// This thread will exit and the service will stop; the exception goes on to the caller, who is
				// responsible for logging record of this somewhere.
				this.Alive = false;
				throw;
			}
		}

		/// <summary>
		/// Shut everything down (this opens a quick connection client to the pipe notifying this service
		/// host to stop accepting connections and then cleans up)
		/// </summary>
		public void Shutdown() {
			this.Alive = false;

			// Send a connection to ourselves that immediately exits (this unblocks the ConnectClient in the loop above
			// as a connect is in fact captured and then closed).
			using ( new NamedPipeClient( this.pipeName ) ) {
			}
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// Whether this instance is alive or not.
		/// </summary>
		public bool Alive {
			get {
				return this.AliveFlag.IsSet;
			}
			private set {
				if ( value ) {
					this.AliveFlag.Set();
				} else {
					this.AliveFlag.Clear();
				}
			}
		}

		#endregion Properties

		#region Constructor

		/// <summary>
		/// Initialize with the specified pipename
		/// </summary>
		/// <param name="pipeName">Name of the pipe to serve on</param>
		public NamedPipeServiceHost( string pipeName ) {
			this.pipeName = pipeName;
		}

		#endregion Constructor
	}
}
