namespace Torrimex.Navsuite.DataCommon
{
    /// <summary>
    /// The data schema versions this software reads and writes.
    /// </summary>
    public static class DatabaseVersion
    {
        #region Public properties

        /// <summary>
        /// The schema versions of every data type in one string, e.g.
        /// "LocalData=1;GlobalData=1;NavigationData=1"; sent with the node status.
        /// </summary>
        public static string SchemaVersions
        {
            get
            {
                return string.Format("{0}={1};{2}={3};{4}={5}",
                                     DataType.LocalData, GetDataSchemaVersion(DataType.LocalData),
                                     DataType.GlobalData, GetDataSchemaVersion(DataType.GlobalData),
                                     DataType.NavigationData, GetDataSchemaVersion(DataType.NavigationData));
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The schema version of <paramref name="dataType"/>; it names the schema folder under the
        /// data type's Current and Defaults folders.
        /// </summary>
        public static int GetDataSchemaVersion(DataType dataType)
        {
            return 1;
        }

        #endregion
    }
}
