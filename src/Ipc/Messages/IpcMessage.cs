using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;

namespace Aggregator.Agent.Core.Ipc.Messages {

	/// <summary>
	/// This is a ported object from Raven -> it represents the actual low level
	/// messages we send over the pipe between server and client.
	/// </summary>
	public class IpcMessage {

		#region Constructor

		/// <summary>
		/// Create a new IPC message using utc timestamp and payload; this is
		/// the default constructor from external callers.
		/// </summary>
		/// <param name="command">Command to send</param>
		/// <param name="payload">Payload to send</param>
		public IpcMessage( string command, string payload )
			: this( DateTime.UtcNow, command, payload ) {
		}

		/// <summary>
		/// Create a new IPC message with the specified timestamp and payload; this is
		/// typically used by the read command which pulls these items off the wire.
		/// </summary>
		/// <param name="timestamp">Time this was timestamped</param>
		/// <param name="msg">Message to send</param>
		/// <param name="payload">Payload, if any, to send</param>
		public IpcMessage( DateTime timestamp, string msg, string payload ) {
			this.TimestampUTC = timestamp;
			this.Command = msg;
			this.ChannelError = false;
			this.Payload = payload;
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// Returns a human-readable version of this object; this outputs a
		/// string with the primary information on one line (single CR) suitable
		/// for log dump with AppendLine
		/// </summary>
		/// <returns>String version this object as above</returns>
		public override string ToString() {
			if ( null == this.strRep ) {
				StringBuilder sb = new StringBuilder();

				sb.AppendLine( " IPC Message" );
				sb.AppendFormat( "  Timestamp  -> {0}{1}", this.TimestampUTC.ToString(), Environment.NewLine );
				sb.AppendFormat( "  Command    -> {0}{1}", string.IsNullOrEmpty( this.Command ) ? "<None>" : this.Command, Environment.NewLine );
				sb.AppendFormat( "  Payload    -> {0}{1}", string.IsNullOrEmpty( this.Payload ) ? "<None>" : this.Payload, Environment.NewLine );

				this.strRep = sb.ToString();
			}

			return this.strRep;
		}

		/// <summary>
		/// Read a message object off the channel provided in the parameter
		/// </summary>
		/// <param name="channel">Channel to read from</param>
		/// <returns>Constructed message on success, instance with ChannelError set on fail.</returns>
		public static IpcMessage Read( BasePipeChannel channel ) {
			// Read the whole message; it starts with the ticks field (64 bits)
			byte[] messageBytes = channel.Read();
			if ( null == messageBytes || messageBytes.Length < LongSize + IntSize ) {
				return new IpcMessage( string.Empty, string.Empty ) { ChannelError = true };
			}

			// Setup an offset var for reading
			int offset = 0;
			DateTime timestamp = System.DateTime.FromBinary( BitConverter.ToInt64( messageBytes, offset ) );
			offset += LongSize;

			// Read the message length
			int msgLength = BitConverter.ToInt32( messageBytes, offset );
			offset += IntSize;

			if ( msgLength < 0 || msgLength > messageBytes.Length - offset - IntSize ) {
				return new IpcMessage( string.Empty, string.Empty ) { ChannelError = true };
			}

			string msg = System.Text.Encoding.ASCII.GetString( messageBytes, offset, msgLength );
			offset += msgLength;

			// Get the payload if present; parse out size again and read the bytes -- convert
			// to ascii string and return.
			int payloadLength = BitConverter.ToInt32( messageBytes, offset );
			offset += IntSize;

			if ( payloadLength > messageBytes.Length - offset ) {
				return new IpcMessage( string.Empty, string.Empty ) { ChannelError = true };
			}

			string payload = payloadLength > 0 ? System.Text.Encoding.ASCII.GetString( messageBytes, offset, payloadLength ) : null;

			// Build and return message now
			return new IpcMessage( timestamp, msg, payload );
		}

		/// <summary>
		/// Send the current message on the pipe specified in the parameter.
		/// </summary>
		/// <param name="channel">Channel to send the message on</param>
		/// <returns>True when success, false when failure.</returns>
		public bool Send( BasePipeChannel channel ) {
			List<byte> outMsg = new List<byte>();
			try {
				// Write the timestamp out
				outMsg.AddRange( BitConverter.GetBytes( this.TimestampUTC.Ticks ) );

				// Generate the string bytes for the command
				int commandLength = this.Command.Length;
				outMsg.AddRange( BitConverter.GetBytes( commandLength ) );
				outMsg.AddRange( System.Text.Encoding.ASCII.GetBytes( this.Command ) );

				// Generate the payload length bytes; if there is actual payload send that too
				int payloadLength = string.IsNullOrEmpty( this.Payload ) ? 0 : this.Payload.Length;
				outMsg.AddRange( BitConverter.GetBytes( payloadLength ) );

				if ( payloadLength > 0 ) {
					outMsg.AddRange( System.Text.Encoding.ASCII.GetBytes( this.Payload ) );
				}

				// Write the message
				return channel.Write( outMsg.ToArray() );
			} finally {
				// Clear the msg bytes
				outMsg.Clear();
			}
		}

		#endregion Methods

		#region Properties

		/// <summary>
		/// UTC Timestamp of when this message was created
		/// </summary>
		public DateTime TimestampUTC {
			get;
			private set;
		}

		/// <summary>
		/// Command being sent in this message
		/// </summary>
		public string Command {
			get;
			private set;
		}

		/// <summary>
		/// Payload, if any, within this message
		/// </summary>
		public string Payload {
			get;
			private set;
		}

		/// <summary>
		/// If this message has a channel error then true, if it is ok then false
		/// </summary>
		/// <remarks>
		/// This flag may not always be set (Send commands, for example, skip setting this)
		/// </remarks>
		public bool ChannelError {
			get;
			internal set;
		}

		/// <summary>
		/// Whether the object received OK -- this implies that no channel error occurred AND
		/// the return message was Ack.
		/// </summary>
		public bool ReceiveOk {
			get {
				return !this.ChannelError && IpcMessage.Ack == this.Command;
			}
		}

		#endregion Properties

		#region Constants

		/// <summary>
		/// Size of an integer
		/// </summary>
		private static readonly int IntSize = 4;

		/// <summary>
		/// Size of a long
		/// </summary>
		private static readonly int LongSize = 8;

		/// <summary>
		/// Hello message
		/// </summary>
		public const string Hello = "HELLO";

		/// <summary>
		/// Standard ACK message
		/// </summary>
		public const string Ack = "ACK";

		/// <summary>
		/// Standard NACK message
		/// </summary>
		public const string Nack = "NACK";

		/// <summary>
		/// Bye message
		/// </summary>
		public const string Bye = "BYE";

		#endregion Constants

		#region Members

		/// <summary>
		/// We keep track of a string representation internally to avoid work
		/// when multiple debug builds ask for it (ie, we don't need multiple
		/// copies of a string representation!)
		/// </summary>
		private string strRep;

		#endregion Members
	}
}
