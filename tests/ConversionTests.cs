/*
 * Tests conversions that need no cluster. BackupDirectoryName parses, builds and compares backup
 * folder names by date. TablePopulationOrderCache gives tables parents first for inserts and
 * children first for deletes. DataSetToArrayConverter carries a data set through an array and
 * back, keeping row states, original values and nulls.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.ServerCommon;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Backup folder names, the table order of updates and the data set to array conversion.
    /// </summary>
    public class ConversionTests
    {
        [Fact]
        public void BackupDirectoryNameReadsBackWhatItBuildsAndComparesByTime()
        {
            // The name's parts are source machine, schema version, yyyyMMdd date, HHmmss time and
            // the user's name. The machine name NODE_1 contains an underscore of its own and is
            // still read whole, and the user's name keeps its space.
            BackupDirectoryName parsed = new BackupDirectoryName(Path.Combine("Backups", "NODE_1_3_20240105_142530_Before refit"));
            Assert.Equal("NODE_1", parsed.SourceMachine);
            Assert.Equal(3, parsed.SchemaVersion);
            Assert.Equal(new DateTime(2024, 1, 5, 14, 25, 30), parsed.BackupTime);
            Assert.Equal("Before refit", parsed.UserBackupName);

            // Built on this node (NODE2) for another machine's backup.
            BackupDirectoryName built = new BackupDirectoryName("Backups", "NODE1", 10, new DateTime(2024, 3, 1, 8, 0, 0), "Weekly");
            BackupDirectoryName reread;
            // Parsing the full path of a built name gives back every part, so building and parsing
            // agree.
            Assert.True(BackupDirectoryName.TryParse(built.FullName, out reread));
            Assert.Equal(built.Name, reread.Name);
            Assert.Equal("NODE1", reread.SourceMachine);
            Assert.Equal(10, reread.SchemaVersion);
            Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), reread.BackupTime);
            Assert.Equal("Weekly", reread.UserBackupName);

            // parsed is from January 2024 and reread from March 2024, so both comparisons follow
            // backup time; the path form compares the same way from path strings.
            Assert.True(BackupDirectoryName.CompareBackupDirectoriesByDate(parsed, reread) < 0);
            Assert.True(BackupDirectoryName.CompareBackupPathsByDate(reread.FullName, parsed.FullName) > 0);
        }

        /// <summary>
        /// Refused names are one with no other parts, a seven-digit date (2024015) and month 13
        /// (20241305).
        /// </summary>
        [Theory]
        [InlineData("Nightly")]
        [InlineData("NODE1_3_2024015_142530_Nightly")]
        [InlineData("NODE1_3_20241305_142530_Nightly")]
        public void BackupDirectoryNameTryParseRefusesBadNames(string name)
        {
            BackupDirectoryName parsed;

            Assert.False(BackupDirectoryName.TryParse(Path.Combine("Backups", name), out parsed));
            // A refused name leaves the out value null.
            Assert.Null(parsed);
        }

        [Fact]
        public void TableOrderPutsParentsFirstForInsertAndChildrenFirstForDelete()
        {
            Routes routes = new Routes();

            // In Routes, Route is the parent of Waypoint.
            Assert.Equal(new[] { "Route", "Waypoint" }, TablePopulationOrderCache.Instance[routes, UpdateType.Insert]);
            Assert.Equal(new[] { "Waypoint", "Route" }, TablePopulationOrderCache.Instance[routes, UpdateType.Delete]);
        }

        [Fact]
        public void TableOrderOfASelfRelatedTableStillWaitsForItsOtherParent()
        {
            // Legs chain to the previous leg of their plan; plans belong to a region.
            DataSet voyage = new DataSet("Voyage");
            DataTable leg = voyage.Tables.Add("Leg");
            leg.Columns.Add("Id", typeof(int));
            leg.Columns.Add("PlanId", typeof(int));
            leg.Columns.Add("PreviousLegId", typeof(int));
            DataTable plan = voyage.Tables.Add("Plan");
            plan.Columns.Add("Id", typeof(int));
            plan.Columns.Add("RegionId", typeof(int));
            DataTable region = voyage.Tables.Add("Region");
            region.Columns.Add("Id", typeof(int));
            // LegLeg relates Leg to itself; the test expects Leg to come after Plan and Region all
            // the same.
            voyage.Relations.Add("LegLeg", leg.Columns["Id"], leg.Columns["PreviousLegId"]);
            voyage.Relations.Add("PlanLeg", plan.Columns["Id"], leg.Columns["PlanId"]);
            voyage.Relations.Add("RegionPlan", region.Columns["Id"], plan.Columns["RegionId"]);

            // Region is the parent of Plan, and Plan the parent of Leg, so inserts run Region,
            // Plan, Leg and deletes the reverse.
            Assert.Equal(new[] { "Region", "Plan", "Leg" }, TablePopulationOrderCache.Instance[voyage, UpdateType.Insert]);
            Assert.Equal(new[] { "Leg", "Plan", "Region" }, TablePopulationOrderCache.Instance[voyage, UpdateType.Delete]);
        }

        [Fact]
        public void ArrayConversionKeepsRowsValuesNullsAndRowStates()
        {
            // Route's columns are Id, Name and Notes; Waypoint's are Id, RouteId and Name.
            Routes routes = new Routes();
            DataTable route = routes.Tables["Route"];
            route.Rows.Add(1, "Harbour", "Moorings");
            route.Rows.Add(2, "Reef", "Shallow");
            route.Rows.Add(3, "Channel", null);
            routes.Tables["Waypoint"].Rows.Add(30, 1, "Buoy");
            routes.Tables["Waypoint"].Rows.Add(31, null, "Wreck");
            // AcceptChanges makes all five rows Unchanged. The next three steps then give the four
            // route rows the states Unchanged, Deleted, Modified and Added, in that order.
            routes.AcceptChanges();
            route.Rows.Find(2).Delete();
            route.Rows.Find(3)["Name"] = "Inner channel";
            route.Rows.Add(4, "Bay", null);

            Array array = DataSetToArrayConverter.ToArray(routes);
            Routes copy = new Routes();
            DataSetToArrayConverter.FromArray(copy, array);

            DataRowState[] states = { DataRowState.Unchanged, DataRowState.Deleted, DataRowState.Modified, DataRowState.Added };
            // The array holds one element per table, Route first; within it, the entry at index
            // Columns.Count, after the column entries, holds the row states.
            Array routeStates = (Array)((Array)array.GetValue(0)).GetValue(route.Columns.Count);
            Assert.Equal(states, routeStates.Cast<DataRowState>());
            DataTable copied = copy.Tables["Route"];
            Assert.Equal(states, copied.Rows.Cast<DataRow>().Select(row => row.RowState).ToArray());
            // A deleted row keeps only its original version, so Reef is read from there.
            Assert.Equal("Reef", copied.Rows[1]["Name", DataRowVersion.Original]);
            // Select without arguments skips deleted rows, leaving ids 1, 3 and 4.
            Assert.Equal(new object[] { 1, 3, 4 }, copied.Select().Select(row => row["Id"]));
            Assert.Equal("Moorings", copied.Rows.Find(1)["Notes"]);
            Assert.Equal("Inner channel", copied.Rows.Find(3)["Name"]);
            Assert.Equal(DBNull.Value, copied.Rows.Find(3)["Notes"]);
            Assert.Equal("Bay", copied.Rows.Find(4)["Name"]);
            Assert.Equal(1, copy.Tables["Waypoint"].Rows.Find(30)["RouteId"]);
            // A null RouteId comes back as DBNull.
            Assert.Equal(DBNull.Value, copy.Tables["Waypoint"].Rows.Find(31)["RouteId"]);
        }
    }
}
