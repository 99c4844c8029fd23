/*
 * Tests one node's data cache with local data only. Routes.xml and Tracks.xml are written to the
 * local current and defaults folders, the cache loads them, and rows are added, changed and
 * deleted through DataCacheHelper and cache accessors. The tests then check the cached set, the
 * stored file, the update count and the published events. Most tests rewrite Routes.xml first, so
 * changes made by earlier tests do not carry over. The helpers build file paths, write routes
 * numbered from 1 and read route names back.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.DataCacheServerCommands;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// The data cache of one node, with local data only: loading, row changes, compound
    /// accesses, refreshes and the database facade's saves.
    /// </summary>
    public class DataCacheTests
    {
        /// <summary>
        /// The name by which the cache and its update events refer to the Routes set.
        /// </summary>
        private static readonly string _RoutesName = typeof(Routes).AssemblyQualifiedName;

        /// <summary>
        /// Counts the CachedDataSetUpdatedEventArgs published for the Routes set.
        /// </summary>
        private class UpdateCounter
        {
            private int _Count;

            public int Count
            {
                // Locked because the test polls Count while the handler increments it on delivery
                // of an event.
                get { lock (this) return _Count; }
            }

            [EventHandler(typeof(CachedDataSetUpdatedEventArgs))]
            private void HandleCachedDataSetUpdated(string dataSetName)
            {
                // Events for other data sets are ignored.
                if (dataSetName == _RoutesName)
                {
                    lock (this) _Count++;
                }
            }
        }

        /// <summary>
        /// Returns the number of routes, so a compound access has results to order.
        /// </summary>
        [Serializable]
        private class RouteCountAccessor : BaseCacheAccessor
        {
            public RouteCountAccessor()
            {
                // Names the data set this accessor reads.
                _RequiredDataSetName = _RoutesName;
            }

            public override object AccessCache(DataSet dataSet)
            {
                // The count becomes this accessor's result in a compound access.
                return dataSet.Tables["Route"].Rows.Count;
            }
        }

        internal static string LocalCurrent(string fileName)
        {
            return Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), fileName);
        }

        internal static string LocalDefaults(string fileName)
        {
            return Path.Combine(DataDirectoryHelper.CurrentSchemaDefaultsPath(DataType.LocalData), fileName);
        }

        /// <summary>
        /// Writes routes 1, 2, ... with the given names to <paramref name="path"/>.
        /// </summary>
        internal static void WriteRoutes(string path, params string[] names)
        {
            Routes routes = new Routes();
            for (int i = 0; i < names.Length; i++)
            {
                // Notes is left null, and each name gets an id one above its index, so "Harbour",
                // "Reef" give routes 1 and 2.
                routes.Tables["Route"].Rows.Add(i + 1, names[i], null);
            }
            TestSupport.WriteXml(routes, path);
        }

        /// <summary>
        /// Writes the current Routes.xml and removes a left-over _Routes.xml.
        /// </summary>
        internal static void WriteCurrentRoutes(params string[] names)
        {
            // GetDataSetCommandTakesALeftOverTempFileOnlyWhenReadable shows that a readable
            // _Routes.xml is taken in place of Routes.xml, so it is removed first.
            File.Delete(LocalCurrent("_Routes.xml"));
            WriteRoutes(LocalCurrent("Routes.xml"), names);
        }

        internal static string RouteName(DataSet routes, int id)
        {
            DataRow row = routes.Tables["Route"].Rows.Find(id);
            // Null when there is no route with that id.
            return row == null ? null : (string)row["Name"];
        }

        private static Hashtable Values(params object[] columnsAndValues)
        {
            Hashtable values = new Hashtable();
            // Arguments alternate column name and value, so Values("Id", 2, "Name", "Reef") gives
            // two entries.
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                values.Add(columnsAndValues[i], columnsAndValues[i + 1]);
            }
            return values;
        }

        /// <summary>
        /// The number of tracks in the file, or -1 while a save is replacing it.
        /// </summary>
        private static int TrackCount(string path)
        {
            try
            {
                return TestSupport.ReadXml<Tracks>(path).Tables["Track"].Rows.Count;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException)
            {
                return -1;
            }
        }

        [Fact]
        public void GetDataSetLoadsTheCurrentFileAndKeepsIt()
        {
            WriteCurrentRoutes("Harbour");

            DataSet routes = DataCache.Instance.GetDataSet(typeof(Routes), true);

            Assert.IsType<Routes>(routes);
            Assert.Equal("Harbour", RouteName(routes, 1));
            // The same object comes back by assembly-qualified name as by type, so the set is kept
            // rather than loaded again.
            Assert.Same(routes, DataCache.Instance.GetDataSet(_RoutesName));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetDataSetCommandTakesALeftOverTempFileOnlyWhenReadable(bool readable)
        {
            WriteCurrentRoutes("Saved");
            if (readable)
            {
                WriteRoutes(LocalCurrent("_Routes.xml"), "Interrupted");
            }
            else
            {
                // Cut short, so it cannot be read.
                File.WriteAllText(LocalCurrent("_Routes.xml"), "<Routes><Route><Id>");
            }

            // Executed directly instead of through the cache, so its own file handling is tested.
            DataSet routes = (DataSet)new GetDataSetCommand(_RoutesName, true).Execute();

            string expected = readable ? "Interrupted" : "Saved";
            Assert.Equal(expected, RouteName(routes, 1));
            // Whichever file wins becomes Routes.xml, and the temporary file is gone either way.
            Assert.Equal(expected, RouteName(TestSupport.ReadXml<Routes>(LocalCurrent("Routes.xml")), 1));
            Assert.False(File.Exists(LocalCurrent("_Routes.xml")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetDataSetRestoresAMissingOrBrokenFileFromDefaults(bool broken)
        {
            // The defaults hold a single route 1 named Factory. Whether the current file is
            // missing or torn, the cache and the rewritten current file must end up with exactly
            // that.
            WriteRoutes(LocalDefaults("Routes.xml"), "Factory");
            File.Delete(LocalCurrent("_Routes.xml"));
            if (broken)
            {
                // Cut short after a whole row, as a save stopped part way would leave it.
                File.WriteAllText(LocalCurrent("Routes.xml"),
                    "<Routes><Route><Id>7</Id><Name>Torn</Name></Route><Route><Id>8</Id>");
            }
            else
            {
                File.Delete(LocalCurrent("Routes.xml"));
            }

            DataSet routes = DataCache.Instance.GetDataSet(typeof(Routes), true);

            // Only id 1 is present, so neither row 7 nor row 8 of the torn file survives.
            Assert.Equal(new object[] { 1 }, IdsOf(routes.Tables["Route"]));
            Assert.Equal("Factory", RouteName(routes, 1));
            Assert.Equal("Factory", RouteName(TestSupport.ReadXml<Routes>(LocalCurrent("Routes.xml")), 1));
        }

        private static object[] IdsOf(DataTable table)
        {
            ArrayList ids = new ArrayList();
            foreach (DataRow row in table.Rows)
            {
                ids.Add(row["Id"]);
            }
            return ids.ToArray();
        }

        [Fact]
        public void RowChangesAreCachedSavedCountedAndPublished()
        {
            WriteCurrentRoutes("Harbour");
            DataCache.Instance.GetDataSet(typeof(Routes), true);
            UpdateCounter counter = new UpdateCounter();
            EventMediatorFacade.Subscribe(counter);
            DateTime beforeChanges = DateTime.Now;
            try
            {
                DataCacheHelper.AddRow(typeof(Routes), "Route", Values("Id", 2, "Name", "Reef"));
                DataCacheHelper.UpdateRow(typeof(Routes), "Route", 1, "Name", "Outer harbour");
                // The second delete of route 2 finds no row; the expected count of 4 below shows
                // it is not counted as an update.
                DataCacheHelper.DeleteRow(typeof(Routes), "Route", 2);
                DataCacheHelper.DeleteRow(typeof(Routes), "Route", 2);
                IList waypoints = new ArrayList { new AddRowCacheAccessor(_RoutesName, "Waypoint", Values("Id", 30, "Name", "Buoy")) };
                // The waypoint accessor goes with the route's addition, and the RouteId of 3
                // checked below shows it takes the new route's id.
                DataCache.Instance.AccessDataCache(new AddRowCacheAccessor(_RoutesName, "Route", Values("Id", 3, "Name", "Channel"), waypoints));

                DataSet cached = DataCache.Instance.GetDataSet(typeof(Routes));
                Routes stored = TestSupport.ReadXml<Routes>(LocalCurrent("Routes.xml"));
                // The same checks hold for the cache and the file, so every change was also saved.
                foreach (DataSet routes in new DataSet[] { cached, stored })
                {
                    Assert.Equal("Outer harbour", RouteName(routes, 1));
                    Assert.Null(RouteName(routes, 2));
                    Assert.Equal("Channel", RouteName(routes, 3));
                    Assert.Equal(3, routes.Tables["Waypoint"].Rows.Find(30)["RouteId"]);
                }
                DataCacheEntry entry = (DataCacheEntry)DataCacheServerSingleton.Instance.ExecuteCommand(
                    new ReturnDataCacheEntryForClientCommand(_RoutesName));
                // The four counted changes are adding route 2, renaming route 1, deleting route 2
                // and adding route 3 with its waypoint.
                Assert.Equal(4, entry.UpdatesSinceRetrievedFromStorage);
                Assert.True(DatabaseFacade.Instance.LastLocalDataUpdate >= beforeChanges);
                // Events arrive after the calls return, so the count is polled; at least 4 are
                // expected.
                Assert.True(TestSupport.WaitUntil(() => counter.Count >= 4, 5000), "updates published: " + counter.Count);
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(counter);
            }
        }

        [Fact]
        public void CompoundAccessAppliesAllAndReturnsResultsInOrder()
        {
            WriteCurrentRoutes("Harbour");
            DataCache.Instance.GetDataSet(typeof(Routes), true);
            Routes updates = new Routes();
            updates.Tables["Route"].Rows.Add(1, "Merged", null);
            // The merge renames route 1 and adds route 3.
            updates.Tables["Route"].Rows.Add(3, "Channel", null);

            ArrayList results = (ArrayList)DataCache.Instance.AccessDataCache(new CompoundCacheAccessor(new ICacheAccessor[]
            {
                new RouteCountAccessor(),
                new AddRowCacheAccessor(_RoutesName, "Route", Values("Id", 2, "Name", "Reef")),
                new RouteCountAccessor(),
                new MergeUpdateCacheAccessor(updates),
                new RouteCountAccessor()
            }));

            // Results are kept in order. The add and merge accessors give null, and the counts 1,
            // 2 and 3 show that each step sees the changes made before it.
            Assert.Equal(new object[] { 1, null, 2, null, 3 }, results.ToArray());
            Routes stored = TestSupport.ReadXml<Routes>(LocalCurrent("Routes.xml"));
            Assert.Equal("Merged", RouteName(stored, 1));
            Assert.Equal("Reef", RouteName(stored, 2));
            Assert.Equal("Channel", RouteName(stored, 3));
        }

        [Fact]
        public void RefreshLocalDataReloadsFromStorage()
        {
            WriteCurrentRoutes("Before");
            DataCache.Instance.GetDataSet(typeof(Routes), true);
            // The file changes underneath the cache, which keeps Before until RefreshLocalData
            // reloads it.
            WriteCurrentRoutes("After");

            DataCache.Instance.RefreshLocalData();

            Assert.Equal("After", RouteName(DataCache.Instance.GetDataSet(typeof(Routes)), 1));
        }

        [Fact]
        public void SampledSavesAreThrottledAndTheLastIsKept()
        {
            // The sampler lasts for the process, so only this test uses the Tracks set.
            string file = LocalCurrent("Tracks.xml");
            TestSupport.WriteXml(new Tracks(), file);
            TestSupport.WriteXml(new Tracks(), LocalDefaults("Tracks.xml"));
            // With a 2 s sampler on Tracks, the first addition is written at once and the later
            // ones wait. The file therefore shows one track right away and all three only later.
            DatabaseFacade.Instance.AddSaveSampler(typeof(Tracks).FullName, TimeSpan.FromSeconds(2));
            DataCache.Instance.GetDataSet(typeof(Tracks), true);

            for (int id = 1; id <= 3; id++)
            {
                DataCacheHelper.AddRow(typeof(Tracks), "Track", Values("Id", id, "Name", "Track " + id));
            }

            Assert.Equal(1, TrackCount(file));
            // Polls for up to 6 s, three sampling periods.
            Assert.True(TestSupport.WaitUntil(() => TrackCount(file) == 3, 6000), "tracks saved: " + TrackCount(file));
        }

        [Fact]
        public void UpdateDataSetMergesIntoTheStoredFile()
        {
            WriteCurrentRoutes("Harbour", "Reef");
            Routes updates = new Routes();
            updates.Tables["Route"].Rows.Add(2, "Outer reef", null);
            updates.Tables["Route"].Rows.Add(3, "Channel", null);

            // Merges into the stored file: route 2 is renamed, route 3 is added and route 1 is
            // kept.
            DatabaseFacade.Instance.UpdateDataSet(updates);

            Routes stored = TestSupport.ReadXml<Routes>(LocalCurrent("Routes.xml"));
            Assert.Equal(new object[] { 1, 2, 3 }, IdsOf(stored.Tables["Route"]));
            Assert.Equal("Harbour", RouteName(stored, 1));
            Assert.Equal("Outer reef", RouteName(stored, 2));
        }
    }
}
