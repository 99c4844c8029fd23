using System;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// A node's status, sent regularly to every node's node status register.
	/// </summary>
	[Serializable]
	[RemoteEvent]
	public class NodeStatusNotificationEventArgs : PublishableEventArgs
	{
		/// <summary>
		/// The values go to the base as one array in parameter order, so reordering, adding or
		/// removing a parameter moves every later value to a different position.
		/// </summary>
		public NodeStatusNotificationEventArgs(DateTime eventCreationTime,
			string machineName,
			string masterNode,
			bool serversReady,
			string softwareVersion,
			MasterStatusFlags masterStatusFlags,
			DateTime timeLastCallToMasterFailed,
			bool simulateMode,
			DateTime lastLocalDataUpdate,
			DateTime lastGlobalDataUpdate,
			string dataBaseVersion)
			: base(new object[] { eventCreationTime,
				machineName,
				masterNode,
				serversReady,
				softwareVersion,
				masterStatusFlags,
				timeLastCallToMasterFailed,
				simulateMode,
				lastLocalDataUpdate,
				lastGlobalDataUpdate,
				dataBaseVersion })
		{
		}
	}
}
