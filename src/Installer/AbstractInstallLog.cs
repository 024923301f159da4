namespace Aggregator.Agent.Core.Installer {
	/// <summary>
	/// Defines a simple abstract type for us to send stuff to a log; IInstallLog converts
	/// some stuff to this.
	/// </summary>
	public abstract class AbstractInstallLog {

		/// <summary>
		/// Abstract log mechanism
		/// </summary>
		/// <param name="msg">Message to log</param>
		public abstract void Log( string msg );

		/// <summary>
		/// Abstract log with a format string
		/// </summary>
		/// <param name="fmt">Format string</param>
		/// <param name="stuff">Parameters, if any</param>
		public abstract void Log( string fmt, params object[] stuff );
	}
}
