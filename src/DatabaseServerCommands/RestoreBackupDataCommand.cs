/*
 * Serializable command that restores the given data type from a backup directory through
 * DataRecovery, then turns DataCache updates off and returns the restore result. If RestoreBackup
 * throws, updates stay enabled.
 */
using System;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DataCaching;

namespace Torrimex.Navsuite.DatabaseServerCommands
{
    [Serializable()]
    public class RestoreBackupDataCommand : ICommand
    {
        private DataType _DataType;
        private String _BackupDirectoryName;

        public RestoreBackupDataCommand(DataType dataType, String backupDirectoryName)
        {
            _DataType = dataType;
            _BackupDirectoryName = backupDirectoryName;
        }

        public object Execute()
        {
            object result =
                DataRecovery.RestoreBackup(_DataType, _BackupDirectoryName);

            DataCache.Instance.DisableUpdates = true;

            return result;
        }
    }
}
