using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Text;

namespace Aggregator.Agent.Core.Installer {

	/// <summary>
	/// Utility class to read a manifest for properties.  The format for data is:
	/// 
	/// 
	/// [attributes]
	/// token=abc123
	/// customer=cid-number
	/// 
	/// <agent>
	/// </agent>
	/// 
	/// This class will properly parse out the dictionary -> if token does not exist then 
	/// no token attribute exists in this class, if customer is absent then this will not exist
	/// as well in the output dictionary.
	/// </summary>
	public sealed class InstallerManifest {

		#region Properties

		/// <summary>
		/// Manifest file attached to this manifest
		/// </summary>
		public string ManifestFile {
			get;
			private set;
		}

		/// <summary>
		/// Get the property map in this manifest file
		/// </summary>
		public Dictionary<string, string> Properties {
			get {
				return this.manifestProperties;
			}
		}

		#endregion Properties

		/// <summary>
		/// Initialize with the specified manifest file
		/// </summary>
		/// <param name="manifestFile">Path of the manifest file to read</param>
		public InstallerManifest( string manifestFile ) {
			if ( string.IsNullOrEmpty( manifestFile ) ) {
				throw new ArgumentNullException( "manifestFile" );
			}

			if ( !File.Exists( manifestFile ) ) {
				throw new ArgumentException( "File does not exist" );
			}

			this.ManifestFile = manifestFile;
			this.manifestProperties = this.ReadProperties();
		}

		/// <summary>
		/// Helper to load the properties of this file
		/// </summary>
		/// <returns>Dictionary containing attributes</returns>
		private Dictionary<string, string> ReadProperties() {
			// Setup our dictionary
			Dictionary<string, string> retVal = new Dictionary<string, string>();

			// Compound attributes dict
			Dictionary<string, string> attributeDict = null;

			try {
				using ( StreamReader sr = new StreamReader( this.ManifestFile ) ) {
					string data = sr.ReadToEnd().Trim().Replace( "\r", "" );
					string[] lines = data.Split( "\n".ToCharArray() );

					foreach ( string line in lines ) {
						// If this is the start line of the attributes we always need to SPAWN a new dictionary,
						// we should never reuse the previous dictionary as it signifies a NEW compound set
						// of attributes for this agent/server.
						if ( "[attributes]" == line ) {
							attributeDict = new Dictionary<string, string>();
						}

						// Not a control/starter line -- figure out if this is an actual val
						// NOTE: we restrict this to the basics here for now, if we need to
						// send around token[][]= etc. we need to adjust this accordingly as well
						// as this does NOT handle them at all!!!!!!!!
						if ( !string.IsNullOrWhiteSpace( line ) && line.Contains( "=" ) && !Regex.IsMatch( line, "<.*?>" ) ) {
							string[] elements = line.Trim().Split( "=".ToCharArray(), 2 );
							if ( null == attributeDict ) {
								retVal[ elements[ 0 ].Trim() ] = elements[ 1 ].Trim();
							} else {
								attributeDict[ elements[ 0 ].Trim() ] = elements[ 1 ].Trim();
							}
						}
					}

					// Build the JSON formatted attributes object (if present)
					if ( null != attributeDict && attributeDict.Count > 0 ) {
						string strAttributes = JsonConvert.SerializeObject( attributeDict );
						retVal.Add( "attributes", strAttributes );
					}

					// Now see if we have the <agent> construct present -- if we do strip out the tags and add it
					// we're going to parse that out as if it were a 'pure' property element.  Note that for
					// backward compatibility we cannot ever have BOTH an <agent> and properties however it
					// is statistically next to improbable
					StringBuilder agentData = new StringBuilder();

					MatchCollection matches = Regex.Matches( data, "<agent>" );
					if ( matches.Count > 0 ) {
						agentData.Append( "<agent>" );
					}

					foreach ( Match m in matches ) {
						// Get the index, including the <agent> bit
						int startOffset = m.Index + m.Length;

						// Scan to the next match -- if we have one
						Match nextMatch = m.NextMatch();
						if ( nextMatch.Success ) {
							agentData.Append( data.Substring( startOffset, nextMatch.Index - startOffset ) );
						} else {
							agentData.Append( data.Substring( startOffset ) );
						}
					}

					// If we have agent data add it now
					if ( agentData.ToString().Length > 0 ) {
						retVal.Add( "agent", agentData.ToString() );
					}
				}
			} catch ( Exception ) {
				// Uh-oh = CLEAR the dictionary out and return empty
				retVal.Clear();
			}

			return retVal;
		}

		#region Members

		/// <summary>
		/// Internal version of properties -- read-only copy of the internal dictionary below
		/// is maintained.
		/// </summary>
		private readonly Dictionary<string, string> manifestProperties;

		#endregion Members
	}
}
