using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Aggregator.Agent.Core.Ipc {
	/// <summary>
	/// The kernel32 file calls that the pipe channels use to open, read, write and flush a pipe.
	/// Each sets the last error, read through Marshal.GetLastWin32Error.
	/// </summary>
	internal static class Win32 {

		/// <summary>
		/// Access rights for CreateFile
		/// </summary>
		[Flags]
		internal enum AccessFlags : uint {
			GenericRead = 0x80000000,
			GenericWrite = 0x40000000,
			GenericReadWrite = GenericRead | GenericWrite
		}

		/// <summary>
		/// Sharing modes for CreateFile
		/// </summary>
		[Flags]
		internal enum ShareFlags : uint {
			None = 0
		}

		[DllImport( "kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode )]
		internal static extern SafeFileHandle CreateFile( string fileName, AccessFlags desiredAccess, ShareFlags shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile );

		[DllImport( "kernel32.dll", SetLastError = true )]
		internal static extern bool ReadFile( SafeFileHandle handle, byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped );

		[DllImport( "kernel32.dll", SetLastError = true )]
		internal static extern bool WriteFile( SafeFileHandle handle, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped );

		[DllImport( "kernel32.dll", SetLastError = true )]
		internal static extern bool FlushFileBuffers( SafeFileHandle handle );
	}
}
