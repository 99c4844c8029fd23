/*
 * Backs up, restores and checks the data files of each DataType, logging each step through
 * DataMigrationLogHelper. BackupData gzips the current files into a backup folder and writes a
 * BackupCompleted marker last. ListBackups finds marked backups on removable drives. RestoreBackup
 * and RestoreFactoryDefaults raise the static delegates around a shared private RestoreBackup
 * routine, which clears the target folder and then decompresses or copies files into it. When an
 * older-schema backup of a migratable type is restored, that routine unpacks it into a per-version
 * folder and hands off to PerformMigration. The file helpers log and swallow their errors, while
 * BackupData and EnsureFilesAreValid do not catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Security.Permissions;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.LogicalDiskHelpers;
using Torrimex.Navsuite.DatabaseServer.Migration;

namespace Torrimex.Navsuite.DatabaseServer
{
	/// <summary>
	/// This class provides some methods to backup and restore
	/// Current DataFiles.
	/// </summary>
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
	public class DataRecovery
	{
        /// <summary>
        /// These are public static delegate fields rather than events. Once a restore has started,
        /// the public restore methods invoke them with a null sender: RestoringBackup before the
        /// restore, then exactly one of the other two after it.
        /// </summary>
        public static EventHandler<RestoreBackupEventArgs> RestoringBackup;
        public static EventHandler<RestoreBackupEventArgs> RestoreBackupSucceeded;
        public static EventHandler<RestoreBackupEventArgs> RestoreBackupFailed;

        private static string _MachineName = Environment.MachineName;

        //Ensure there is at least 1 set of valid Factory Default Files
        public static bool EnsureFilesAreValid(DataType dataType, int schemaVersion)
        {
            // Checks Current/<schemaVersion> against the first Defaults subfolder whose name
            // parses to schemaVersion, so a folder named 05 also matches version 5. Returns false
            // when no such Defaults folder exists, or when a file listed there is still absent
            // from the current folder after loading.
            string defaultsPath = DataDirectoryHelper.DefaultsPath(dataType);
            string basePath = DataDirectoryHelper.CurrentPath(dataType);
            string directoryPath = Path.Combine(basePath, schemaVersion.ToString());

            // An absent or empty current folder fails at once, before any Defaults folder is
            // looked at.
            if (!Directory.Exists(directoryPath))
            {
                return false;
            }

            if (Directory.GetFiles(directoryPath).Length == 0)
            {
                return false;
            }

            string statusMessage = string.Format("Ensuring files in {0} are valid", directoryPath);
            DataMigrationLogHelper.LogMessage(statusMessage);

            if (Directory.Exists(defaultsPath))
            {
                DirectoryInfo defaultsDirectoryInfo = new DirectoryInfo(defaultsPath);

                //Only work with directories in Defaults with the specified schemaVersion
                DirectoryInfo[] defaultsSubdirectories = defaultsDirectoryInfo.GetDirectories();
                foreach (DirectoryInfo subDirectory in defaultsSubdirectories)
                {
                    // Only the first matching subfolder is processed, since both outcomes inside
                    // the branch return.
                    int subDirectoryVersion = 0;
                    if (Int32.TryParse(subDirectory.Name, out subDirectoryVersion)
                        && subDirectoryVersion == schemaVersion)
                    {

                        FileInfo[] defaultsVersionedFiles = subDirectory.GetFiles();
                        foreach (FileInfo fileInfo in defaultsVersionedFiles)
                        {
                            string fileName = fileInfo.Name;
                            // The backup marker is not a data file, so it is not checked.
                            if (fileName == "BackupCompleted")
                            {
                                continue;
                            }
                            string expectedOriginalFilePath = Path.Combine(directoryPath, fileName);
                            string expectedOriginalBackupPath = Path.Combine(directoryPath, "_" + fileName);

                            DataSet dataSet = new DataSet();
                            // Passes the current file, its underscore-prefixed backup and the
                            // default copy to SafeLoadDataSet. The loaded DataSet is then
                            // discarded; only the existence test below decides the result.
                            DatabaseFacade.Instance.SafeLoadDataSet(dataSet, expectedOriginalFilePath, expectedOriginalBackupPath, fileInfo.FullName);

                            if (!File.Exists(expectedOriginalFilePath))
                            {
                                statusMessage = string.Format("None of these files ({0}, {1}, {2}) exist and are valid", expectedOriginalFilePath, expectedOriginalBackupPath, fileInfo.FullName);
                                DataMigrationLogHelper.LogMessage(statusMessage);
                                return false;
                            }
                        }

                        statusMessage = string.Format("The files in {0} should now be valid", directoryPath);
                        DataMigrationLogHelper.LogMessage(statusMessage);
                        return true;
                    }
                }
            }

            // Reached when Defaults is missing or has no subfolder named for schemaVersion.
            statusMessage = string.Format("No set of factory default files was found for {0} schema version {1}", dataType, schemaVersion);
            DataMigrationLogHelper.LogMessage(statusMessage);

            return false;
        }

        public static bool BackupData(DataType dataType, string backupSubdirectoryPath)
        {
            // Gzips every file under the current schema's folder, subfolders included, to the same
            // relative path plus .gz. The BackupCompleted marker is created only after all files,
            // so an interrupted backup stays unmarked: ListBackups ignores it and RestoreBackup
            // rejects it. Exceptions are not caught; otherwise the method returns true.
            string currentFilesDirectoryPath = DataDirectoryHelper.CurrentSchemaCurrentPath(dataType);
            DirectoryInfo currentFilesDirectoryInfo = new DirectoryInfo(currentFilesDirectoryPath);

            //Make sure the backup subdirectory exists
            if (!Directory.Exists(backupSubdirectoryPath))
            {
                Directory.CreateDirectory(backupSubdirectoryPath);
            }

            // Get the full path to the files to be backed up
            int currentPathLength = currentFilesDirectoryInfo.FullName.Length;
            FileInfo[] fileInfos = currentFilesDirectoryInfo.GetFiles("*", SearchOption.AllDirectories);
            foreach (FileInfo srcFileInfo in fileInfos)
            {
                // Cuts off the folder path and its separator: for a current folder ...\5 and a
                // file ...\5\x\a.xml, the result is x\a.xml.gz.
                string destSubpath = srcFileInfo.FullName.Substring(currentPathLength + 1) + ".gz";
                string destPath = Path.Combine(backupSubdirectoryPath, destSubpath);
                GZipHelper.GZipFile(srcFileInfo, new FileInfo(destPath));
            }

            // write completion file to mark backup all done
            string backupCompletedFilePath = Path.Combine(backupSubdirectoryPath, "BackupCompleted");
            using (FileStream fileStream = File.Create(backupCompletedFilePath))
            {
                fileStream.Close();
                return true;
            }
        }

        public static bool RestoreBackup(DataType dataType, string backupSubdirectoryPath)
        {
            string currentPath = DataDirectoryHelper.CurrentSchemaCurrentPath(dataType);
            int currentSchemaVersion = DatabaseVersion.GetDataSchemaVersion(dataType);

            DirectoryInfo currentDirectory = new DirectoryInfo(currentPath);
            DirectoryInfo backupDirectory = new DirectoryInfo(backupSubdirectoryPath);
            // The backup's schema version is taken from the backup folder's name, not from its
            // contents.
            BackupDirectoryName backupDirectoryName = new BackupDirectoryName(backupDirectory);

            if (RestoringBackup != null)
                RestoringBackup(null, new RestoreBackupEventArgs(dataType));

            // Backups are gzipped and must carry the BackupCompleted marker, so both flags are
            // true here.
            bool success = RestoreBackup(dataType, currentDirectory, backupDirectory, currentSchemaVersion,
                                         backupDirectoryName.SchemaVersion, true, true);

            if (success)
            {
                if (RestoreBackupSucceeded != null)
                    RestoreBackupSucceeded(null, new RestoreBackupEventArgs(dataType));
            }
            else
            {
                if (RestoreBackupFailed != null)
                    RestoreBackupFailed(null, new RestoreBackupEventArgs(dataType));
            }

            return success;
        }

        private static bool RestoreBackup(DataType dataType, DirectoryInfo currentDirectory, DirectoryInfo backupDirectory, int currentSchemaVersion, int backupSchemaVersion, bool filesGZipped, bool checkForBackupCompletedFlag)
        {
            // A missing backup folder returns false before anything is logged.
            if (!backupDirectory.Exists)
            {
                return false;
            }

            // Migration runs only for types DataMigratationHelper accepts, and only when the
            // backup is older. For example, backup schema 3 with current schema 5 migrates, while
            // backup 5 or 6 with current 5 restores straight into the current folder.
            bool performMigration = DataMigratationHelper.IsMigratableDataType(dataType) && backupSchemaVersion < currentSchemaVersion;

            string statusMessage = string.Format("Starting restore of {0} backup {1}", dataType, backupDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);

            string backupCompletedFilePath;

            if (checkForBackupCompletedFlag)
            {
                backupCompletedFilePath = Path.Combine(backupDirectory.FullName, "BackupCompleted");
                if (!File.Exists(backupCompletedFilePath))
                {
                    statusMessage = string.Format("BackupCompleted file missing from {0} backup {1}", dataType, backupDirectory.FullName);
                    DataMigrationLogHelper.LogMessage(statusMessage);
                    return false;
                }
            }

            DirectoryInfo destinationDirectory;

            if (performMigration)
            {
                //Migration: Path should be Current[schemaVersion]
                string newSchemaVersionPath = Path.Combine(DataDirectoryHelper.CurrentPath(dataType), backupSchemaVersion.ToString());
                // Files are unpacked into Current/<backup version>, for example Current/3, rather
                // than the live folder, so the migration below can read them as its source.
                destinationDirectory = new DirectoryInfo(newSchemaVersionPath);
            }
            else
            {
                destinationDirectory = currentDirectory;
            }

            // Only files are deleted; folders remain. If the target folder does not exist yet, the
            // delete logs a failure and the restore goes on.
            DeleteFilesRecursive(destinationDirectory, "*.*", "*.*");

            if (filesGZipped)
            {
                // A file that cannot be decompressed fails the restore, after the others are restored.
                if (!DecompressBackupFilesToDirectory(backupDirectory, destinationDirectory))
                {
                    return false;
                }
            }
            else
            {
                // In the calls shown, uncompressed copying is used by RestoreFactoryDefaults.
                if (!CopyDirectory(backupDirectory, destinationDirectory))
                {
                    return false;
                }
            }

            if (performMigration)
            {
                // The current folder is passed as the migration's destination and the unpacked
                // per-version folder as its source. The target version is read again from
                // DatabaseVersion.
                bool success = PerformMigration(dataType, currentDirectory, destinationDirectory,
                                                backupSchemaVersion, DatabaseVersion.GetDataSchemaVersion(dataType));
                if (!success)
                {
                    return false;
                }
            }

            statusMessage = string.Format("Completed restore of {0} backup {1}", dataType, backupDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);
            return true;
        }


        /// <summary>
        /// Recursive function to delete files from a given directory,
        /// also deletes files inside its sub-directories.
        /// </summary>
        /// <param name="directory">Directory to be deleted from.</param>
        /// <param name="fileSearchPattern">File Search Pattern, e.g. *.xml, *.txt</param>
        /// <param name="directorySearchPattern">Directory Search Pattern, e.g. *.xml, *.txt</param>
        public static void DeleteFilesRecursive(DirectoryInfo directory, string fileSearchPattern, string directorySearchPattern)
        {
            // An error on a single file is logged and skipped. An error listing a folder, for
            // instance one that does not exist, is logged and ends work on that folder alone.
            // Nothing is thrown to the caller.
            string statusMessage;

            try
            {
                statusMessage = string.Format("Deleting files from {0}", directory.FullName);
                DataMigrationLogHelper.LogMessage(statusMessage);
                FileInfo[] fileInfos = directory.GetFiles(fileSearchPattern);
                foreach (FileInfo fileInfo in fileInfos)
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch
                    {
                        statusMessage = string.Format("Failed to delete {0}", fileInfo.FullName);
                        DataMigrationLogHelper.LogMessage(statusMessage);
                    }
                }

                DirectoryInfo[] directoryInfos = directory.GetDirectories(directorySearchPattern);
                foreach (DirectoryInfo subdirectory in directoryInfos)
                {
                    DeleteFilesRecursive(subdirectory, fileSearchPattern, directorySearchPattern);
                }
                statusMessage = string.Format("Finished deleting files from {0}", directory.FullName);
                DataMigrationLogHelper.LogMessage(statusMessage);
            }
            catch
            {
                statusMessage = string.Format("Failed to delete files from {0}", directory.FullName);
                DataMigrationLogHelper.LogMessage(statusMessage);
            }

        }

        private static bool CopyDirectory(DirectoryInfo sourceSubdirectory, DirectoryInfo targetDirectory)
        {
            // Recreates the source tree under the target, skipping the BackupCompleted marker and
            // any file already present at the destination. The first failure logs and returns
            // false, leaving the files copied so far in place.
            string statusMessage = string.Format("Copying files from {0} to {1}", sourceSubdirectory.FullName, targetDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);
            // Get the full path to the files to be copied
            FileInfo[] fileInfos = sourceSubdirectory.GetFiles("*", SearchOption.AllDirectories);
            int sourceSubdirectoryPathLength = sourceSubdirectory.FullName.Length;
            foreach (FileInfo sourceFileInfo in fileInfos)
            {
                // ignore the 'backup completed' file
                if (sourceFileInfo.Name == "BackupCompleted")
                    continue;

                string destPath = Path.Combine(targetDirectory.FullName, sourceFileInfo.FullName.Substring(sourceSubdirectoryPathLength + 1));
                try
                {
                    if (!File.Exists(destPath))
                    {
                        //Sometimes the directory doesn't exist
                        new FileInfo(destPath).Directory.Create();
                        File.Copy(sourceFileInfo.FullName, destPath);
                        // Clears attributes such as read-only carried over from the source, so
                        // later deletes of the restored file can succeed.
                        File.SetAttributes(destPath, FileAttributes.Normal);
                    }
                }
                catch
                {
                    statusMessage = string.Format("Failed to copy {0} to {1}", sourceFileInfo.FullName, destPath);
                    DataMigrationLogHelper.LogMessage(statusMessage);
                    return false;
                }
            }

            statusMessage = string.Format("Finished copying files from {0} to {1}", sourceSubdirectory.FullName, targetDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);
            return true;
        }

        private static bool DecompressBackupFilesToDirectory(DirectoryInfo backupSubdirectory, DirectoryInfo restoreDirectory)
        {
            // A failed file sets success to false but the loop goes on; files already present at
            // the destination are left untouched rather than overwritten.
            bool success = true;
            string statusMessage = string.Format("Decompressing files from {0} to {1}", backupSubdirectory.FullName, restoreDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);

            // Get the full path to the files to be restored
            FileInfo[] fileInfos = backupSubdirectory.GetFiles("*.gz", SearchOption.AllDirectories);
            int backupSubdirectoryPathLength = backupSubdirectory.FullName.Length;
            foreach (FileInfo srcFileInfo in fileInfos)
            {
                // Drops the backup-folder prefix and every .gz in the name: x\a.xml.gz becomes
                // x\a.xml under the restore folder.
                string restoredPath = Path.Combine(restoreDirectory.FullName, srcFileInfo.FullName.Substring(backupSubdirectoryPathLength + 1).Replace(".gz", ""));
                try
                {
                    if (!File.Exists(restoredPath))
                    {
                        GZipHelper.GUnzipFile(srcFileInfo, new FileInfo(restoredPath));
                        File.SetAttributes(restoredPath, FileAttributes.Normal);
                    }
                }
                catch
                {
                    statusMessage = string.Format("Failed to decompress {0} to {1}",
                                                  srcFileInfo.FullName, restoredPath);
                    DataMigrationLogHelper.LogMessage(statusMessage);
                    success = false;
                    continue;
                }
            }

            statusMessage = string.Format("Finished decompressing files from {0} to {1}", backupSubdirectory.FullName, restoreDirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);
            return success;
        }


        public static bool PerformMigration(DataType dataType, DirectoryInfo destinationDirectory, DirectoryInfo sourceFilesSubdirectory, int sourceFilesSchemaVersion, int currentSchemaVersion)
        {
            string statusMessage = string.Format("Starting migration sequence from {0} schema {1} to schema {2} from {3}",
                                                 dataType, sourceFilesSchemaVersion, currentSchemaVersion, sourceFilesSubdirectory.FullName);
            DataMigrationLogHelper.LogMessage(statusMessage);

            // The current schema's Defaults folder is handed to the strategy along with source and
            // destination. This method always uses DirectMigrationStrategy and passes back its
            // boolean result after logging.
            string currentDefaultsPath = DataDirectoryHelper.CurrentSchemaDefaultsPath(dataType);
            DirectoryInfo defaultsDirectory = new DirectoryInfo(currentDefaultsPath);

            MigrationStrategy migrationStrategy = new DirectMigrationStrategy();

            bool success = migrationStrategy.Execute(dataType, destinationDirectory, sourceFilesSubdirectory,
                                                     defaultsDirectory, sourceFilesSchemaVersion, currentSchemaVersion);
            if (!success)
            {
                statusMessage = string.Format("Migration sequence from {0} schema {1} to schema {2} failed", dataType,
                                              sourceFilesSchemaVersion, currentSchemaVersion);
                DataMigrationLogHelper.LogMessage(statusMessage);
                return false;
            }

            statusMessage = string.Format("Completed migration sequence from {0} schema {1} to schema {2}", dataType, sourceFilesSchemaVersion,
                                          currentSchemaVersion);
            DataMigrationLogHelper.LogMessage(statusMessage);

            return true;
        }

        private static void CreateDirectory(DirectoryInfo directory)
        {
            string statusMessage;

            try
            {
                // Refresh discards cached state so Exists reflects the disk now, not when the
                // DirectoryInfo was made; errors are logged and swallowed.
                directory.Refresh();
                if (!directory.Exists)
                {
                    statusMessage = string.Format("Creating {0} directory", directory.FullName);
                    DataMigrationLogHelper.LogMessage(statusMessage);
                    directory.Create();
                }
            }
            catch
            {
                statusMessage = string.Format("Error creating {0} directory", directory.FullName);
                DataMigrationLogHelper.LogMessage(statusMessage);
            }
        }

        private static void DeleteDirectory(DirectoryInfo directory)
        {
            string statusMessage;

            try
            {
                // Deletes recursively, contents included. As in CreateDirectory, Refresh updates
                // the cached Exists value and any error is only logged.
                directory.Refresh();
                if (directory.Exists)
                {
                    statusMessage = string.Format("Deleting {0} directory", directory.FullName);
                    DataMigrationLogHelper.LogMessage(statusMessage);
                    directory.Delete(true);
                }
            }
            catch
            {
                statusMessage = string.Format("Error deleting {0} directory", directory.FullName);
                DataMigrationLogHelper.LogMessage(statusMessage);
            }
        }

        public static bool RestoreFactoryDefaults(DataType dataType)
        {
            string currentPath = DataDirectoryHelper.CurrentSchemaCurrentPath(dataType);
            string defaultsPath = DataDirectoryHelper.CurrentSchemaDefaultsPath(dataType);

            DirectoryInfo currentDirectory = new DirectoryInfo(currentPath);
            DirectoryInfo defaultsDirectory = new DirectoryInfo(defaultsPath);

            // A missing current folder returns false before any delegate is invoked.
            if (!currentDirectory.Exists)
            {
                return false;
            }

            if (RestoringBackup != null)
                RestoringBackup(null, new RestoreBackupEventArgs(dataType));

            bool success;

            // Navigation data is restored by emptying its current folder rather than by copying
            // defaults.
            if (dataType == DataType.NavigationData)
            {
                success = RestoreNavigationDataFactoryDefaults(currentDirectory);
            }
            else
            {
                int currentSchemaVersion = DatabaseVersion.GetDataSchemaVersion(dataType);
                // The same version on both sides means no migration. Defaults are plain files, not
                // gzipped, and no BackupCompleted marker is required.
                success = RestoreBackup(dataType, currentDirectory, defaultsDirectory, currentSchemaVersion,
                                        currentSchemaVersion, false, false);
            }

            if (success)
            {
                if (RestoreBackupSucceeded != null)
                    RestoreBackupSucceeded(null, new RestoreBackupEventArgs(dataType));
            }
            else
            {
                if (RestoreBackupFailed != null)
                    RestoreBackupFailed(null, new RestoreBackupEventArgs(dataType));
            }

            return success;
        }

        private static bool RestoreNavigationDataFactoryDefaults(DirectoryInfo currentDirectory)
        {
            // Always reports success, since DeleteFilesRecursive swallows its own errors.
            DeleteFilesRecursive(currentDirectory, "*.*", "*.*");

            string statusMessage = string.Format("Completed restore of {0} factory defaults", DataType.NavigationData);
            DataMigrationLogHelper.LogMessage(statusMessage);
            return true;
        }

        public static List<BackupDirectoryName> ListBackups(DataType dataType)
        {
            List<BackupDirectoryName> backupList = new List<BackupDirectoryName>();
            try
            {
                // Searches Backups\<DataType> on every removable drive and keeps subfolders that
                // match the name pattern, contain BackupCompleted and parse as a
                // BackupDirectoryName. With no drives the list is empty.
                string[] removableDriveList = RemovableDriveHelper.Instance.RemovableDrivesAsArray;
                if (removableDriveList.Length == 0)
                {
                    return backupList;
                }

                // Enumerate all folders in backup directory of each drive
                foreach (string deviceName in removableDriveList)
                {
                    // Built from the enum name, for example Backups\NavigationData for
                    // DataType.NavigationData, and then joined to the drive name.
                    string backupTypeDirectoryFullName = "Backups\\" + dataType.ToString();
                    string backupSourceDirectoryPath = Path.Combine(deviceName, backupTypeDirectoryFullName);
                    DirectoryInfo backupSourceDirectory = new DirectoryInfo(backupSourceDirectoryPath);
                    if (backupSourceDirectory.Exists)
                    {
                        //DirectoryName machineName timestamp Schema.ext
                        DirectoryInfo[] backupSubdirectories = backupSourceDirectory.GetDirectories(BackupDirectoryName.BackupSubdirectorySearchString);
                        foreach (DirectoryInfo backupSubdirectory in backupSubdirectories)
                        {
                            string backupCompletedFilePath = Path.Combine(backupSubdirectory.FullName, "BackupCompleted");
                            BackupDirectoryName backupDirectoryName;
                            if (File.Exists(backupCompletedFilePath) && BackupDirectoryName.TryParse(backupSubdirectory, out backupDirectoryName))
                            {
                                backupList.Add(backupDirectoryName);
                            }
                        }

                        // Sorting inside the loop reorders the whole list after each drive, so the
                        // final order spans all drives.
                        backupList.Sort(BackupDirectoryName.CompareBackupDirectoriesByDate);
                    }
                }
            }
            catch
            {
                // Any exception discards the entries already found and returns an empty list
                // rather than a partial one.
                string statusMessage = string.Format("Failed to list backups for {0}", dataType);
                DataMigrationLogHelper.LogMessage(statusMessage);
                backupList = new List<BackupDirectoryName>();
            }

            return backupList;
        }
	}
}
