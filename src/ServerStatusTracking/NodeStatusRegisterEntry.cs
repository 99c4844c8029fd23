using System;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.ServerStatusTracking
{
	/// <summary>
	/// Information describing the status of a node.
	/// </summary>
	/// <remarks>
	/// <para>
	/// It is serializable to allow it to be passed between app domains.
	/// </para>
	/// </remarks>
	[Serializable]
	public class NodeStatusRegisterEntry
	{
		public NodeStatusRegisterEntry(DateTime eventCreationTime,
			string machineName, string masterNode, string softwareVersion, bool serversReady,
			DateTime timeLastCallToMasterFailed,
			MasterStatusFlags masterStatusFlags,
			bool simulateMode,
			DateTime lastLocalDataUpdate,
			DateTime lastGlobalDataUpdate,
            string dataBaseVersion)
		{
			// Stamped with the local clock at construction, not taken from the event, so the
			// time-out in CalculateTimedOut counts from when this entry was built.
			NodeStatusRegisterEntryCreationTime = DateTime.Now;
			EventCreationTime = eventCreationTime;
			MachineName = machineName;
			MasterNode = masterNode;
			SoftwareVersion = softwareVersion;
			ReadyToActAsMaster = serversReady;
			TimeLastCallToMasterFailed = timeLastCallToMasterFailed;
			this.MasterStatusFlags = masterStatusFlags;
			this.SimulateMode = simulateMode;
			this.LastLocalDataUpdate = lastLocalDataUpdate;
			this.LastGlobalDataUpdate = lastGlobalDataUpdate;
            this.DatabaseVersion = dataBaseVersion;
		}

		/// <summary>
		/// The name of the mashine this entry relates to.
		/// </summary>
		public string MachineName
		{
			get { return _MachineName; }
			// Stored upper-cased, so comparisons against this value must be case-insensitive or
			// upper-case too; a null value throws here.
			set { _MachineName = value.ToUpper(); }
		}

		/// <summary>
		/// The name of the server this server thinks is the Master server.
		/// </summary>
		public string MasterNode
		{
			get { return _MasterNode; }
			// Upper-cased like MachineName; a null master node name throws NullReferenceException.
			set { _MasterNode = value.ToUpper(); }
		}

		/// <summary>
		/// Software version
		/// </summary>
		public string SoftwareVersion
		{
			get { return _SoftwareVersion; }
			set { _SoftwareVersion = value.ToUpper(); }
		}

		/// <summary>
		/// A flag which indicates if the NodeStatusRegisterEntry has timed out.
		/// </summary>
		public bool TimedOut
		{
			get { return _TimedOut; }
		}

		/// <summary>
		/// A flag which indicates if the NodeStatusRegisterEntry is valid.
		/// </summary>
		public bool IsValid
		{
			// An entry counts only while it has not timed out and its event is newer than the last
			// failed call to the master.
			get { return !_TimedOut && EventCreatedAfterLastCallFailed; }
		}

		/// <summary>
		/// A flag which indicates if the event which generated 
		/// the NodeStatusRegisterEntry occurred after the last call to the master failed.
		/// </summary>
		public bool EventCreatedAfterLastCallFailed
		{
			// Strictly later: an event stamped at exactly the failure time is treated as stale.
			get { return EventCreationTime > TimeLastCallToMasterFailed; }
		}


		/// <summary>
		/// The time this NodeStatusRegisterEntry was created.
		/// </summary>
		public DateTime NodeStatusRegisterEntryCreationTime;

		/// <summary>
		/// The time the event which generated this NodeStatusRegisterEntry was created.
		/// </summary>
		public readonly DateTime EventCreationTime;

		/// <summary>
		/// A flag indicating if the node is ready to act as master.
		/// </summary>
		public readonly bool ReadyToActAsMaster;

		/// <summary>
		/// The time of the last call to the master was recorded as failed.
		/// </summary>
		public DateTime TimeLastCallToMasterFailed;

		/// <summary>
		/// The node's MasterStatus flags.
		/// </summary>
		public MasterStatusFlags MasterStatusFlags;

		/// <summary>
		/// Echoes the node's SimulateMasterOnline setting.
		/// </summary>
		public bool SimulateMode;


		private bool _TimedOut;

		/// <summary>
		/// Calculates a time for a NodeStatusRegisterEntry when it is considered as being a time-out.
		/// </summary>
		/// <remarks>
		/// Upon completion <c>TimedOut</c> can be used to determine time-out status.
		/// </remarks>
		public void CalculateTimedOut()
		{
			// Measured from the entry's own creation time, not the event's. With a 5000 ms
			// setting, an entry built at 10:00:00 times out on any check at or after 10:00:05.
			TimeSpan timeSinceStatusRecorded = DateTime.Now - NodeStatusRegisterEntryCreationTime;
			// A time-out is never cleared; the event is published when it is first reached.
			if (!_TimedOut && timeSinceStatusRecorded >= _NotificationTimeout) {
				_TimedOut = true;
				EventMediator.EventMediatorFacade.Publish(new NodeStatusRegisterEntryTimedOutEventArgs(this));
			}
		}

		/// <summary>
		/// The length of time a published event is considered by the node status
		/// logic to still be valid as being the latest event sent for the node.
		/// </summary>
		private static TimeSpan _NotificationTimeout =
			TimeSpan.FromMilliseconds(AppSettingsHelper.NodeStatusNotificationTimeoutPeriod);

        private string _MachineName;
		private string _MasterNode;
		private string _SoftwareVersion;

		/// <summary>
		/// The time the node's local database last updated.
		/// </summary>
		public readonly DateTime LastLocalDataUpdate; 
		
		/// <summary>
		/// The time the node's global database last updated.
		/// </summary>
		public readonly DateTime LastGlobalDataUpdate;


        /// <summary>
        /// Database Version
        /// </summary>
        public readonly string DatabaseVersion;

		/// <summary>
		/// The time spent in queue for this entry.
		/// </summary>
		public readonly TimeSpan TimeSpentInQueue;
	}


}
