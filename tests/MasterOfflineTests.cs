/*
 * Starts the real master NODE1 in a child process and waits until this node sees it online. It
 * then stops the master, expecting exit code 0 and a stop message. Once this node reports the
 * master as unavailable, it checks that a change to global data fails and that model server
 * commands are refused with MasterStatusException.
 */
using System;
using System.Collections;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.Data.GlobalData;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.ModelServer;
using Torrimex.Navsuite.ServerStatusTracking;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// This node (NODE2) once its master NODE1 has stopped.
    /// </summary>
    public class MasterOfflineTests
    {
        [Fact]
        public void MasterStopsCleanlyAndGlobalDataCannotBeChangedWithoutIt()
        {
            using (MasterNodeProcess master = new MasterNodeProcess())
            {
                // The handler is enabled before the master starts, so it follows the master's
                // status through to the unavailable state that is awaited after the stop.
                MasterAvailabilityHandler.Instance.Enabled = true;
                master.Start();
                Assert.True(TestSupport.WaitUntil(() => NodeStatusRegister.Instance.Online, 15000), master.Output);

                Assert.Equal(0, master.Stop());
                Assert.Contains("NODE1 stopped", master.Output);
            }
            // This wait comes after the using block, so the master process has exited and its
            // folder is gone. The master counts as unavailable only once this node's entry for it
            // has lapsed.
            Assert.True(TestSupport.WaitUntil(() => MasterAvailabilityHandler.Instance.MasterAvailability == MasterAvailability.MasterUnvailable, 10000));

            Hashtable values = new Hashtable();
            values.Add("Id", 9);
            values.Add("Name", "Offline");
            Assert.Throws<DataCacheUpdateFailedException>(() => DataCacheHelper.AddRow(typeof(Charts), "Chart", values));

            Exception exceptionThrown;
            // TryExecuteCommand returns null and passes the MasterStatusException out, while
            // ExecuteCommand throws the same type.
            Assert.Null(ModelServerFacade.TryExecuteCommand(new DoNothingCommand(), out exceptionThrown));
            Assert.IsType<MasterStatusException>(exceptionThrown);
            Assert.Throws<MasterStatusException>(() => ModelServerFacade.ExecuteCommand(new DoNothingCommand()));
        }
    }
}
