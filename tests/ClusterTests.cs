/*
 * Tests run on this node, NODE2, against a NODE1 process that ClusterFixture starts once for the
 * whole class. The fixture seeds the master's Charts.xml with charts 1 and 4, starts NODE1 and
 * waits until this node's status register reports online. The tests reach the master's data cache
 * and model servers through remoting and send commands that run or fail there. They check that
 * global data changes are stored in the master's file, merged into this node's cache and announced
 * by events. One test also moves the master role to NODE2 and back again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Data.GlobalData;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.ModelServer;
using Torrimex.Navsuite.ServerStatusTracking;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Adds a chart with no scale to the global data of the node it runs on, and deletes another.
    /// </summary>
    [Serializable]
    public class ChangeChartsCommand : ICommand
    {
        private int _Id;
        private string _Name;
        private int _DeletedId;

        public ChangeChartsCommand(int id, string name, int deletedId)
        {
            _Id = id;
            _Name = name;
            _DeletedId = deletedId;
        }

        /// <summary>
        /// Runs on whichever node executes it; returning the machine name lets the caller see which
        /// node that was.
        /// </summary>
        public object Execute()
        {
            Hashtable values = new Hashtable();
            values.Add("Id", _Id);
            values.Add("Name", _Name);
            // Only Id and Name are given, so Scale stays DBNull, which
            // CommandRunsOnTheMasterAndItsChangeIsMergedHere checks.
            DataCacheHelper.AddRow(typeof(Charts), "Chart", values);
            // Chart 4 is one of the charts the fixture seeds.
            DataCacheHelper.DeleteRow(typeof(Charts), "Chart", _DeletedId);
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Fails on the node it runs on with the exception it was given.
    /// </summary>
    [Serializable]
    public class ThrowCommand : ICommand
    {
        /// <summary>
        /// The exception travels inside the serialized command, so it must serialize as well.
        /// </summary>
        private Exception _Exception;

        public ThrowCommand(Exception exception)
        {
            _Exception = exception;
        }

        public object Execute()
        {
            // Thrown on the executing node, so the caller sees whatever the server sends back for
            // it.
            throw _Exception;
        }
    }

    /// <summary>
    /// Starts NODE1 as the master of this node (NODE2) and of itself.
    /// </summary>
    public sealed class ClusterFixture : IDisposable
    {
        /// <summary>
        /// Created with the fixture and disposed with it, so every test in the class shares one
        /// NODE1 process.
        /// </summary>
        internal readonly MasterNodeProcess Master = new MasterNodeProcess();

        public ClusterFixture()
        {
            Charts charts = new Charts();
            // The columns are Id, Name and Scale.
            charts.Tables["Chart"].Rows.Add(1, "Harbour", 50000);
            charts.Tables["Chart"].Rows.Add(4, "Wreck", 2000);
            TestSupport.WriteXml(charts, Master.GlobalDataPath("Charts.xml"));

            // Enabled here as Program.Start does on a node, before the master starts.
            MasterAvailabilityHandler.Instance.Enabled = true;
            Master.Start();
            // Waits up to 15 s; the exception carries the master's output so a failed start can be
            // read in the test log.
            if (!TestSupport.WaitUntil(() => NodeStatusRegister.Instance.Online, 15000))
            {
                throw new TimeoutException("NODE1 did not come online: " + Master.Output);
            }
        }

        public void Dispose()
        {
            // Ends the master process once the class's tests are done.
            Master.Dispose();
        }
    }

    /// <summary>
    /// This node (NODE2) working with its master NODE1 through remoting and remote events.
    /// </summary>
    public class ClusterTests : IClassFixture<ClusterFixture>
    {
        /// <summary>
        /// Ten seconds, used by each wait on the master or on events.
        /// </summary>
        private const int Timeout = 10000;
        private MasterNodeProcess _Master;

        public ClusterTests(ClusterFixture fixture)
        {
            _Master = fixture.Master;
        }

        /// <summary>
        /// Its handlers are found through their EventHandler attributes once it is subscribed to
        /// the event mediator. Each list is locked because the test reads it while events are being
        /// delivered.
        /// </summary>
        private class UpdateSubscriber
        {
            public readonly List<DataCacheUpdateEventArgs> Updates = new List<DataCacheUpdateEventArgs>();
            public readonly List<string> MasterChanges = new List<string>();

            [EventHandler(typeof(DataCacheUpdateEventArgs))]
            private void HandleDataCacheUpdate(DataCacheUpdateEventArgs args)
            {
                lock (Updates) Updates.Add(args);
            }

            [EventHandler(typeof(MasterNodeChangedEventArgs))]
            private void HandleMasterNodeChanged(string masterNode, string previousMasterNode)
            {
                // Stored as previous>new, for example NODE1>NODE2.
                lock (MasterChanges) MasterChanges.Add(previousMasterNode + ">" + masterNode);
            }
        }

        private static bool HasChart(DataSet dataSet, int id)
        {
            // Locks the data set so a concurrent merge into the cached set cannot change the rows
            // during the lookup.
            lock (dataSet) return dataSet.Tables["Chart"].Rows.Find(id) != null;
        }

        [Fact]
        public void MasterAnswersOnItsRemotingServers()
        {
            Exception exceptionThrown;
            DataCacheServer.DataCacheServer dataCacheServer = (DataCacheServer.DataCacheServer)Activator.GetObject(
                typeof(DataCacheServer.DataCacheServer), DataCacheServerFacade.GetDataCacheServerUrl(MasterNodeProcess.MachineName));
            // DoNothingCommand only shows that the server answers; a failure comes back through
            // exceptionThrown instead of being thrown.
            dataCacheServer.TryExecuteCommand(new DoNothingCommand(), out exceptionThrown);
            Assert.Null(exceptionThrown);

            ModelServer.ModelServer modelServer = (ModelServer.ModelServer)Activator.GetObject(
                typeof(ModelServer.ModelServer), ModelServerFacade.GetModelServerUrl(MasterNodeProcess.MachineName));
            modelServer.TryExecuteCommand(new DoNothingCommand(), out exceptionThrown);
            Assert.Null(exceptionThrown);

            // NODE1 must also appear among the nodes this node's register sees.
            Assert.Contains(MasterNodeProcess.MachineName, NodeStatusRegister.Instance.AvailableNodes);
        }

        [Fact]
        public void MasterStatusExceptionsComeBackFromTheMaster()
        {
            Exception exceptionThrown;
            ModelServer.ModelServer modelServer = (ModelServer.ModelServer)Activator.GetObject(
                typeof(ModelServer.ModelServer), ModelServerFacade.GetModelServerUrl(MasterNodeProcess.MachineName));

            // Two flags are combined so the test can check that both survive the trip back.
            MasterStatusFlags flags = MasterStatusFlags.OnlyOneMasterNodeCandidate | MasterStatusFlags.MasterNodeNotAmongAvailableNodes;
            // The exception travels to NODE1 inside the command, is thrown there and comes back
            // through exceptionThrown. Both the exception's own flags and those of its event
            // arguments are compared.
            modelServer.TryExecuteCommand(new ThrowCommand(new MasterStatusException(new MasterStatusChangedEventArgs(flags, MasterStatusFlags.Invalid, null))), out exceptionThrown);
            MasterStatusException masterStatusException = Assert.IsType<MasterStatusException>(exceptionThrown);
            Assert.Equal(flags, masterStatusException.MasterStatusFlags);
            Assert.Equal(flags, masterStatusException.MasterStatusChangedEventArgs.MasterStatusFlags);

            modelServer.TryExecuteCommand(new ThrowCommand(new MasterSelectionRequiredException("select a master")), out exceptionThrown);
            // Only the message is compared for this exception type.
            Assert.Equal("select a master", Assert.IsType<MasterSelectionRequiredException>(exceptionThrown).Message);
        }

        [Fact]
        public void GlobalChangeRunsOnTheMasterAndIsAnnounced()
        {
            UpdateSubscriber subscriber = new UpdateSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                Hashtable values = new Hashtable();
                values.Add("Id", 2);
                values.Add("Name", "Strait");
                // Charts is global data, so the row is added on the master. The test checks this
                // node's cache, the master's file and the published update.
                DataCacheHelper.AddRow(typeof(Charts), "Chart", values);

                Assert.True(HasChart(DataCache.Instance.GetDataSet(typeof(Charts)), 2));
                Charts stored = TestSupport.ReadXml<Charts>(_Master.GlobalDataPath("Charts.xml"));
                Assert.NotNull(stored.Tables["Chart"].Rows.Find(1));
                Assert.NotNull(stored.Tables["Chart"].Rows.Find(2));

                // The event can arrive after the call returns, so it is waited for.
                Assert.True(TestSupport.WaitUntil(() => subscriber.Updates.Count > 0, Timeout));
                DataCacheUpdateEventArgs update;
                lock (subscriber.Updates) update = subscriber.Updates[0];
                // NODE2 is the client that made the change; the source of the new cache version is
                // NODE1.
                Assert.Equal("NODE2", update.ClientMachineName);
                Assert.Equal(MasterNodeProcess.MachineName, update.ServerDataCacheVersionInfo.SourceMachineName);
                Assert.NotNull(update.Updates.Tables["Chart"].Rows.Find(2));
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void CommandRunsOnTheMasterAndItsChangeIsMergedHere()
        {
            // The set is loaded before the command runs, so chart 3 has to arrive in a set that is
            // already cached.
            DataSet charts = DataCache.Instance.GetDataSet(typeof(Charts), true);

            Assert.True(HasChart(charts, 4));

            // The command runs on the master, so it returns NODE1's name.
            Assert.Equal(MasterNodeProcess.MachineName, ModelServerFacade.ExecuteCommand(new ChangeChartsCommand(3, "Sound", 4)));

            // The change reaches this node's cache after the command returns, so both the addition
            // and the deletion are polled for.
            Assert.True(TestSupport.WaitUntil(() => HasChart(DataCache.Instance.GetDataSet(typeof(Charts)), 3), Timeout));
            Assert.True(TestSupport.WaitUntil(() => !HasChart(DataCache.Instance.GetDataSet(typeof(Charts)), 4), Timeout));
            DataSet merged = DataCache.Instance.GetDataSet(typeof(Charts));
            // Scale was never given, so it stays DBNull after the merge.
            lock (merged) Assert.Equal(DBNull.Value, merged.Tables["Chart"].Rows.Find(3)["Scale"]);
            Assert.NotNull(TestSupport.ReadXml<Charts>(_Master.GlobalDataPath("Charts.xml")).Tables["Chart"].Rows.Find(3));
        }

        [Fact]
        public void EveryNodeStoresTheSelectedMaster()
        {
            UpdateSubscriber subscriber = new UpdateSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            string localNodeConfigPath = Path.Combine(DataDirectoryHelper.NodeConfigPath, "NodeConfig.xml");
            try
            {
                // Asks the nodes to make NODE2 the master; both config files and the change event
                // are then polled.
                EventMediatorFacade.Publish(new PrepareToSetMasterEventArgs("NODE2"));

                Assert.True(TestSupport.WaitUntil(() => StoredMaster(_Master.NodeConfigPath) == "NODE2", Timeout));
                Assert.True(TestSupport.WaitUntil(() => StoredMaster(localNodeConfigPath) == "NODE2", Timeout));
                Assert.True(TestSupport.WaitUntil(() => subscriber.MasterChanges.Contains("NODE1>NODE2"), Timeout));
            }
            finally
            {
                // Only the named node answers a selection: NODE1 hands the master role back.
                EventMediatorFacade.Publish(new PrepareToSetMasterEventArgs(MasterNodeProcess.MachineName));
                EventMediatorFacade.Unsubscribe(subscriber);
            }
            // These checks follow the finally, so the master role is back on NODE1 before the test
            // ends and the class's other tests still find it as master.
            Assert.True(TestSupport.WaitUntil(() => StoredMaster(localNodeConfigPath) == "NODE1", Timeout));
            Assert.True(TestSupport.WaitUntil(() => StoredMaster(_Master.NodeConfigPath) == "NODE1", Timeout));
            // Waits until the register reports online again, as the fixture did.
            Assert.True(TestSupport.WaitUntil(() => NodeStatusRegister.Instance.Online, Timeout));
        }

        private static string StoredMaster(string nodeConfigPath)
        {
            try
            {
                // The master is read from the first NodeConfiguration row.
                return TestSupport.ReadXml<NodeConfig>(nodeConfigPath).NodeConfiguration[0].MasterNode;
            }
            catch (IOException)
            {
                // Read while the node was writing it.
                return null;
            }
        }
    }
}
