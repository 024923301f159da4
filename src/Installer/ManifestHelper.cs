/*
 * Keeps a copy of the install manifest in an Installer_Info folder under the install path. Backup
 * creates the folder when needed and overwrites any copy with the same file name, and RemoveBackup
 * deletes the copy that has the manifest's file name. Both log the outcome and return false on any
 * exception. GetSavedManifest returns the path of a file in that folder, or null when the folder
 * does not exist.
 */
using System;
using System.IO;
using System.Linq;

namespace Aggregator.Agent.Core.Installer
{
    public class ManifestHelper
    {
        private const String ManifestBackupDirectory = "Installer_Info";

        public static bool Backup(string installPath, string manifestFile, AbstractInstallLog log)
        {
            string saveFile = null;
            try
            {
                var manifestFileName = Path.GetFileName(manifestFile);
                saveFile = GetBackupFile(installPath, manifestFileName, true);
                File.Copy(manifestFile, saveFile, true);
                log.Log("ManifestHelper backup {0} -> {1}", manifestFile, saveFile);
                return true;
            }
            catch (Exception ex)
            {
                log.Log("ManifestHelper could not backup manifest {0} -> {1} : exception {2}", manifestFile, saveFile == null ? "<None>" : saveFile, ex.Message);
                return false;
            }
        }

        public static bool RemoveBackup(string installPath, string manifestFile, AbstractInstallLog log)
        {
            string saveFile = null;
            try
            {
                saveFile = GetBackupFile(installPath, Path.GetFileName(manifestFile), false);
                File.Delete(saveFile);
                log.Log("ManifestHelper removed backup file {0}", saveFile);
                return true;
            }
            catch (Exception ex)
            {
                log.Log("ManifestHelper could not remove backup manifest {0}: exception {1}", saveFile, ex.Message);
                return false;
            }
        }

        public static string GetSavedManifest(string installPath)
        {
            var manifestPath = Path.Combine(installPath, ManifestBackupDirectory);
            if (!Directory.Exists(manifestPath))
                return null;

            // Directory.GetFiles does not guarantee an order, so when the folder holds several
            // files it is not fixed which one is returned; an empty folder gives null.
            return Directory.GetFiles(manifestPath).FirstOrDefault();
        }

        /// <summary>
        /// The folder is created only when createDirectory is true, so RemoveBackup never creates
        /// it.
        /// </summary>
        private static string GetBackupFile(string installPath, string manifestFileName, bool createDirectory = false)
        {
            var manifestPath = Path.Combine(installPath, ManifestBackupDirectory);
            if (!Directory.Exists(manifestPath) && createDirectory)
            {
                Directory.CreateDirectory(manifestPath);
            }
            return Path.Combine(manifestPath, manifestFileName);
        }


    }
}
