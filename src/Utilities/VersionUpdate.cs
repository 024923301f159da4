using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Aggregator.Agent.Core.Extensions;

namespace Aggregator.Agent.Core.Utilities
{
    /// <summary>
    /// This is what responsible for upgrade 
    /// </summary>
    public class VersionUpdate
    {
        readonly string[] directoryNameExcludes;
        readonly string[] fileNameExcludes;

        readonly DirectoryInfo source;
        readonly DirectoryInfo destination;
        readonly DirectoryInfo backup;

        /// <summary>
        /// Upgrades dest directory with the source one. Source and dest directories contain the same layout of nested directories. 
        /// </summary>
        public VersionUpdate (VersionUpdateOptions options)
        {
            source = Validate(options.SourceDirectory);
            destination = Validate(options.DestinationDirectory);
            backup = Validate(options.BackupDirectory);
            directoryNameExcludes = options.DirectoryNameExcludes == null ? new string [0]: options.DirectoryNameExcludes;
            fileNameExcludes = options.FileNameExcludes == null ? new string [0] : options.FileNameExcludes;
        }

        /// <summary>
        /// Performs the update. If cleanup is false, previous versions are left and the update operation is much faster. 
        /// </summary>
        /// <param name="cleanupDest"></param>
        /// <returns></returns>
        public bool Update (bool cleanupDest=true)
        {
            CopyOptions options = CopyOptions.Backup;

            if (cleanupDest)
            {
                options |= CopyOptions.CleanOldDestFiles;
            }

            return OnCopy(source, destination, options);
        }

        /// <summary>
        /// Restores destination directory back from backup
        /// </summary>
        /// <returns></returns>
        public bool Restore()
        {
            int errorCounter = 0;

            // restore backup
            foreach (var each in backup.GetFileSystemInfos("*", SearchOption.AllDirectories).Where (f => !f.Attributes.HasFlag(FileAttributes.Directory)))
            {
                var relative = each.FullName.Remove (0, backup.FullName.Length + 1);
                var dest = Path.Combine(destination.FullName, relative);

                if (!OnCopy(each.FullName, dest))
                {
                    errorCounter++;
                }

                if (errorCounter > 0)
                {
                    break;
                }
            }
            
            return errorCounter == 0;
        }
        /// <summary>
        /// Performs actual copy.  Algorithm does the following:
        /// 1. Creates destination directories
        /// 2. Iterates all files in source and for each file 
        /// 2.1 if destination file does not exist - copy
        /// 2.2 if destination file exists: 
        /// -   if destination file has changed (compare SHA256)
        /// -   if requested - backup old file
        /// -   copy source file
        /// 3 Remove destination files that don't have source counterparts (if "clean" option is requested). This is driven by difference between source and dest file name lists. 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="options"></param>
        bool OnCopy (DirectoryInfo source, DirectoryInfo destination, CopyOptions options)
        {
            int failures = 0;
            // get all files with nested directories in source and destination

            var sourceAll = source.GetFileSystemInfos("*", SearchOption.AllDirectories);
            var destinationAll = destination.GetFileSystemInfos("*", SearchOption.AllDirectories);

            // pass one: iterate source entries
            foreach (var each in sourceAll)
            {
                if (each.Attributes.HasFlag(FileAttributes.Directory))
                {
                    Directory.CreateDirectory(Path.Combine(destination.FullName, each.FullName.Remove(0, source.FullName.Length + 1)));
                }
                else
                {
                    var currentFile = each as FileInfo;

                    if (currentFile == null)
                    {
                        // not a file, how can it be?
                        continue;
                    }

                    var sourceFile = each.FullName.Remove(0, source.FullName.Length + 1);

                    if (IsExcluded(sourceFile))
                    {
                        // this is excluded
                        continue;
                    }

                    var destFile = Path.Combine(destination.FullName, sourceFile);

                    if (!File.Exists(destFile))
                    {
                        if (!OnCopy(each.FullName, destFile))
                        {
                            failures++;
                        }
                    }
                    else if (!Compare(each.FullName, destFile))
                    {
                        // destination file does exist and is outdated
                        if (options.HasFlag (CopyOptions.Backup))
                        {
                            // backup old file
                            var backupFile = Path.Combine(backup.FullName, sourceFile);

                            if (!OnCopy(destFile, backupFile))
                            {
                                // without a backup the old file is not overwritten
                                failures++;
                                break;
                            }
                        }
                        // overwrite
                        if (!OnCopy(each.FullName, destFile))
                        {
                            failures++;
                        }
                    }

                    if (failures > 0)
                    {
                        break;
                    }
                }
            }
            
            // check results. Report errors if any. 
            if (failures != 0)
            {
                return false;
            }

            if (!options.HasFlag(CopyOptions.CleanOldDestFiles))
            {
                return true;
            }

            // compose file names for source (without root) - this will help identifying items that should be removed in the destination
            // skip directories
            var sourceFilesOnly = sourceAll.Where(s=>!s.Attributes.HasFlag(FileAttributes.Directory)).Select(each => each.FullName.Remove(0, source.FullName.Length + 1));

            // compose name for destination
            var destinationFilesOnly = destinationAll.Where(s => !s.Attributes.HasFlag(FileAttributes.Directory)).Select(each => each.FullName.Remove(0, destination.FullName.Length + 1));

            // this is the difference. We remove file names that exist in destination but have no counterparts in source (excluded ones stay)
            foreach (var unwanted in destinationFilesOnly.Except(sourceFilesOnly).Where(each => !IsExcluded(each)))
            {
                var toBeRemovedDestFile = Path.Combine(destination.FullName, unwanted);

                try
                { 
                    File.Delete(toBeRemovedDestFile); 
                }
                catch
                { 
                }
            }
            
            return true;
        }

        /// <summary>
        /// Checks a file, given by its path below the source or destination root, against the excluded file names and
        /// the excluded names of every directory it lies in
        /// </summary>
        bool IsExcluded (string relativePath)
        {
            var names = relativePath.Split(Path.DirectorySeparatorChar);

            return fileNameExcludes.Contains(names.Last()) || names.Take(names.Length - 1).Any(name => directoryNameExcludes.Contains(name));
        }

        /// <summary>
        /// Compares two files by checking SHA256 
        /// </summary>
        bool Compare (string sourceFile, string destFile)
        {
            var sourceHash = new FileInfo(sourceFile).HashToArray("SHA256");

            if (sourceHash == null)
            {
                return false;
            }

            var destHash = new FileInfo(destFile).HashToArray("SHA256");

            if (destHash == null)
            {
                return false;
            }

            return sourceHash.SequenceEqual(destHash);
        }

        /// <summary>
        /// Copies source to destination
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="destFile"></param>
        /// <returns></returns>
        private bool OnCopy(string sourceFile, string destFile)
        {
            // make sure that the target directory exixts
            var directory = Path.GetDirectoryName(destFile);

            if (!Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                File.Copy(sourceFile, destFile, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Validates options that contain directories 
        /// </summary>
        /// <param name="directoryOption"></param>
        /// <returns></returns>
        DirectoryInfo Validate (string directoryOption)
        {
            if (directoryOption == null || (!Directory.Exists(directoryOption)))
            {
                throw new ArgumentException ("Specified directory is invalid");
            }

            return new DirectoryInfo (directoryOption);
        }

        /// <summary>
        /// What to do when destination directory has files that are not in source directory
        /// </summary>
        [Flags]
        enum CopyOptions
        {
            None = 0, 
            Backup = 1, 
            CleanOldDestFiles = 2,
        }
    }
}
