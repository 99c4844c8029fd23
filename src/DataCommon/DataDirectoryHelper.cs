using System;
using System.IO;
using Torrimex.Navsuite.Common;

namespace Torrimex.Navsuite.DataCommon
{
    /// <summary>
    /// The folders of the stored data. Under the data folder (AppSettingsHelper.DataDirectory,
    /// relative to the program's folder unless rooted) each data type has
    /// &lt;DataType&gt;\Current, \Defaults and \Migration; Current and Defaults hold one folder
    /// per schema version. The node configuration lives in the NodeConfig folder.
    /// </summary>
    public static class DataDirectoryHelper
    {
        #region Private constants

        private const string CurrentDirectoryName = "Current";
        private const string DefaultsDirectoryName = "Defaults";
        private const string MigrationDirectoryName = "Migration";
        private const string NodeConfigDirectoryName = "NodeConfig";

        #endregion

        #region Public properties

        /// <summary>
        /// The folder of NodeConfig.xml: &lt;data&gt;\NodeConfig.
        /// </summary>
        public static string NodeConfigPath
        {
            get { return Path.Combine(DataRootPath, NodeConfigDirectoryName); }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// &lt;data&gt;\&lt;DataType&gt;\Current, the parent of the schema version folders.
        /// </summary>
        public static string CurrentPath(DataType dataType)
        {
            return Path.Combine(DataTypePath(dataType), CurrentDirectoryName);
        }

        /// <summary>
        /// &lt;data&gt;\&lt;DataType&gt;\Defaults, the parent of the factory default schema
        /// version folders.
        /// </summary>
        public static string DefaultsPath(DataType dataType)
        {
            return Path.Combine(DataTypePath(dataType), DefaultsDirectoryName);
        }

        /// <summary>
        /// &lt;data&gt;\&lt;DataType&gt;\Migration, the work folder of a migration.
        /// </summary>
        public static string MigrationPath(DataType dataType)
        {
            return Path.Combine(DataTypePath(dataType), MigrationDirectoryName);
        }

        /// <summary>
        /// The Current folder of this software's schema version, e.g. ...\Current\1; created when
        /// missing.
        /// </summary>
        public static string CurrentSchemaCurrentPath(DataType dataType)
        {
            string path = Path.Combine(CurrentPath(dataType), SchemaVersionDirectoryName(dataType));

            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// The Defaults folder of this software's schema version, e.g. ...\Defaults\1; not created.
        /// </summary>
        public static string CurrentSchemaDefaultsPath(DataType dataType)
        {
            return Path.Combine(DefaultsPath(dataType), SchemaVersionDirectoryName(dataType));
        }

        /// <summary>
        /// The Current folder of this software's schema version on the data share of
        /// <paramref name="machineName"/> (AppSettingsHelper.UncDataDirectoryFormat); not created.
        /// </summary>
        public static string UncCurrentSchemaCurrentPath(string machineName, DataType dataType)
        {
            string uncDataRootPath = string.Format(AppSettingsHelper.UncDataDirectoryFormat, machineName);

            return Path.Combine(uncDataRootPath, dataType.ToString(), CurrentDirectoryName, SchemaVersionDirectoryName(dataType));
        }

        #endregion

        #region Private properties

        /// <summary>
        /// The data folder, rooted at the program's folder when the setting is relative.
        /// </summary>
        private static string DataRootPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppSettingsHelper.DataDirectory); }
        }

        #endregion

        #region Private methods

        private static string DataTypePath(DataType dataType)
        {
            return Path.Combine(DataRootPath, dataType.ToString());
        }

        private static string SchemaVersionDirectoryName(DataType dataType)
        {
            return DatabaseVersion.GetDataSchemaVersion(dataType).ToString();
        }

        #endregion
    }
}
