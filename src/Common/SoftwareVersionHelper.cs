using System.Reflection;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// The version of the server software, compared between nodes.
    /// </summary>
    public static class SoftwareVersionHelper
    {
        /// <summary>
        /// The library's assembly version, A.B.C.D.
        /// </summary>
        public static readonly string SoftwareVersion =
            typeof(SoftwareVersionHelper).Assembly.GetName().Version.ToString();
    }
}
