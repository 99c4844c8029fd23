using System;
using System.Reflection;
using Torrimex.Navsuite.EventMediatorInterface;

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

	/// <summary>
	/// Raised on this node when it has stored a new master node. Not a remote event: every node
	/// stores the master named by SetMasterEventArgs itself and raises this locally.
	/// </summary>
	[Serializable]
	public class MasterNodeChangedEventArgs : PublishableEventArgs
	{
		public MasterNodeChangedEventArgs( string masterNode, string previousMasterNode )
			: base( new object[] { masterNode, previousMasterNode } )
		{
		}
	}
}
