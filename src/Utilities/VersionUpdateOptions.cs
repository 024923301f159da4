/*
 * Settings read by VersionUpdate: three directories that must exist, and exclusion name lists
 * where null means none.
 */
namespace Aggregator.Agent.Core.Utilities
{
    public sealed class VersionUpdateOptions
    {
        public string SourceDirectory { get; set; }
        public string DestinationDirectory { get; set; }
        public string BackupDirectory { get; set; }
        public string [] DirectoryNameExcludes { get; set; }
        public string [] FileNameExcludes { get; set; }
    }
}
