/*
 * Defines the DataSets that the tests use as local and global data. Each constructor builds its
 * tables and columns by hand, with Id as the primary key of every table. Routes links its
 * waypoints to their route through a relation; Charts sits in the GlobalData namespace and is the
 * data set that MasterOfflineTests tries to change without the master.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Torrimex.Navsuite.Data.LocalData
{
    /// <summary>
    /// Local test data: routes and their waypoints.
    /// </summary>
    [Serializable]
    public class Routes : DataSet
    {
        public Routes()
        {
            DataSetName = "Routes";
            DataTable route = Tables.Add("Route");
            route.Columns.Add("Id", typeof(int));
            route.Columns.Add("Name", typeof(string));
            route.Columns.Add("Notes", typeof(string));
            // The primary key lets rows be found by Id and rejects a second row with the same Id.
            route.PrimaryKey = new DataColumn[] { route.Columns["Id"] };

            DataTable waypoint = Tables.Add("Waypoint");
            waypoint.Columns.Add("Id", typeof(int));
            waypoint.Columns.Add("RouteId", typeof(int));
            waypoint.Columns.Add("Name", typeof(string));
            waypoint.PrimaryKey = new DataColumn[] { waypoint.Columns["Id"] };

            // By default, this overload also creates constraints. A waypoint whose RouteId names
            // no route is then rejected, and deleting a route cascades to its waypoints.
            Relations.Add("RouteWaypoint", route.Columns["Id"], waypoint.Columns["RouteId"]);
        }
    }

    /// <summary>
    /// Local test data saved through a save sampler.
    /// </summary>
    [Serializable]
    public class Tracks : DataSet
    {
        public Tracks()
        {
            DataSetName = "Tracks";
            DataTable track = Tables.Add("Track");
            track.Columns.Add("Id", typeof(int));
            track.Columns.Add("Name", typeof(string));
            track.PrimaryKey = new DataColumn[] { track.Columns["Id"] };
        }
    }
}

namespace Torrimex.Navsuite.Data.GlobalData
{
    /// <summary>
    /// Global test data, kept by the master.
    /// </summary>
    [Serializable]
    public class Charts : DataSet
    {
        public Charts()
        {
            DataSetName = "Charts";
            DataTable chart = Tables.Add("Chart");
            chart.Columns.Add("Id", typeof(int));
            chart.Columns.Add("Name", typeof(string));
            chart.Columns.Add("Scale", typeof(int));
            // Rows added with only Id and Name leave Scale as DBNull.
            chart.PrimaryKey = new DataColumn[] { chart.Columns["Id"] };
        }

        /// <summary>
        /// This constructor lets the base DataSet rebuild a Charts instance from serialized data,
        /// such as a copy sent across remoting.
        /// </summary>
        protected Charts(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
