using System;

namespace Aggregator.Agent.Core.Ipc.Client {
	/// <summary>
	/// Client-side pipe representation (server will generate it's own representation upon a connection)
	/// </summary>
	/// <remarks>
	/// This was previously "MessagePipe" in IPC land
	/// </remarks>
	internal sealed class ClientPipeChannel : BasePipeChannel {

		/// <summary>
		/// Connect to an existing named pipe
		/// </summary>
		/// <returns>True on success, false on failure</returns>
		public override bool Connect() {
			// If already valid then return true, connection already done
			if ( this.IsConnected ) {
				return true;
			}

			// Call the native win32 method for opening the pipe
			this.PipeHandle = Win32.CreateFile(
				this.PipePath,
				Win32.AccessFlags.GenericReadWrite,
				Win32.ShareFlags.None,
				IntPtr.Zero,
				3,                  // OPEN_EXISTING
				0,                  // ignored since we don't specify we are making the pipe
				IntPtr.Zero );

			// Connected if we had a valid handle open
			return ( this.IsConnected = !this.PipeHandle.IsInvalid );
		}

		/// <summary>
		/// Default constructor for named pipe -- builds a path for the pipe as:
		/// \\.\PIPE\{pipeName}
		/// </summary>
		/// <param name="pipeName">Pipe Name</param>
		public ClientPipeChannel( string pipeName ) : base( pipeName ) {
			// NOP
		}

		/// <summary>
		/// Close our pipe handle
		/// </summary>
		/// <returns>True as there isn't much fail here</returns>
		protected override bool OnDisconnect() {
			this.PipeHandle.Close();
			return true;
		}
	}
}
