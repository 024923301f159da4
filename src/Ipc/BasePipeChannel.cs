using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Aggregator.Agent.Core.Ipc {
	/// <summary>
	/// Base abstract class that encapsulates a connection pipe.
	/// </summary>
	public abstract class BasePipeChannel : IDisposable {

		/// <summary>
		/// Each message is prepended by its length, which is an int
		/// </summary>
		private static readonly int MessageHeaderSize = Marshal.SizeOf( typeof( int ) );

		/// <summary>
		/// Size of the buffer used for each individual read from the pipe
		/// </summary>
		private const int ReadChunkSize = 4096;

		/// <summary>
		/// Win32 ERROR_MORE_DATA -- a message mode read returned part of a longer message
		/// </summary>
		private const int ErrorMoreData = 234;

		#region Members

		/// <summary>
		/// This is set as the file handle when the connection is made upon connect
		/// </summary>
		protected SafeFileHandle PipeHandle = null;

		/// <summary>
		/// This is the static "path" used to address the pip (this is \\.\PIPE\{someName)
		/// </summary>
		protected readonly string PipePath;

		/// <summary>
		/// This stores if this has been disposed -- we only do this once
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// When writing do we flush (LEGACY)
		/// </summary>
		private readonly bool flushOnWrite = false;

		#endregion Members

		#region Methods

		/// <summary>
		/// Must be overridden to connect to a server and fill in the Connected boolean and PipeHandle
		/// 
		/// The server connection case is obviously different for a client connection
		/// </summary>
		/// <returns>True on successful connection</returns>
		public abstract bool Connect();

		/// <summary>
		/// Virtual method that is called during the dispose of this object.  Implementers should
		/// tell the other side that we're going to close the pipe in this case and also that
		/// any cleanup happens here.
		/// </summary>
		/// <returns>True on success; false implies connection closed.</returns>
		protected abstract bool OnDisconnect();

		/// <summary>
		/// Dispose method that disconnects the channel (only once)
		/// </summary>
		public void Dispose() {
			// Guard against multiple calls to Dispose
			if ( !disposed ) {
				disposed = true;

				// Anything to do when in the connected state?  Let the sub-class do the work.
				if ( IsConnected ) {
					IsConnected = false;
					OnDisconnect();
				}

				// Don't do any more unless we get a finalize
				GC.SuppressFinalize( this );
			}
		}

		/// <summary>
		/// Write data out the pipe
		/// </summary>
		/// <param name="msg">Byte array containing the message to write</param>
		/// <returns>True on success, false otherwise</returns>
		public bool Write( byte[] msg ) {
			// Ensure that we are in a connected state
			if ( PipeHandle.IsInvalid ) {
				return false;
			}

			// NOTE: we are NOT thread-safe for multiple clients
			// If you're using this class, you should know whether you're a server or client connection and
			// honor that contract.
			// Prefix the message length into the buffer
			byte[] msgLenBytes = BitConverter.GetBytes( msg.Length );

			// Write the header
			if ( !OnWrite( msgLenBytes ) ) {
				return false;
			}

			// Write the actual data then; ensure we get all of the data as we tell it to send the whole buffer
			// at once (we don't support partial sends here but it can be added easily)
			return OnWrite( msg );
		}

		/// <summary>
		/// Read data from the connection. THIS IS PURPOSEFULLY BLOCKING as IPC is typically worked with
		/// as such (we don't need non-blocking for this).
		/// </summary>
		/// <returns>If reading data = null when we have a failure; byte[] of data otherwise</returns>
		public byte[] Read() {
			// 1) Read the header bytes
			byte[] messageHeaderBytes = ReadBytes( MessageHeaderSize );

			// If we didn't get bytes return null
			if ( null == messageHeaderBytes || messageHeaderBytes.Length != MessageHeaderSize ) {
				return null;
			}

			// Get the message size an int from the header bytes -- DO NOT include 4 as this does not include the uint message length itself
			int msgSize = BitConverter.ToInt32( messageHeaderBytes, 0 );

			// Read the message based on the size in the header
			return ReadBytes( msgSize );
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// Check for connection post construction
		/// </summary>
		public bool IsConnected {
			get;
			protected set;
		}

		#endregion Properties

		#region Protected Helpers

		/// <summary>
		/// Blocking method to read the specified number of bytes off the stream
		/// </summary>
		/// <param name="count">Required byte count</param>
		/// <returns>null if the read did not get count bytes; otherwise these bytes</returns>
		protected byte[] ReadBytes( int count ) {
			// Ensure that we are connected
			if ( null == PipeHandle || PipeHandle.IsInvalid || count < 0 ) {
				return null;
			}

			// Read from the pipe now; the storage grows with the data that actually arrives
			byte[] buffer = new byte[ Math.Min( count, ReadChunkSize ) ];

			using ( MemoryStream received = new MemoryStream( buffer.Length ) ) {
				bool retVal;
				do {
					int bytesRead = 0;
					int toRead = (int)Math.Min( buffer.Length, count - received.Length );

					// Use the native win32 function instead of a stream
					retVal = Win32.ReadFile( PipeHandle, buffer, toRead, out bytesRead, IntPtr.Zero );
					if ( !retVal ) {
						int errorNum = Marshal.GetLastWin32Error();
						if ( ErrorMoreData != errorNum ) {
							return null;
						}
					}

					// If we did not get all the bytes we asked for, return an error
					if ( bytesRead != toRead ) {
						return null;
					}

					received.Write( buffer, 0, bytesRead );
				} while ( received.Length < count );

				// The message held more data than requested
				if ( !retVal ) {
					return null;
				}

				return received.ToArray();
			}
		}

		#endregion Protected Helpers

		#region Constructor

		/// <summary>
		/// Initialize with the specified pipe name
		/// </summary>
		/// <param name="pipeName">Name of pipe to base the path on</param>
		/// <param name="flushOnWrite">True flushes after a write</param>
		protected BasePipeChannel( string pipeName, bool flushOnWrite ) {
			this.flushOnWrite = flushOnWrite;
			this.PipePath = @"\\.\PIPE\" + pipeName;
		}

		/// <summary>
		/// (NON-LEGACY) Default use of constructor
		/// </summary>
		/// <param name="pipeName">Pipe to connect to</param>
		protected BasePipeChannel( string pipeName ) : this( pipeName, false ) {
		}

		/// <summary>
		/// Default empty constructor
		/// </summary>
		protected BasePipeChannel() {
		}

		#endregion Constructor

		#region Private Helpers

		/// <summary>
		/// Write data out the pipe
		/// </summary>
		/// <param name="buffer">Byte array containing the message to write</param>
		/// <returns>True on success, false otherwise</returns>
		private bool OnWrite( byte[] buffer ) {
			// Write the message
			int bytesWritten = 0;
			bool retVal = Win32.WriteFile( PipeHandle, buffer, buffer.Length, out bytesWritten, IntPtr.Zero );

			if ( !retVal ) {
				return false;
			}

			if ( flushOnWrite ) {
				// Flush the write
				Win32.FlushFileBuffers( PipeHandle );
			}

			// If we wrote the whole buffer then return true
			// All bets are off after writing the header above if we did not get here
			if ( buffer.Length == bytesWritten ) {
				return true;
			}

			return false;
		}

		#endregion Private Helpers
	}
}
