/*
 * A singleton that publishes a node status notification at once when Start is called, then again
 * on each tick of a timer. The timer's interval is a quarter of the node status time-out. Each
 * notification gathers the machine name, the configured master, readiness, master status flags,
 * the last failed call to the master, simulate mode, the software and schema versions and the last
 * local and global data update times. It reads these from the node status register, the node
 * config and the database facade. The static constructor records the singleton's instantiation
 * state before and after creating the instance, and Stop only halts the timer.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Timers;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    /// <summary>
    /// Publishes this node's status to every node, the NodeStatusRegister of this node included,
    /// often enough that the node does not time out in their registers.
    /// </summary>
    public class LocalApplicationStatusReporter
    {
        #region Private variables

        private static readonly LocalApplicationStatusReporter _Instance;
        private Timer _ReportTimer;

        #endregion

        #region Construction

        public static LocalApplicationStatusReporter Instance
        {
            [DebuggerStepThrough]
            get { return _Instance; }
        }

        static LocalApplicationStatusReporter()
        {
            // Instantiating is recorded before the instance exists and Instantiated after, so the
            // registry can tell a half-built singleton from a finished one; DeclaringType is this
            // class.
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
            _Instance = new LocalApplicationStatusReporter();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
        }

        /// <summary>
        /// With a time-out period of 20000 ms, the timer fires every 5000 ms. A new Timer starts
        /// disabled and repeats once started, so ticks continue until Stop.
        /// </summary>
        private LocalApplicationStatusReporter()
        {
            // Four reports within one time-out period, so a lost datagram does not drop the node.
            _ReportTimer = new Timer(AppSettingsHelper.NodeStatusNotificationTimeoutPeriod / 4);
            _ReportTimer.Elapsed += new ElapsedEventHandler(_ReportTimer_Elapsed);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reports the status now and then on every tick of the timer.
        /// </summary>
        public void Start()
        {
            // Reporting before the timer starts puts the node in the registers at once instead of
            // after the first interval. An exception here reaches the caller, unlike one raised on
            // a tick.
            ReportStatus();
            _ReportTimer.Start();
        }

        public void Stop()
        {
            // A tick already running may still publish after this returns.
            _ReportTimer.Stop();
        }

        #endregion

        #region Private methods

        private void _ReportTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ReportStatus();
            }
            catch (Exception exception)
            {
                // A failed report is logged rather than rethrown, and the next tick tries again.
                ExceptionManager.Publish(exception);
            }
        }

        private void ReportStatus()
        {
            NodeStatusRegister nodeStatusRegister = NodeStatusRegister.Instance;
            NodeConfigHelper nodeConfigHelper = NodeConfigHelper.Instance;

            // Every value is read afresh on each report, so a change in readiness or master flags
            // shows in the next notification.
            EventMediatorFacade.Publish(new NodeStatusNotificationEventArgs(
                DateTime.Now,
                Environment.MachineName,
                nodeConfigHelper.MasterNode,
                nodeStatusRegister.ReadyToActAsMaster,
                SoftwareVersionHelper.SoftwareVersion,
                nodeStatusRegister.MasterStatusFlags,
                nodeStatusRegister.TimeLastCallToMasterFailed,
                nodeConfigHelper.SimulateMode,
                DatabaseFacade.Instance.LastLocalDataUpdate,
                DatabaseFacade.Instance.LastGlobalDataUpdate,
                DatabaseVersion.SchemaVersions));
        }

        #endregion
    }
}
