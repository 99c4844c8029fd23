/*
 * Publishes status notifications in the name of other nodes and checks how this node's
 * NodeStatusRegister, its master status flags and the handlers built on them respond. Most tests
 * begin with WaitForThisNodeAlone, because notifications from an earlier test keep their entries
 * alive until they lapse. Notify sends one notification. NotifyUntil and the inline loops resend
 * it on every poll, so the entry stays fresh until the awaited state shows. StatusSubscriber is
 * subscribed through EventMediatorFacade and records the mediator's events as strings, which the
 * tests look up with Has and Count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.ServerStatusTracking;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// The master status this node (NODE2, whose master is NODE1) works out from the status
    /// notifications of other nodes, and what follows from it. The other nodes are played by
    /// notifications the tests publish; each lapses after the notification time-out.
    /// </summary>
    public class NodeStatusTests
    {
        /// <summary>
        /// This is the limit for every wait in these tests. They wait for a lapse with this same
        /// limit, so each notification must time out well within it.
        /// </summary>
        private const int Timeout = 8000;

        /// <summary>
        /// The mediator finds these private methods by their EventHandler attributes and calls them
        /// on its own threads. That is why every access to Calls takes the lock.
        /// </summary>
        private class StatusSubscriber
        {
            public readonly List<string> Calls = new List<string>();

            [EventHandler(typeof(AvailableNodesChangedEventArgs))]
            private void HandleAvailableNodesChanged(List<string> availableNodeList, List<string> previousAvailableNodeList)
            {
                // The node names are joined in list order with commas, so "NODE2,NODE1" and
                // "NODE1,NODE2" are different entries.
                lock (Calls) Calls.Add("nodes " + string.Join(",", availableNodeList.ToArray()));
            }

            [EventHandler(typeof(MasterNodeChangedEventArgs))]
            private void HandleMasterNodeChanged(string masterNode, string previousMasterNode)
            {
                // The entry is recorded as previous>new, for example "master NODE1>NODE2" when
                // this node is made master.
                lock (Calls) Calls.Add("master " + previousMasterNode + ">" + masterNode);
            }

            [EventHandler(typeof(NodeStatusRegisterEntryTimedOutEventArgs))]
            private void HandleTimedOut(NodeStatusRegisterEntry entry)
            {
                lock (Calls) Calls.Add("timed out " + entry.MachineName);
            }

            public bool Has(string call)
            {
                lock (Calls) return Calls.Contains(call);
            }

            public int Count(string call)
            {
                // Counting exact matches, rather than testing for presence, lets a test prove that
                // an event fired only once.
                lock (Calls) return Calls.FindAll(c => c == call).Count;
            }
        }

        private static NodeStatusRegister Register
        {
            get { return NodeStatusRegister.Instance; }
        }

        /// <summary>
        /// Publishes a status notification of another node, as its LocalApplicationStatusReporter would.
        /// </summary>
        private static void Notify(string machineName, string masterNode, string softwareVersion, MasterStatusFlags masterStatusFlags)
        {
            // The notification is stamped with the current time, which starts the time-out for
            // this node's entry again. It always reports the current schema versions from
            // DatabaseVersion, so only the name, master, software version and flags vary between
            // tests.
            EventMediatorFacade.Publish(new NodeStatusNotificationEventArgs(DateTime.Now, machineName, masterNode, true,
                softwareVersion, masterStatusFlags, DateTime.MinValue, false, DateTime.Now, DateTime.Now, DatabaseVersion.SchemaVersions));
        }

        /// <summary>
        /// Notifies for another node until this node's master status is <paramref name="expected"/>.
        /// </summary>
        private static bool NotifyUntil(string machineName, string masterNode, string softwareVersion, MasterStatusFlags flags, MasterStatusFlags expected)
        {
            // The poll resends the notification before each check, so the entry cannot lapse while
            // the test is waiting. It returns false if the flags have not reached the expected
            // value by the end of Timeout.
            return TestSupport.WaitUntil(delegate()
            {
                Notify(machineName, masterNode, softwareVersion, flags);
                return Register.MasterStatusFlags == expected;
            }, Timeout);
        }

        /// <summary>
        /// Waits until the notifications of earlier tests have lapsed.
        /// </summary>
        private static void WaitForThisNodeAlone()
        {
            // AvailableNodes always contains this node itself, as the later check for exactly {
            // "NODE2" } shows. A count of 1 therefore means every other node has lapsed.
            Assert.True(TestSupport.WaitUntil(() => Register.AvailableNodes.Count == 1, Timeout));
        }

        [Fact]
        public void MasterOnlineWhileItsNotificationsArriveAndUnavailableOnceTheyStop()
        {
            WaitForThisNodeAlone();
            // With only this node available, its configured master NODE1 is the one candidate but
            // is not among the available nodes.
            Assert.Equal(MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeNotAmongAvailableNodes, Register.MasterStatusFlags);

            StatusSubscriber subscriber = new StatusSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                // NODE1 names itself master, runs this node's software version and sends no flags.
                // Only OnlyOneMasterNodeCandidate should then remain, because the not-available
                // flag drops.
                Assert.True(NotifyUntil("NODE1", "NODE1", SoftwareVersionHelper.SoftwareVersion, 0, MasterStatusFlags.OnlyOneMasterNodeCandidate));
                Assert.True(Register.Online);
                Assert.Equal("NODE1", Register.MasterNodeCandidate);
                // The order of the available nodes is not fixed, so either order is accepted.
                Assert.True(TestSupport.WaitUntil(() => subscriber.Has("nodes NODE2,NODE1") || subscriber.Has("nodes NODE1,NODE2"), Timeout));

                // The master's entry times out, once, and the node is dropped from the available nodes.
                Assert.True(TestSupport.WaitUntil(() => MasterStatusHelper.IsMasterUnvailable(Register.MasterStatusFlags), Timeout));
                Assert.Equal(new List<string> { "NODE2" }, Register.AvailableNodes);
                Assert.True(TestSupport.WaitUntil(() => subscriber.Has("nodes NODE2"), Timeout));
                // The extra second leaves room for a repeated time-out event. Without it, the
                // count of 1 could pass before a duplicate arrives.
                Thread.Sleep(1000);
                Assert.Equal(1, subscriber.Count("timed out NODE1"));
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void SoftwareVersionOfTheMasterIsComparedWithThisNodes()
        {
            WaitForThisNodeAlone();
            Assert.True(NotifyUntil("NODE1", "NODE1", "999.0.0.0", 0,
                MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeHasNewerSoftwareVersion));
            Assert.True(MasterStatusHelper.IsSoftwareTooOld(Register.MasterStatusFlags));

            Assert.True(NotifyUntil("NODE1", "NODE1", "0.0.0.1", 0,
                MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeHasOlderSoftwareVersion));
            Assert.True(MasterStatusHelper.IsSoftwareTooNew(Register.MasterStatusFlags));
        }

        [Fact]
        public void NodesNamingDifferentMastersOrAskingForASelectionAreFlagged()
        {
            WaitForThisNodeAlone();
            Assert.True(TestSupport.WaitUntil(delegate()
            {
                // NODE3 names itself master while this node names NODE1. With two candidates, a
                // master selection is required.
                Notify("NODE3", "NODE3", SoftwareVersionHelper.SoftwareVersion, 0);
                return MasterStatusHelper.IsMasterSelectionRequired(Register.MasterStatusFlags);
            }, Timeout));
            // Required selection also counts as indeterminate, through the extension method on the
            // flags.
            Assert.True(Register.MasterStatusFlags.IsMasterStatusIndeterminate());

            // NODE3 must lapse first, or its conflicting claim would still be present for the
            // second half of the test.
            WaitForThisNodeAlone();
            Assert.True(TestSupport.WaitUntil(delegate()
            {
                // The flag that NODE1 sends is read by this node as a selection request from some
                // node.
                Notify("NODE1", "NODE1", SoftwareVersionHelper.SoftwareVersion, MasterStatusFlags.AnotherNodeIsRequestingMasterSelection);
                return MasterStatusHelper.IsMasterSelectionRequestedByAnyNode(Register.MasterStatusFlags);
            }, Timeout));
        }

        [Fact]
        public void MasterAvailabilityEventsFollowTheMasterStatus()
        {
            WaitForThisNodeAlone();
            MasterAvailabilityHandler handler = MasterAvailabilityHandler.Instance;
            List<string> calls = new List<string>();
            EventHandler<EventArgs> available = delegate { lock (calls) calls.Add("available"); };
            EventHandler<EventArgs> unavailable = delegate { lock (calls) calls.Add("unavailable"); };
            // The flags are recorded through their enum names. A single flag gives, for example,
            // "before OnlyOneMasterNodeCandidate", which is the string the asserts below look for.
            MasterStatusChangedHandler before = delegate(MasterStatusFlags flags, MasterStatusFlags previous, IDictionary table) { lock (calls) calls.Add("before " + flags); };
            MasterStatusChangedHandler after = delegate(MasterStatusFlags flags, MasterStatusFlags previous, IDictionary table) { lock (calls) calls.Add("after " + flags); };

            // The availability events are raised only while the handler is enabled.
            handler.Enabled = true;
            handler.MasterAvailable += available;
            handler.MasterUnavailable += unavailable;
            handler.BeforeMasterStatusChanged += before;
            handler.AfterMasterStatusChanged += after;
            try
            {
                Assert.Equal(MasterAvailability.MasterUnvailable, handler.MasterAvailability);
                Assert.True(NotifyUntil("NODE1", "NODE1", SoftwareVersionHelper.SoftwareVersion, 0, MasterStatusFlags.OnlyOneMasterNodeCandidate));
                Assert.True(TestSupport.WaitUntil(() => calls.Contains("available"), Timeout));
                Assert.Equal(MasterAvailability.MasterAvailable, handler.MasterAvailability);
                // The order checked here is before-handlers, then the availability event, then
                // after-handlers, all for one status change.
                Assert.True(calls.IndexOf("before OnlyOneMasterNodeCandidate") < calls.IndexOf("available"));
                Assert.True(calls.IndexOf("after OnlyOneMasterNodeCandidate") > calls.IndexOf("available"));

                Assert.True(TestSupport.WaitUntil(() => calls.Contains("unavailable"), Timeout));
                Assert.Equal(MasterAvailability.MasterUnvailable, handler.MasterAvailability);
                // NotifyUntil sent many notifications, but MasterAvailable was raised only once.
                // The event fires on a change of availability, not on each notification.
                Assert.Single(calls.FindAll(c => c == "available"));
            }
            finally
            {
                handler.MasterAvailable -= available;
                handler.MasterUnavailable -= unavailable;
                handler.BeforeMasterStatusChanged -= before;
                handler.AfterMasterStatusChanged -= after;
            }
        }

        [Fact]
        public void MediaServerIsAvailableWhileItsNodeIs()
        {
            WaitForThisNodeAlone();
            MediaServerAvailabilityHandler handler = MediaServerAvailabilityHandler.Instance;
            try
            {
                // No notification from NODE3 exists yet, so the media server starts out
                // unavailable.
                handler.MediaServer = "NODE3";
                Assert.Equal(MediaServerStatus.Unavailable, handler.MediaServerAvailable);

                Assert.True(TestSupport.WaitUntil(delegate()
                {
                    // NODE3 names NODE1 as its master, which agrees with this node, so only its
                    // presence as a node is at stake.
                    Notify("NODE3", "NODE1", SoftwareVersionHelper.SoftwareVersion, 0);
                    return handler.MediaServerAvailable == MediaServerStatus.Available;
                }, Timeout));
                Assert.True(TestSupport.WaitUntil(() => handler.MediaServerAvailable == MediaServerStatus.Unavailable, Timeout));
            }
            finally
            {
                // An empty media server name gives NotSet, which is checked right after. Clearing
                // the name here also keeps NODE3 from being watched by later tests.
                handler.MediaServer = "";
            }
            Assert.Equal(MediaServerStatus.NotSet, handler.MediaServerAvailable);

            // A media server named by another part of the node is checked too.
            EventMediatorFacade.Publish(new MediaServerChangedEventArgs("NODE3"));
            // The handler picks NODE3 up from the event. NODE3 stopped notifying earlier, so it
            // ends up unavailable.
            Assert.True(TestSupport.WaitUntil(() => handler.MediaServerAvailable == MediaServerStatus.Unavailable, Timeout));
            // The name set through the event is cleared again, as the finally block above does for
            // its own setting.
            handler.MediaServer = "";
        }

        [Theory]
        [InlineData(MasterStatusFlags.OnlyOneMasterNodeCandidate, "NODE1 IS THE MASTER NODE", "", "", "Return")]
        [InlineData(MasterStatusFlags.MasterNodeIsPointingToOtherMasterNode, "MASTER SELECTION REQUIRED", "", "PLEASE SELECT A MASTER NODE", "Ignore|Conflict")]
        [InlineData(MasterStatusFlags.ANodeRequestedMasterSelection, "MASTER SELECTION REQUESTED", "", "PLEASE SELECT A MASTER NODE", "Cancel|Master|Selection")]
        [InlineData(MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeNotAmongAvailableNodes | MasterStatusFlags.MasterNodeHasNewerSoftwareVersion,
            "MASTER UNAVAILABLE", "SOFTWARE OLDER THAN SOFTWARE ON MASTER", "", "Return")]
        [InlineData(MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeHasOlderSoftwareVersion,
            "SOFTWARE NEWER THAN SOFTWARE ON MASTER", "", "", "Return")]
        public void StatusTextsFollowTheFlags(MasterStatusFlags flags, string status, string compatibility, string action, string button)
        {
            // Invalid is passed as the previous flags and null as the table. The texts are worked
            // out from the new flags alone; in the fourth row, for example, the unavailable master
            // sets the status text, and newer software on the master adds the compatibility text.
            MasterStatusStringsHelper.UpdateStrings(flags, MasterStatusFlags.Invalid, null);

            Assert.Equal(status, MasterStatusStringsHelper.MasterStatusText);
            Assert.Equal(compatibility, MasterStatusStringsHelper.SoftwareCompatibityStatus);
            Assert.Equal(action, MasterStatusStringsHelper.ActionText);
            Assert.Equal(button, MasterStatusStringsHelper.ContinueButtonText);
        }

        [Fact]
        public void MasterNodeIsStoredInUpperCaseAndAnnounced()
        {
            NodeConfigHelper nodeConfig = NodeConfigHelper.Instance;
            StatusSubscriber subscriber = new StatusSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                // This node is NODE2, and its configured master is NODE1.
                Assert.False(nodeConfig.IsMaster);
                // The name is given in lower case on purpose, to check that it is stored in upper
                // case. Because "NODE2" then matches this node, IsMaster turns true.
                nodeConfig.MasterNode = "node2";

                Assert.Equal("NODE2", nodeConfig.MasterNode);
                Assert.True(nodeConfig.IsMaster);
                Assert.False(nodeConfig.SimulateMode);
                // Reading the file back checks that the setting was written to disk, not only held
                // in memory.
                NodeConfig stored = TestSupport.ReadXml<NodeConfig>(Path.Combine(DataDirectoryHelper.NodeConfigPath, "NodeConfig.xml"));
                Assert.Equal("NODE2", stored.NodeConfiguration[0].MasterNode);
                Assert.True(TestSupport.WaitUntil(() => subscriber.Has("master NODE1>NODE2"), Timeout));
            }
            finally
            {
                // NODE1 is restored as master, since the other tests assume NODE1 is this node's
                // master.
                nodeConfig.MasterNode = "NODE1";
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }
    }
}
