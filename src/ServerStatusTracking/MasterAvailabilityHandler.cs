using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.SingletonManagement;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace Torrimex.Navsuite.ServerStatusTracking
{


	/// <summary>
	/// A class which handles the availability of the Master server and notifies subscribers
	/// when the Master server goes online or offline.
	/// </summary>
	/// <remarks>
	/// This class uses the NodeStatusRegister to track which nodes are online and which has
	/// been chosen as master.
	/// </remarks>
	public class MasterAvailabilityHandler
	{
		/// <summary>
		/// The constructor can only be called by callers signed with the given strong-name key.
		/// </summary>
		[StrongNameIdentityPermissionAttribute(SecurityAction.Demand, PublicKey="00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
		private MasterAvailabilityHandler()
		{
			// Starts unavailable so that the first check after enabling can raise
			// MasterStartingLocally or MasterAvailable.
			_MasterAvailability = MasterAvailability.MasterUnvailable;
            _NodeStatusRegister = NodeStatusRegister.Instance;
            _MachineName = Environment.MachineName;
		}

        static MasterAvailabilityHandler()
        {
            // The registry is told the singleton is under construction before the instance exists
            // and is moved to normal operation afterwards; this order must be kept.
            SingletonRegistry.SetInstantiationState(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.InSingletonConstructor);
            _Instance = new MasterAvailabilityHandler();
            SingletonRegistry.SetInstantiationState(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.NormalOperation); 
        }

        public string MachineName
        {
            get { return _MachineName; }
        }

		/// <summary>
		/// A flag indicating whether the availability handling is enabled.
		/// </summary>
		public bool Enabled
		{
            get
            {
                bool enabled;
                lock (this)
                {
                    enabled = _Enabled;
                }
                return enabled;
            }
			set
			{
                lock (this)
                {
                    // Subscribe and unsubscribe run only on a real change, so setting the same
                    // value twice does not register twice.
                    if (_Enabled != value)
                    {
                        _Enabled = value;
                        if (_Enabled)
                        {
                            EventMediatorFacade.Subscribe(this);
                            // Runs under the lock after subscribing, so the state is set even if
                            // no status-change event ever arrives.
                            PerformInitialCheck();
                        }
                        else
                        {
                            EventMediatorFacade.Unsubscribe(this);
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Shuts down the singleton.
		/// </summary>
		public void Shutdown()
		{
            // Marks the singleton as being torn down before unsubscribing.
            SingletonRegistry.SetInstantiationState(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.InSingletonDestructor);
            Enabled = false;
		}


		//-------------------------------------------------

		/// <summary>
		/// An event raised before the master status is updated.
		/// </summary>
		public event MasterStatusChangedHandler BeforeMasterStatusChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _BeforeMasterStatusChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _BeforeMasterStatusChanged -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised after the master status has been updated.
		/// </summary>
		public event MasterStatusChangedHandler AfterMasterStatusChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _AfterMasterStatusChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _AfterMasterStatusChanged -= value; }
		}


		/// <summary>
		/// An event raised before the master node is changed.
		/// </summary>
		public event MasterNodeChangedHandler BeforeMasterNodeChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _BeforeMasterNodeChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _BeforeMasterNodeChanged -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised before the master node is set.
		/// </summary>
		public event MasterNodeChangedHandler BeforeMasterNodeSet
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _BeforeMasterNodeSet += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _BeforeMasterNodeSet -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised after the master node has been set.
		/// </summary>
		public event MasterNodeChangedHandler AfterMasterNodeSet
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _AfterMasterNodeSet += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _AfterMasterNodeSet -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised because the master was previously unavailable and the
		/// local node is now starting as the Master server.
		/// </summary>
		public event EventHandler<EventArgs> MasterStartingLocally
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _MasterStartingLocally += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _MasterStartingLocally -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised because the master node was previously unavailable
		/// and is now determined to be online.
		/// </summary>
		public event EventHandler<EventArgs> MasterAvailable
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _MasterAvailable += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _MasterAvailable -= value; }
		}

		//-------------------------------------------------

		/// <summary>
		/// An event raised because the master node was previously available
		/// and is now determined to be offline.
		/// </summary>
		public event EventHandler<EventArgs> MasterUnavailable
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _MasterUnvailable += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ _MasterUnvailable -= value; }
		}

		//-------------------------------------------------

		private void PerformInitialCheck()
		{
			// Being a master candidate takes priority over the register reporting online.
			if (_NodeStatusRegister.IsMasterNodeCandidate) {
				MasterAvailability = MasterAvailability.MasterStartingLocally;
			}
			else if (_NodeStatusRegister.Online) {
				MasterAvailability = MasterAvailability.MasterAvailable;
			}
		}


        #region Events handlers

        /// <summary>
        /// Handles the MasterStatusChanged event.
        /// </summary>
        /// <param name="masterStatusFlags">The new master status flags.</param>
        /// <param name="previousMasterStatusFlags">The previous master status flags.</param>
        /// <param name="nodeStatusRegister">The node status register.</param>
        [EventHandler(typeof(MasterStatusChangedEventArgs))]
        void Instance_MasterStatusChanged(MasterStatusFlags masterStatusFlags, MasterStatusFlags previousMasterStatusFlags, IDictionary nodeStatusRegister)
        {
            if (!_Enabled)
                return;
            try
            {
                // Each handler field is read once: the synchronized add and remove accessors may
                // change it meanwhile.
                MasterStatusChangedHandler beforeMasterStatusChanged = _BeforeMasterStatusChanged;
                if(beforeMasterStatusChanged != null)
                {
                    beforeMasterStatusChanged(masterStatusFlags, previousMasterStatusFlags, nodeStatusRegister);
                }

                // Online wins over candidacy here, the reverse of the order in
                // PerformInitialCheck.
                if (_NodeStatusRegister.Online)
                {
                    MasterAvailability = MasterAvailability.MasterAvailable;
                }
                else
                {
                    if (_NodeStatusRegister.IsMasterNodeCandidate)
                    {
                        MasterAvailability = MasterAvailability.MasterStartingLocally;
                    }
                    else
                    {
                        MasterAvailability = MasterAvailability.MasterUnvailable;
                    }
                }
            }
            finally
            {
                // Runs in finally, so After handlers fire even if a Before handler or the
                // availability update throws.
                MasterStatusChangedHandler afterMasterStatusChanged = _AfterMasterStatusChanged;
                if (afterMasterStatusChanged != null)
                {
                    afterMasterStatusChanged(masterStatusFlags, previousMasterStatusFlags, nodeStatusRegister);
                }
            }
        }

        /// <summary>
        /// Handles the PrepareToSetMaster event.
        /// </summary>
        /// <param name="args">The arguments.</param>
        [EventHandler(typeof(PrepareToSetMasterEventArgs))]
        private void HandlePrepareToSetMaster(PrepareToSetMasterEventArgs args)
        {
            NodeConfigHelper nodeConfigHelper = NodeConfigHelper.Instance;
            string requestedMasterNode = args.MasterNode;
            string currentMasterNode = nodeConfigHelper.MasterNode;

            // Only the node named as the requested master acts on this; every other node ignores
            // it.
            if (String.Compare(_MachineName, requestedMasterNode, true) == 0)
            {
                // Case-insensitive, so a change only in letter case is not reported as a master
                // change.
                bool change = (String.Compare(currentMasterNode, requestedMasterNode, true) != 0);
                MasterNodeChangedHandler beforeMasterNodeChanged = _BeforeMasterNodeChanged;
                if (change && beforeMasterNodeChanged != null)
                {
                    beforeMasterNodeChanged(requestedMasterNode, currentMasterNode);
                }
                // SetMaster is published even when the master is unchanged; only the Before
                // notification depends on a change.
                EventMediatorFacade.Publish(new SetMasterEventArgs(args.MasterNode));
            }
        }

        /// <summary>
        /// Handles the SetMaster event.
        /// </summary>
        /// <param name="masterNodeName">The name of the new master node.</param>
        [EventHandler(typeof(SetMasterEventArgs))]
        private void HandleSetMaster(string masterNodeName)
        {
            // Unlike HandlePrepareToSetMaster, this is skipped while disabled.
            if (!_Enabled)
                return;

            // Read before SetMaster so handlers receive the previous master node name.
            string currentMasterNode = NodeConfigHelper.Instance.MasterNode;
            MasterNodeChangedHandler beforeMasterNodeSet = _BeforeMasterNodeSet;
            if (beforeMasterNodeSet != null)
            {
                beforeMasterNodeSet(masterNodeName, currentMasterNode);
            }
            NodeStatusRegister.Instance.SetMaster(masterNodeName);
            MasterNodeChangedHandler afterMasterNodeSet = _AfterMasterNodeSet;
            if (afterMasterNodeSet != null)
            {
                afterMasterNodeSet(masterNodeName, currentMasterNode);
            }
        }
        #endregion


		public static MasterAvailabilityHandler Instance
		{
			[System.Diagnostics.DebuggerStepThrough]
			get
			{
				return _Instance;
			}
		}

		/// <summary>
		/// The single instance of the MasterAvailabilityHandler.
		/// </summary>
	    private static MasterAvailabilityHandler _Instance;

        private NodeStatusRegister _NodeStatusRegister;
		private string _MachineName;

		private bool _Enabled;

		private MasterStatusChangedHandler _BeforeMasterStatusChanged;
		private MasterStatusChangedHandler _AfterMasterStatusChanged;
		private MasterNodeChangedHandler _BeforeMasterNodeChanged;
		private MasterNodeChangedHandler _BeforeMasterNodeSet;
		private MasterNodeChangedHandler _AfterMasterNodeSet;
		private EventHandler<EventArgs> _MasterStartingLocally;
		private EventHandler<EventArgs> _MasterAvailable;
		private EventHandler<EventArgs> _MasterUnvailable;

		/// <summary>
		/// Stores the availability of the MasterServer.
		/// </summary>
		private MasterAvailability _MasterAvailability;

		/// <summary>
		/// Gets the MasterAvailability.
		/// </summary>
		public MasterAvailability MasterAvailability
		{
			get 
			{
				return _MasterAvailability;
			}
            private set
            {
                // The old value is kept because notifications fire only on certain transitions,
                // not on every assignment.
                MasterAvailability oldValue = _MasterAvailability;
                _MasterAvailability = value;
                switch (value)
                {
                    case MasterAvailability.MasterStartingLocally:
                        // Fires only when coming from unavailable; going from available straight
                        // to starting locally raises nothing.
                        if (oldValue == MasterAvailability.MasterUnvailable &&
                            _MasterStartingLocally != null)
                        {
  							DelegateHelper.SafeInvoke(_MasterStartingLocally,
                                this, EventArgs.Empty);
                            // Republishing the last status happens only when a
                            // MasterStartingLocally subscriber exists, because it sits inside the
                            // same check.
                            EventMediatorFacade.Publish(_NodeStatusRegister.LastMasterStatusChangedEventArgs);
                        }
                        break;

                    case MasterAvailability.MasterAvailable:
                        if (oldValue == MasterAvailability.MasterUnvailable &&
                            _MasterAvailable != null)
                        {
							DelegateHelper.SafeInvoke(_MasterAvailable, this, EventArgs.Empty);
                        }
                        break;

                    case MasterAvailability.MasterUnvailable:
                        // Raised when leaving either online state; setting unavailable when
                        // already unavailable does nothing.
                        if (((oldValue == MasterAvailability.MasterStartingLocally) ||
                            (oldValue == MasterAvailability.MasterAvailable)) &&
                            _MasterUnvailable != null)
                        {
							DelegateHelper.SafeInvoke(_MasterUnvailable, this, EventArgs.Empty);
                        }
                        break;
                }
            }
		}
	}
}
