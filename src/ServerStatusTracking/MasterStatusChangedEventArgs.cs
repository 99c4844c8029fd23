using System;
using System.Collections;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	/// <summary>
	/// Gets the new and previous master status flags and the node status register.
	/// </summary>
	public delegate void MasterStatusChangedHandler( MasterStatusFlags masterStatusFlags, MasterStatusFlags previousMasterStatusFlags, IDictionary nodeStatusRegister );

	/// <summary>
	/// Raised on this node when the master status flags its node status register works out
	/// change; handlers get the same three values as <see cref="MasterStatusChangedHandler"/>.
	/// </summary>
	[Serializable]
	public class MasterStatusChangedEventArgs : PublishableEventArgs
	{
		public MasterStatusChangedEventArgs( MasterStatusFlags masterStatusFlags, MasterStatusFlags previousMasterStatusFlags, IDictionary nodeStatusRegister )
			: base( new object[] { masterStatusFlags, previousMasterStatusFlags, nodeStatusRegister } )
		{
		}

		public MasterStatusFlags MasterStatusFlags
		{
			get { return (MasterStatusFlags)((object[])this.Parameters)[0]; }
		}
	}
}
