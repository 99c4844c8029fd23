using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using System.Collections;
using System.Collections.Generic;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Toolkit.ExceptionManagement;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    /// <summary>
    /// Keeps the last known status of each node, keyed by machine name, and from it works out this
    /// node's master status flags, published as MasterStatusChangedEventArgs.
    /// </summary>
    public class NodeStatusRegister
    {
        #region private fields

        private static NodeStatusRegister _Instance;
        private NodeStatusTable _NodeStatusTable;
        private Timer _MasterStatusFlagsStableTimer;
        private Timer _MasterStatusCalculationTimer;
        private Timer _SuppressMasterStatusCalculationTimer;
        private bool _SuppressMasterCalculation;
        private MasterStatusFlags _InitialFlagSet;
        private string _MasterNodeCandidate;
        private string _LocalMachineName;
        private MasterStatusChangedEventArgs _LastMasterStatusChangedEventArgs;
        private bool _LastSimulateStatus;
        private bool _SimulateStatus;
        private List<string> _AvailableNodes;
        /// <summary>
        /// Written through the public setter and read from timer callbacks; volatile makes each
        /// read see the latest write.
        /// </summary>
        private volatile bool _ReadyToActAsMaster;
        private DateTime _TimeLastCallToMasterFailed;
        #endregion
        #region public static properties

        static NodeStatusRegister()
        {
            // The instance counts as instantiating for the whole constructor, which subscribes,
            // reads config and calculates master status.
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
            _Instance = new NodeStatusRegister();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
        }
        public static NodeStatusRegister Instance
        {
            [DebuggerStepThrough]
            get { return _Instance; }
        }
        #endregion
        #region construction and destruction

        // _DetermineMasterStatusLock is a general gnarly lock that covers most of DetermineMasterStatus. Do not make any attempt to move beyond it (especially inwards)!
        // _DetermineMasterStatusLock was introduced to stop a whole bunch of chatter on the event mediator when starting the Ghost managment console,
        // It was also necessary to stop the DCS getting stuck waiting for a master to be determined.
        private object _DetermineMasterStatusLock = new object();
        /// <summary>
        /// Construction demands that the caller carry a strong name with this public key.
        /// </summary>
        [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand,PublicKey="00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        private NodeStatusRegister()
        {
            _NodeStatusTable = new NodeStatusTable();

            // this timer dictates the period between two master status flag checks by this node
            _MasterStatusCalculationTimer = new Timer();
            // Fires once per start; DetermineMasterStatus restarts it in its finally block, so
            // calculations never overlap.
            _MasterStatusCalculationTimer.AutoReset = false;
            _MasterStatusCalculationTimer.Interval = AppSettingsHelper.MasterStatusCalculationIntervalInMilliseconds;
            _MasterStatusCalculationTimer.Elapsed += new ElapsedEventHandler(_MasterStatusCalculationTimer_Elapsed);
            // The first calculation comes from the direct call at the end of the constructor, not
            // from this timer.
            _MasterStatusCalculationTimer.Enabled = true;

            // _MasterStatusFlagsStableTimer implements a delay to publication of changes to
            // master status flags. This is to guarantee that the author of the master status
            // flags, the node status register on the master node sees his own flags published
            // on the event mediator. The alternative of having the node status register publish
            // the flags through a local process call instead of the event mediator is not chosen
            // because it would increase the code footprint of this implementation.
            // The value of AppSettingsHelper.MasterStatusFlagsStableTimerDurationInMilliseconds is
            // obtained by logging the flag stabilization time over a 24 hour period and multiplying
            // the worst case found with some safety margin.
            _MasterStatusFlagsStableTimer = new Timer();
            _MasterStatusFlagsStableTimer.AutoReset = false;
            _MasterStatusFlagsStableTimer.Interval = AppSettingsHelper.MasterStatusFlagsStableTimerDurationInMilliseconds;
            // Not started here; SetMasterStatusFlags starts it when a change is not raised at
            // once.
            _MasterStatusFlagsStableTimer.Elapsed += new ElapsedEventHandler(_MasterStatusFlagsStableTimer_Elapsed);

            // The suppress master status calculation timer will periodically check whether the master calculation should be suppressed. This is 
            // used by the Server when the database is being virtualized. The timers are accessed by the caching thread and when the caching 
            // thread is aborted the locks were left locked and the system deadlocks. This was found with a code walk through.
            _SuppressMasterStatusCalculationTimer = new Timer();
            // Fires once, 1000 ms after being started; its handler clears the suppression and
            // recalculates.
            _SuppressMasterStatusCalculationTimer.AutoReset = false;
            _SuppressMasterStatusCalculationTimer.Interval = 1000;
            _SuppressMasterStatusCalculationTimer.Elapsed += new ElapsedEventHandler(_SuppressMasterStatusCalculationTimer_Elapsed);

            // SetMaster resets to this same value, which stands for no failed call.
            _TimeLastCallToMasterFailed = DateTime.MinValue;
            // Starting at Invalid makes the first calculated flags count as a change, and makes
            // LastMasterStatusChangedEventArgs calculate on demand until then.
            _LastMasterStatusChangedEventArgs = new MasterStatusChangedEventArgs(MasterStatusFlags.Invalid, MasterStatusFlags.Invalid, null);

            _LocalMachineName = Environment.MachineName;

            NetworkAvailabilityHandler.Instance.NetworkUnavailable += new NetworkAvailabilityHandler.AvailabilityChangedHandler(Instance_NetworkUnavailable);

            // Must precede the first calculation: DetermineMasterStatus reads the local entry from
            // the clone and throws if it is absent.
            UpdateNodeStatusRegisterEntryForLocalMachine();

            EventMediatorFacade.Subscribe(this);
            
            // DetermineMasterStatus. This is necessary to avoid a race condition occurring when an AlertHandler goes to get the
            // list of AlertDispatchProviders. A race condition was occurring because the is no call to DetermineMasterStatus
            // until a second has passed after the creation of this instance (due to _MasterStatusCalculationTimer). When any of 
            // the LocalAlertHandler are created they call the AlertDispatchProvider getter, which does a 'wait until ready to serve' loop.
            // But this has not yet been set because the DetermineMasterStatus will not be called for another second.
            DetermineMasterStatus();
        }

        /// <summary>
        /// Keeps only the local entry; other nodes come back as their next notifications arrive.
        /// </summary>
        void Instance_NetworkUnavailable()
        {
            // Instantiate a node status register entry representing this local machine only. So that it will be the master.

            NodeStatusRegisterEntry thisMachinesMasterStatusRegisterEntry;
            // Read, clear and re-add under one lock so no reader sees the table without the local
            // entry.
            lock (_NodeStatusTable)
            {
                thisMachinesMasterStatusRegisterEntry = _NodeStatusTable[_LocalMachineName];
                _NodeStatusTable.Clear();
                _NodeStatusTable[_LocalMachineName] = thisMachinesMasterStatusRegisterEntry;
            }
        }

        private void _SuppressMasterStatusCalculationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Cleared before recalculating, otherwise DetermineMasterStatus would return at once.
            _SuppressMasterCalculation = false;
            
            // Determine master status again in case any node status notifications were received while virtualizing the database.
            DetermineMasterStatus();
        }

        private void _MasterStatusCalculationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DetermineMasterStatus();
        }

        public void ShutDown()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Disposing);
            // Later rebuilds of the local entry report the node as not ready.
            _ReadyToActAsMaster = false;
            EventMediatorFacade.Unsubscribe(this);
            NetworkAvailabilityHandler.Instance.NetworkUnavailable -= new NetworkAvailabilityHandler.AvailabilityChangedHandler(Instance_NetworkUnavailable);

            // Taken so that a calculation under way finishes with the timer it started with.
            lock (_DetermineMasterStatusLock)
            {
                if (_MasterStatusCalculationTimer != null)
                {
                    _MasterStatusCalculationTimer.Elapsed -= new ElapsedEventHandler(_MasterStatusCalculationTimer_Elapsed);
                    _MasterStatusCalculationTimer.Stop();
                    _MasterStatusCalculationTimer.Dispose();
                    _MasterStatusCalculationTimer = null;
                }
            }

            // Stopping this timer drops any publication still waiting for its delay.
            if (_MasterStatusFlagsStableTimer != null)
            {
                _MasterStatusFlagsStableTimer.Elapsed -= new ElapsedEventHandler(_MasterStatusFlagsStableTimer_Elapsed);
                _MasterStatusFlagsStableTimer.Stop();
                _MasterStatusFlagsStableTimer.Dispose();
                _MasterStatusFlagsStableTimer = null;
            }
        }

        /// <summary>
        /// Rebuilt from current config and database state on every call; the local entry always
        /// carries MinValue as its failed-call time.
        /// </summary>
        private void UpdateNodeStatusRegisterEntryForLocalMachine()
        {
            lock (_NodeStatusTable)
            {
                _NodeStatusTable[_LocalMachineName] = new NodeStatusRegisterEntry(DateTime.Now,
                                                                                  _LocalMachineName,
                                                                                  NodeConfigHelper.Instance.MasterNode,
                                                                                  SoftwareVersionHelper.SoftwareVersion,
                                                                                  _ReadyToActAsMaster,
                                                                                  DateTime.MinValue,
                                                                                  MasterStatusFlags,
                                                                                  NodeConfigHelper.Instance.SimulateMode,
                                                                                  DatabaseFacade.Instance.LastLocalDataUpdate,
                                                                                  DatabaseFacade.Instance.LastGlobalDataUpdate,
                                                                                  DatabaseVersion.SchemaVersions);
            }
        }

        public object SyncRoot { get { return this; } }

        /// <summary>
        /// Parameter types and order must match the first constructor of
        /// NodeStatusNotificationEventArgs. A notification from this machine replaces the local
        /// entry as well.
        /// </summary>
        [EventHandler(typeof(NodeStatusNotificationEventArgs))]
        private void HandleNodeStatusNotification(DateTime eventCreationTime,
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
        {
            lock (_NodeStatusTable)
            {
               // The last notification to arrive for a machine replaces its entry, whatever its
               // eventCreationTime.
               _NodeStatusTable[machineName] = new NodeStatusRegisterEntry(eventCreationTime,
                                                                             machineName,
                                                                             masterNode,
                                                                             softwareVersion,
                                                                             serversReady,
                                                                             timeLastCallToMasterFailed,
                                                                             masterStatusFlags,
                                                                             simulateMode,
                                                                             lastLocalDataUpdate,
                                                                             lastGlobalDataUpdate,
                                                                             dataBaseVersion);
            }
        }
        #endregion
        #region public methods

        /// <summary>
        /// Does not recalculate; the new master reaches the calculation once the local entry is
        /// rebuilt.
        /// </summary>
        public void SetMaster(string masterNode)
        {
            _TimeLastCallToMasterFailed = DateTime.MinValue;
            NodeConfigHelper.Instance.MasterNode = masterNode;
        }
        /// <summary>
        /// While true, DetermineMasterStatus returns at once, but its finally still restarts the
        /// timer, so calculation resumes on the first run after the flag is cleared.
        /// </summary>
        public bool SuppressMasterCalculation
        {
            get { return _SuppressMasterCalculation; }
            set { _SuppressMasterCalculation = value; }
        }
        internal void DetermineMasterStatus()
        {
            DetermineMasterStatus(true);
        }

        internal void DetermineMasterStatus(bool raiseEventsImmediately)
        {
            // general gnarly lock
            lock (_DetermineMasterStatusLock)
            {
                // it is important to stop the _MasterStatusCalculationTimer during calculation and initialize to false for superseded and available nodes
                // otherwise it will restart later and may even execute a second time before the handling of the master status flags changes 
                // (which includes restarting the _MasterStatusCalculationTimer anyway) are executed and thus supersede
                // the effect achieved by this method call. This is important because a nodestatusregister entry can expire from timeout between two
                // calculations and send a wrong message by not being reported as available.

                if (_MasterStatusCalculationTimer != null)
                {
                    _MasterStatusCalculationTimer.Stop();
                }
                try
                {
                    // The return still runs the finally block below.
                    if (_SuppressMasterCalculation)
                    {
                        // interrupte calculation if we are guaranteed not to be using outdated assumptions because of this.
                        return;
                    }

                    // Starts from the flags this node asks for itself; the others are ORed in
                    // below.
                    MasterStatusFlags masterStatusFlags = _InitialFlagSet;
                    bool simulateStatus = false;
                    List<string> availableNodes = new List<string>();
                    List<string> masterNodes = new List<string>();

                    Dictionary<string, NodeStatusRegisterEntry> clone;
                    lock (_NodeStatusTable)
                    {
                        // Works on a copy so notifications can update the table during the
                        // calculation.
                        clone = _NodeStatusTable.TypedClone();
                    }

                    foreach (KeyValuePair<string, NodeStatusRegisterEntry> kvp in clone)
                    {
                        // examine the other's flags, they should be transparent to themselves
                        NodeStatusRegisterEntry entry = kvp.Value;
                        // Checked before the timeout, so a request from a timed-out node or from
                        // this node still sets the flag.
                        if (MasterStatusHelper.IsMasterSelectionRequestedByThisNode(entry.MasterStatusFlags))
                        {
                            masterStatusFlags |= MasterStatusFlags.ANodeRequestedMasterSelection;
                        }

                        // The local entry is never timed out and always counts as available.
                        if (entry.MachineName != _LocalMachineName)
                        {
                            entry.CalculateTimedOut();
                            if (!entry.IsValid)
                            {
                                continue;
                            }
                        }
                        // valid or local entries after this point are considered to be candidate for master

                        // add this node to the list of nodes that do not masked as timed out and therefore are considered
                        // available and functional
                        availableNodes.Add(entry.MachineName);

                        // build the list of master nodes
                        string masterNode = entry.MasterNode;
                        // Each distinct configured master is listed once; two valid nodes naming
                        // different masters give a count of 2.
                        if (!masterNodes.Contains(masterNode))
                        {
                            masterNodes.Add(masterNode);
                        }
                    }

                    // Throws KeyNotFoundException if the local entry is missing; the catch below
                    // publishes it and the flags stay as they were.
                    NodeStatusRegisterEntry thisNodeStatusRegisterEntry = clone[_LocalMachineName];

                    switch (masterNodes.Count)
                    {
                        // Cannot occur while the local entry is present, since it always adds its
                        // own master.
                        case 0:
                            throw new ApplicationException("This shouldn't happen");
                        case 1:
                            // there's only one master candidate

                            _MasterNodeCandidate = masterNodes[0];
                            masterStatusFlags |= MasterStatusFlags.OnlyOneMasterNodeCandidate;

                            // The candidate may be a machine that has never sent a notification.
                            if (!clone.ContainsKey(_MasterNodeCandidate))
                            {
                                masterStatusFlags |= MasterStatusFlags.MasterNodeNotAmongAvailableNodes;
                            }
                            else
                            {
                                NodeStatusRegisterEntry masterNodeStatusRegisterEntry = clone[_MasterNodeCandidate];

                                // For a remote candidate this reflects the timeout calculated in
                                // the loop above, since the clone holds the same entry.
                                if (!masterNodeStatusRegisterEntry.IsValid)
                                {
                                    masterStatusFlags |= MasterStatusFlags.MasterNodeNotAmongAvailableNodes;
                                }
                                else
                                {
                                    if (masterNodeStatusRegisterEntry.MachineName != _LocalMachineName)
                                    {
                                        // A remote master must also report ReadyToActAsMaster;
                                        // readiness is not checked when this node is the master.
                                        if ((!masterNodeStatusRegisterEntry.ReadyToActAsMaster) || (availableNodes.IndexOf(_MasterNodeCandidate) == -1))
                                        {
                                            masterStatusFlags |= MasterStatusFlags.MasterNodeNotAmongAvailableNodes;
                                        }
                                    }

                                    // Only differing strings are compared, and anything
                                    // VersionIsNewer does not call newer counts as older: "1.0"
                                    // against "1.0.0" sets MasterNodeHasOlderSoftwareVersion.
                                    if ((availableNodes.IndexOf(_MasterNodeCandidate) != -1) &&
                                        (masterNodeStatusRegisterEntry.SoftwareVersion != thisNodeStatusRegisterEntry.SoftwareVersion))
                                    {
                                        // software version mismatch
                                        if (VersionIsNewer(masterNodeStatusRegisterEntry.SoftwareVersion, thisNodeStatusRegisterEntry.SoftwareVersion))
                                        {
                                            masterStatusFlags |= MasterStatusFlags.MasterNodeHasNewerSoftwareVersion;
                                        }
                                        else
                                        {
                                            masterStatusFlags |= MasterStatusFlags.MasterNodeHasOlderSoftwareVersion;
                                        }
                                    }
                                    // The master must name itself as master.
                                    if (masterNodeStatusRegisterEntry.MasterNode != _MasterNodeCandidate)
                                    {
                                        masterStatusFlags |= MasterStatusFlags.MasterNodeIsPointingToOtherMasterNode;
                                    }
                                    //By this stage, we have an acceptable master node, so, 'merely' determine the SimulateStatus from the master
                                    // (It could have been determined already if *this* node is the Master,
                                    //  but if it isn't, the only way to find out is to ask the master)
                                    if (masterStatusFlags == MasterStatusFlags.OnlyOneMasterNodeCandidate)/*ie. no error flags set*/
                                    {
                                        // Reached only if no other flag was set, including any
                                        // taken from _InitialFlagSet; otherwise simulateStatus
                                        // stays false.
                                        simulateStatus = masterNodeStatusRegisterEntry.SimulateMode;
                                    }
                                }
                            }
                            break;
                        default:
                            // one node of the configuration has the localhost specified as master while the other specifies a
                            // different master, this is considered an error

                            masterStatusFlags |= MasterStatusFlags.MasterNodeIsPointingToOtherMasterNode;
                            break;
                    }
                    // Set before the flags so PublishEvents sees the new simulate status. The
                    // AvailableNodes setter publishes at once if the set changed.
                    this.SimulateStatus = simulateStatus;
                    this.AvailableNodes = availableNodes;
                    // With raiseEventsImmediately false, publication waits for the stable timer.
                    SetMasterStatusFlags(masterStatusFlags, raiseEventsImmediately);
                }
                catch (Exception exception)
                {
                    // Errors are published, not rethrown, so neither the timer callback nor the
                    // constructor fails.
                    ExceptionManager.Publish(exception);
                }
                finally
                {
                    // Runs on every exit, including the suppressed return; after ShutDown the
                    // timer is null and periodic calculation stops.
                    if (_MasterStatusCalculationTimer != null)
                    {
                        _MasterStatusCalculationTimer.Start();
                    }
                }
            }
        }

        public System.Collections.IDictionary GetNodeStatusTable()
        {
            // this method is used exclusively by the Management Console when in Ghost mode. 
            // if it is used for anything else please consider returning something other than an untyped clone of the NodeStatusTable
            IDictionary clone;

            lock (_NodeStatusTable)
            {
                clone = _NodeStatusTable.UntypedClone();
            }
            return clone;
        }

        public bool MasterSelectionRequestedByThisNode
        {
            set
            {
                if (value)
                {
                    // Takes effect at the next calculation, not at once.
                    _InitialFlagSet |= MasterStatusFlags.AnotherNodeIsRequestingMasterSelection;
                }
                else
                {
                    _InitialFlagSet &= ~MasterStatusFlags.AnotherNodeIsRequestingMasterSelection;
                }
            }
        }

        public string MasterNodeCandidate
        {
            get { return _MasterNodeCandidate; }
        }

        public bool IsMasterNodeCandidate
        {
            // Case-insensitive; false while no candidate has been found, since a null candidate
            // never compares equal.
            get { return (string.Compare(_MasterNodeCandidate, _LocalMachineName, true) == 0); }
        }

        #endregion
        #region public properties

        public MasterStatusChangedEventArgs LastMasterStatusChangedEventArgs
        {
            get 
            {
                // Calculates on demand while no flags have been stored yet.
                if (this.MasterStatusFlags == MasterStatusFlags.Invalid)
                {
                    DetermineMasterStatus();
                }
                return _LastMasterStatusChangedEventArgs; 
            }
        }
        #endregion
        #region private methods and properties

        public MasterStatusFlags MasterStatusFlags
        {
            get { return _LastMasterStatusChangedEventArgs.MasterStatusFlags; }
            private set { SetMasterStatusFlags(value, false); }
        }

        private void SetMasterStatusFlags(MasterStatusFlags value, bool raiseEventImmediately)
        {
            // Unchanged flags do nothing: no new args, no publication and no restart of the delay.
            if (this.MasterStatusFlags != value)
            {
                if (_MasterStatusFlagsStableTimer != null)
                {
                    // Stop followed by Start restarts the delay, so only the last of several quick
                    // changes is published, one full interval after it.
                    _MasterStatusFlagsStableTimer.Stop();
                }

                // Runs before the new args are stored, so the local entry still carries the
                // previous flags.
                UpdateNodeStatusRegisterEntryForLocalMachine();

                IDictionary clone;

                lock (_NodeStatusTable)
                {
                    clone = _NodeStatusTable.UntypedClone();
                }

                // store this for later lookup by other clients of this class instead of
                // publishing right away. This is to guarantee the clients see the
                // local node status node on the LocalApplicationStatusReporter. The
                // LocalApplicationStatusReporter publishes a node status notification.
                // This publication has to make its way through the event CommandQueue
                // and finally again to this NodeStatusRegister. The
                // _MasterStatusFlagsStableTimerDurationInMilliseconds duration is a
                // generous way of guaranteeing this happens in time
                _LastMasterStatusChangedEventArgs = new MasterStatusChangedEventArgs(value, this.MasterStatusFlags, clone);

                if (raiseEventImmediately)
                {
                    // In this case the stable timer stays stopped.
                    PublishEvents();
                }
                else
                {
                    if (_MasterStatusFlagsStableTimer != null)
                    {
                        _MasterStatusFlagsStableTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Compares dot-separated parts as integers from the left, only as far as both have parts:
        /// "2.1" against "2.0.9" is true, "1.2" against "1.2.5" is false. Null or empty on either
        /// side gives false, and a non-numeric part throws FormatException.
        /// </summary>
        private bool VersionIsNewer(string versionA, string versionB)
        {
            if (versionA == null || versionA == string.Empty)
            {
                return false;
            }
            if (versionB == null || versionB == string.Empty)
            {
                return false;
            }
            // version syntax is A.B.C.D where A, B, C, and D are non-negative integers
            String[] splitVersionA = versionA.Split('.');
            String[] splitVersionB = versionB.Split('.');
            for (int i = 0; i < splitVersionA.Length; i++)
            {
                if (splitVersionB.Length > i)
                {
                    int nextVersionA = Convert.ToInt32(splitVersionA[i]);
                    int nextVersionB = Convert.ToInt32(splitVersionB[i]);
                    if (nextVersionA > nextVersionB)
                    {
                        return true;
                    }
                    if (nextVersionB > nextVersionA)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        private void _MasterStatusFlagsStableTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            PublishEvents();
        }

        private void PublishEvents()
        {
            // Master status is published on every call; simulate status only when it differs from
            // the last one published, which starts false.
            EventMediatorFacade.Publish(_LastMasterStatusChangedEventArgs);

            // only publish when the status changes
            // the EventMediatorFacade ignores duplicate messages anyway
            if (_SimulateStatus != _LastSimulateStatus)
            {
                EventMediatorFacade.Publish(new SimulateStatusChangedEventArgs(_SimulateStatus));
                _LastSimulateStatus = _SimulateStatus;
            }
        }

        public bool SimulateStatus
        {
            get { return _SimulateStatus; }
            private set { _SimulateStatus = value; }
        }

        public List<string> AvailableNodes
        {
            get { return _AvailableNodes; }
            private set
            {
                // The first assignment always publishes, with null as the old list.
                if (_AvailableNodes == null || !Equivalent(_AvailableNodes, value))
                {
                    List<string> oldAvailableNodes = _AvailableNodes;
                    _AvailableNodes = value;

                    EventMediatorFacade.Publish(new AvailableNodesChangedEventArgs(_AvailableNodes, oldAvailableNodes));
                }
            }
        }

        private bool Equivalent(List<string> a, List<string> b)
        {
            // maybe it would be more efficient to write the equivalency test to iterate through the two lists, 
            // rather than making potentially 6 string[]'s (2 from ToArray, 2 from sort (these modify the arrays 
            // themselves, but I thought it was better not to have side effects for a generic function e.g. I 
            // don't know if the the caller really wants a list that is sorted or not), 2 more for the string.Join's)
            string[] arrayA = a.ToArray();
            string[] arrayB = b.ToArray();
            Array.Sort(arrayA);
            Array.Sort(arrayB);
            // Order is ignored, so [b, a] equals [a, b]; duplicate counts are not, so [a, a]
            // differs from [a].
            return (string.Join("|", arrayA) == string.Join("|", arrayB));
        }
        public bool Online
        {
            get
            {
                // Goes through the property, so it may trigger a calculation first.
                return MasterStatusHelper.IsOnline(this.LastMasterStatusChangedEventArgs.MasterStatusFlags);
            }
        }
        public bool ReadyToActAsMaster
        {
            get { return _ReadyToActAsMaster; }
            set 
            {
                // Neither recalculates nor rebuilds the local entry; the new value is reported at
                // the next rebuild.
                if (_ReadyToActAsMaster != value)
                {
                    _ReadyToActAsMaster = value;
                }
            }
        }

        public DateTime TimeLastCallToMasterFailed
        {
            get { return _TimeLastCallToMasterFailed; }
            set
            {
                if (_TimeLastCallToMasterFailed != value)
                {
                    _TimeLastCallToMasterFailed = value;
                }
                // Recalculates and publishes at once on every set, even when the value is
                // unchanged.
                DetermineMasterStatus(true);
            }
        }
        #endregion
    }
}
