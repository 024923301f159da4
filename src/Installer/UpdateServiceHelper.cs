using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Aggregator.Agent.Core.Utilities;
using Aggregator.Agent.Core.Ipc.Client;
using Aggregator.Agent.Core.Ipc.Messages;
using Aggregator.Agent.Core.ComponentModel;
using Newtonsoft.Json;

namespace Aggregator.Agent.Core.Installer {

	/// <summary>
	/// Simple utility object to store record of our update service version and install path, if any.
	/// </summary>
	public class UpdateServiceInfo {

		/// <summary>
		/// Version of the update service, it's null if no version found.
		/// </summary>
		public Version Version {
			get;
			internal set;
		}

		/// <summary>
		/// Installed Path for the update service; it's empty if no path is found.
		/// </summary>
		public string InstallPath {
			get;
			internal set;
		}

		/// <summary>
		/// Quick check accessor for determining whether it's installed or not
		/// </summary>
		/// <returns>True when version/path look valid, false otherwise</returns>
		public bool Installed {
			get {
				return ( null != this.Version && !string.IsNullOrEmpty( this.InstallPath ) );
			}
		}
	}

	/// <summary>
	/// Utility class to manage/control the update service interactions -- this includes things like the
	/// WMI checks as well as the pipe client calls.
	/// </summary>
	/// <remarks>
	/// This was initially inspired by Raven's core/installer/updater.cs -> it's methods may be relevant
	/// in other cases, so they are captured here and made public for UpdateService & agent-core to communicate
	/// </remarks>
	public sealed class UpdateServiceHelper {

		#region Constants

		/// <summary>
		/// Pipe name for the update service (see core.common: updaterServicePipeName)
		/// </summary>
		public const string PipeName = "fm-agent-updater";

		/// <summary>
		/// Service name for the agent service
		/// </summary>
		public const string ServiceName = "ZenvoToAgentUpdateService";

		/// <summary>
		/// Default installation path constant -- this is used across to install the update service into Program Files
		/// </summary>
		public const string UpdateInstallPath = @"c:\Program Files (x86)\ZenvoToUpdater";

		/// <summary>
		/// Name of the updater service binary
		/// </summary>
		private const string UpdateBinary = "Agent.UpdateService.exe";

		#endregion Constants

		#region Version Checks

		/// <summary>
		/// Get the installed version of the update service on the system.  The returned update service
		/// object will not have a version set (null) if no version is detected/found.
		/// </summary>
		/// <returns>UpdateServiceInfo object that contains all info.</returns>
		public UpdateServiceInfo GetInstalledVersion() {
			UpdateServiceInfo retVal = new UpdateServiceInfo();

			// Get the service path from WMI, etc.
			ServiceInfo info = new ServiceInfo() {
				Path = null,
				Status = null
			};

			this.GetServicePath( UpdateServiceHelper.ServiceName, ref info );

			// Get the update path, grab the version from the service (since it's unlikely we
			// would change, if anything, that anyway)
			if ( null == info.Path ) {
				return retVal;
			}

			string serviceVersion = FileVersionInfo.GetVersionInfo( info.Path ).ProductVersion;
			retVal.Version = new Version( serviceVersion );
			retVal.InstallPath = info.Path;

			return retVal;
		}

		/// <summary>
		/// Install the update service if we even need that (it may already exist)
		/// </summary>
		/// <param name="downloadPath">Path we downloaded the package into</param>
		/// <param name="currentService">Info on the currently installed service path</param>
		public void Install( DirectoryInfo downloadPath, UpdateServiceInfo currentService ) {
			// Install the update service
			DirectoryInfo updateInstallPath = new DirectoryInfo( UpdateServiceHelper.UpdateInstallPath );
			if ( !updateInstallPath.Exists ) {
				// We need to create it!
				updateInstallPath.Create();
			}

			// Create a new tempDir for the backup
			string tempDir = System.IO.Path.Combine( downloadPath.Parent.FullName, System.IO.Path.GetRandomFileName() );
			Directory.CreateDirectory( tempDir );

			// Now install the service via the copy mechanism
			VersionUpdate updater = new VersionUpdate( new VersionUpdateOptions() {
				SourceDirectory = downloadPath.FullName,
				DestinationDirectory = updateInstallPath.FullName,
				DirectoryNameExcludes = new string[0],
				BackupDirectory = tempDir
			} );

			if ( !updater.Update( cleanupDest: true ) ) {
				updater.Restore();
				throw new Exception( "Update service files could not be copied" );
			}

			// We've copied it to the install path, just execute the path command and return; this hangs until
			// completion
			this.RunInstallerCommand( "install" );

			// Now we need to start the service and try to get the status back.
			AgentServiceUtil.StartService( UpdateServiceHelper.ServiceName, TimeSpan.FromSeconds( 10.0 ) );
		}

		/// <summary>
		/// Uninstall the agent update service and clean it, if necessary, from the machine that we're on.
		/// </summary>
		/// <param name="removeDirectories">Optional parameter to not only uninstall but also rmdir</param>
		public void Uninstall( bool removeDirectories = false ) {
			// Stop the service, then turn around and just spawn the executable with the uninstall parameter
			AgentServiceUtil.StopService( UpdateServiceHelper.ServiceName, TimeSpan.FromSeconds( 10.0 ), true );

			// Run the process to 'uninstall'
			this.RunInstallerCommand( "uninstall" );
			if ( !AgentServiceUtil.WaitForServiceDelete( UpdateServiceHelper.ServiceName, TimeSpan.FromSeconds( 10.0 ), 1000 ) ) {
				throw new Exception( "Service found installed" );
			}

			// Now remove the whole thing if wanted
			if ( removeDirectories ) {
				Directory.Delete( UpdateServiceHelper.UpdateInstallPath, true );
			}
		}

		/// <summary>
		/// Execute the update method on the UpdateService for download/extract/install of the specified package.
		/// </summary>
		/// <param name="info">Component update package for the agent specified.</param>
		/// <returns>True when the update service acknowledged the update with OK</returns>
		public bool ExecuteUpdate( ComponentUpdateInfo info ) {
			// The updater has done it's thing; spawn the named pipe commands now and wait for the service
			// to respond.
			using ( NamedPipeClient client = new NamedPipeClient( UpdateServiceHelper.PipeName ) ) {
				if ( !client.IsConnected ) {
					/* Something is wrong with the update service, abort */
					return false;
				}

				// Wrap the agent package information into a list
				List<ComponentUpdateInfo> updates = new List<ComponentUpdateInfo>() { info };

				// We have a pipe connection to the update service, tell it to go ahead and update itself.
				IpcMessage updateRequest = new IpcMessage( "update-agent", JsonConvert.SerializeObject( updates ) );
				IpcMessage updateResponse = client.SendReceive( updateRequest );

				// Did we get a proper response? fire off the code that starts/stops/checks the service itself
				return ( updateResponse.ReceiveOk ) && ( "OK" == updateResponse.Payload.ToUpper() );
			}

		}

		/// <summary>
		/// Checking to see if the agent is running
		/// </summary>
		/// <returns>True when the service reports it is running</returns>
		public bool CheckStatus() {
			// Attempt to get the status, retrying up to 10x to give the service a chance to start up
			for ( int retries = 0; retries <= 10; ++retries ) {
				using ( NamedPipeClient client = new NamedPipeClient( UpdateServiceHelper.PipeName ) ) {
					// Issue the service status command over ipc.
					if ( client.IsConnected ) {
						IpcMessage statusCheck = new IpcMessage( "service-status", null );
						IpcMessage statusResponse = client.SendReceive( statusCheck );
						if ( statusResponse.ReceiveOk && "running" == statusResponse.Payload ) {
							// We are done here!
							return true;
						}
					}
				}

				// Sleep and try again
				Thread.Sleep( 1000 );
			}

			// We didn't get success
			return false;
		}

		#endregion Version Checks

		#region Private Helpers

		/// <summary>
		/// Helper function to start/hang/return on the installer command in the provided file, if any
		/// </summary>
		/// <param name="command">install/uninstall</param>
		private void RunInstallerCommand( string command ) {
			// Run the command, if we didn't explicitly do anything skip this.
			DirectoryInfo updaterPath = new DirectoryInfo( System.IO.Path.Combine( UpdateServiceHelper.UpdateInstallPath, "bin" ) );
			if ( !updaterPath.Exists ) {
				throw new ArgumentException( "Updater binary directory is not present" );
			}

			string actualUpdateBinaryPath = System.IO.Path.Combine( updaterPath.FullName, UpdateServiceHelper.UpdateBinary );
			if ( !File.Exists( actualUpdateBinaryPath ) ) {
				throw new ArgumentException( "Updater binary not present" );
			}

			// Create a process and run it as a hang and return
			using ( Process p = new Process() ) {
				p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.CreateNoWindow = true;

				p.StartInfo.FileName = actualUpdateBinaryPath;
				p.StartInfo.Arguments = command;

				p.Start();
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
		}

		/// <summary>
		/// Simple struct to contain the path/status for the service helper method
		/// </summary>
		private struct ServiceInfo {
			internal string Status;
			internal string Path;
		}

		/// <summary>
		/// Get the path under WMI for the service specified (we currently use this to get the service path for the install)
		/// </summary>
		/// <param name="serviceName">Service to get the path for in the form of service name, not the display name</param>
		/// <param name="info">Information, out, on the path and status of that service</param>
		/// <returns>True when the path exists, false otherwise.</returns>
		private bool GetServicePath( string serviceName, ref ServiceInfo info ) {
			if ( string.IsNullOrEmpty( serviceName ) ) {
				throw new ArgumentNullException( serviceName );
			}
			string escapedName = serviceName.Replace( "\\", "\\\\" ).Replace( "'", "\\'" );
			string queryString = string.Format( "select Name, PathName, Status from Win32_Service where Name = '{0}' ", escapedName );
			const string scope = @"root\cimv2";

			ManagementScope theScope = new ManagementScope( string.Format( @"\\{0}\{1}", "localhost", scope ) );
			using ( ManagementObjectSearcher searcher = new ManagementObjectSearcher( theScope, new ObjectQuery( queryString ) ) ) {
				using ( ManagementObjectCollection result = searcher.Get() ) {
					foreach ( ManagementObject service in result ) {
						// The image path's value can have arguments following the binary; so lets be smart about this.  We know it
						// has a .exe inside the payload
						string imagePath = (string)service.GetPropertyValue( "PathName" );
						if ( !string.IsNullOrEmpty( imagePath ) ) {
							int imagePathIndex = imagePath.ToLower().IndexOf( @".exe" );
							if ( -1 != imagePathIndex ) {
								// Found, trim and return
								imagePath = imagePath.Substring( 0, imagePathIndex + ".exe".Length );

								info.Path = imagePath.Replace( "\"", string.Empty );
								info.Status = (string)service.GetPropertyValue( "Status" );

								return true;
							}
						}
					}
				}
			}

			return false;
		}

		#endregion Private Helpers
	}
}
