namespace Torrimex.Navsuite.DataCommon
{
    /// <summary>
    /// The kinds of stored data. Each name is also the name of the data type's folder under the
    /// data folder, and of its backup and migration folders.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Data held by each node for itself.
        /// </summary>
        LocalData,
        /// <summary>
        /// Data held by the master for every node.
        /// </summary>
        GlobalData,
        /// <summary>
        /// Navigation data; it has no factory defaults.
        /// </summary>
        NavigationData
    }
}
