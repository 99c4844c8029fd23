using System.Reflection;

namespace Torrimex.Navsuite.DatabaseServer
{
	/// <summary>
	/// Summary description for UpdateType.
	/// </summary>
	[Obfuscation( Feature="renaming" )]
    public enum UpdateType
    {
        /// <summary>
        /// Delete uses child-first order and Insert uses parent-first order in
        /// TablePopulationOrderCache.
        /// </summary>
        Delete,
        Insert
    }
}
