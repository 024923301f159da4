using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Aggregator.Agent.Core.Ipc.Server {
	/// <summary>
	/// Server side of a named pipe: each ConnectClient creates a new message-mode instance of the
	/// pipe, blocks until a client connects to it and hands it on as a channel.
	/// </summary>
	public class NamedPipeServer {

		#region Interop

		private const uint PipeAccessDuplex = 0x00000003;
		private const uint PipeTypeMessage = 0x00000004;
		private const uint PipeReadModeMessage = 0x00000002;
		private const uint PipeUnlimitedInstances = 255;
		private const uint BufferSize = 4096;

		/// <summary>
		/// Win32 ERROR_PIPE_CONNECTED -- the client connected before ConnectNamedPipe was called
		/// </summary>
		private const int ErrorPipeConnected = 535;

		[DllImport( "kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
		private static extern SafeFileHandle CreateNamedPipe( string name, uint openMode, uint pipeMode, uint maxInstances, uint outBufferSize, uint inBufferSize, uint defaultTimeout, IntPtr securityAttributes );

		[DllImport( "kernel32.dll", SetLastError = true )]
		private static extern bool ConnectNamedPipe( SafeFileHandle pipeHandle, IntPtr overlapped );

		#endregion Interop

		/// <summary>
		/// Path of the pipe (\\.\PIPE\{pipeName})
		/// </summary>
		private readonly string pipePath;

		/// <summary>
		/// Initialize with the specified pipe name
		/// </summary>
		/// <param name="pipeName">Name of the pipe to serve</param>
		public NamedPipeServer( string pipeName ) {
			this.pipePath = @"\\.\PIPE\" + pipeName;
		}

		/// <summary>
		/// Create a pipe instance and block until a client connects to it
		/// </summary>
		/// <returns>Channel for the connected client, or null on failure</returns>
		public BasePipeChannel ConnectClient() {
			SafeFileHandle handle = CreateNamedPipe( this.pipePath, PipeAccessDuplex, PipeTypeMessage | PipeReadModeMessage,
				PipeUnlimitedInstances, BufferSize, BufferSize, 0, IntPtr.Zero );
			if ( handle.IsInvalid ) {
				return null;
			}

			if ( !ConnectNamedPipe( handle, IntPtr.Zero ) && ErrorPipeConnected != Marshal.GetLastWin32Error() ) {
				handle.Close();
				return null;
			}

			return ServerPipeChannel.Make( handle );
		}
	}
}
