namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// When FileSystemHelper.CopyDirectory replaces a file that is already at the target.
    /// </summary>
    public enum OverwriteScenarios
    {
        /// <summary>
        /// Only a target file older than its source is replaced.
        /// </summary>
        OverwriteOlder
    }
}
