using System.Collections;
using Torrimex.Navsuite.Common;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	/// <summary>
	/// Gets the new and previous master status flags and the node status register.
	/// </summary>
	public delegate void MasterStatusChangedHandler( MasterStatusFlags masterStatusFlags, MasterStatusFlags previousMasterStatusFlags, IDictionary nodeStatusRegister );
}
