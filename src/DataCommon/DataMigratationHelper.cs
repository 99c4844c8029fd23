namespace Torrimex.Navsuite.DataCommon
{
    /// <summary>
    /// Tells which data types are migrated when a backup of an older schema is restored.
    /// </summary>
    public static class DataMigratationHelper
    {
        /// <summary>
        /// True for local and global data. Navigation data has no defaults and is not migrated.
        /// </summary>
        public static bool IsMigratableDataType(DataType dataType)
        {
            return dataType == DataType.LocalData || dataType == DataType.GlobalData;
        }
    }
}
