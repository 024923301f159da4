using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Aggregator.Agent.Core.Ipc.Server {
	/// <summary>
	/// Implementation of base class for server connections to pipes; this wrapper
	/// takes an existing handle, calls connect on it and then handles serialization of
	/// messages on that pipe.
	/// </summary>
	public class ServerPipeChannel : BasePipeChannel {

		#region Interop

		/// <summary>
		/// Interop call for disconnecting existing named pipe handle
		/// </summary>
		/// <param name="pipeHandle">Named pipe handle to disconnect</param>
		/// <returns>True when success, false when error.</returns>
		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern bool DisconnectNamedPipe( SafeFileHandle pipeHandle );

		#endregion Interop

		#region Constructor

		/// <summary>
		/// Generate a server pipe channel out of the passed in file handle
		/// </summary>
		/// <param name="handle">Handle from ConnectNamedPipe</param>
		/// <returns>ServerPipe channel that can be read/written against</returns>
		public static ServerPipeChannel Make( SafeFileHandle handle ) {
			return new ServerPipeChannel() {
				PipeHandle = handle,
				IsConnected = !handle.IsInvalid
			};
		}

		/// <summary>
		/// Default empty constructor to satisfy pinvoke
		/// </summary>
		private ServerPipeChannel() {
			// Nothing to do here
		}

		#endregion Constructor

		#region Overrides

		/// <summary>
		/// Override; connect is a client-only call
		/// </summary>
		/// <returns>Throws an exception as this path will never be called</returns>
		public override bool Connect() {
			throw new Exception( "OnConnect called on a server channel!" );
		}

		/// <summary>
		/// Override; flush file buffers, disconnect and close the named pipe
		/// </summary>
		/// <returns>Always true</returns>
		protected override bool OnDisconnect() {
			Win32.FlushFileBuffers( this.PipeHandle );
			ServerPipeChannel.DisconnectNamedPipe( this.PipeHandle );

			this.PipeHandle.Close();
			return true;
		}

		#endregion Overrides
	}
}
