using System.Reflection;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	/// <summary>
	/// Kept unrenamed so that member names survive renaming.
	/// </summary>
	[Obfuscation( Feature="renaming" )]
	public enum MasterAvailability
	{
		MasterStartingLocally,
		MasterAvailable,
		MasterUnvailable
	}

	/// <summary>
	/// Gets the new master name first and the previous name second.
	/// </summary>
	public delegate void MasterNodeChangedHandler( string masterNodeName, string previousMasterNodeName );
}
