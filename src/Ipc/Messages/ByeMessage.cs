namespace Aggregator.Agent.Core.Ipc.Messages {
	public sealed class ByeMessage : IpcMessage {
		/// <summary>
		/// Send the quit message to the pipe specified, as the
		/// client will by design terminate now, there is no
		/// need to wait for Ack.
		/// </summary>
		/// <param name="channel">Channel to send on</param>
		/// <returns>True on success, false otherwise.</returns>
		public static bool SendQuit( BasePipeChannel channel ) {
			return new ByeMessage().Send( channel );
		}

		/// <summary>
		/// Default initializer for this message -- send the command "BYE"
		/// </summary>
		public ByeMessage()
			: base( IpcMessage.Bye, null ) {
		}
	}
}
