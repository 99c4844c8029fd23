using System;
using System.Data;

namespace Torrimex.Navsuite.Data.LocalData
{
    /// <summary>
    /// Typed DataSet of a node's configuration (NodeConfig.xml): one NodeConfiguration row with
    /// the master node's name and the simulate-mode flag. Written in the form the xsd tool
    /// generates, cut down to what is used; it has no XML namespace, like the shipped file.
    /// </summary>
    [Serializable]
    public class NodeConfig : DataSet
    {
        private NodeConfigurationDataTable _TableNodeConfiguration;

        public NodeConfig()
        {
            BeginInit();
            InitClass();
            EndInit();
        }

        public NodeConfigurationDataTable NodeConfiguration
        {
            get { return _TableNodeConfiguration; }
        }

        private void InitClass()
        {
            DataSetName = "NodeConfig";
            Namespace = "";
            _TableNodeConfiguration = new NodeConfigurationDataTable();
            Tables.Add(_TableNodeConfiguration);
        }

        /// <summary>
        /// The NodeConfiguration table: columns MasterNode (string) and SimulateMode (bool,
        /// default false).
        /// </summary>
        public class NodeConfigurationDataTable : DataTable
        {
            private DataColumn _ColumnMasterNode;
            private DataColumn _ColumnSimulateMode;

            internal NodeConfigurationDataTable()
            {
                TableName = "NodeConfiguration";
                BeginInit();
                InitClass();
                EndInit();
            }

            internal DataColumn MasterNodeColumn
            {
                get { return _ColumnMasterNode; }
            }

            internal DataColumn SimulateModeColumn
            {
                get { return _ColumnSimulateMode; }
            }

            public NodeConfigurationRow this[int index]
            {
                get { return (NodeConfigurationRow)Rows[index]; }
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new NodeConfigurationRow(builder);
            }

            private void InitClass()
            {
                _ColumnMasterNode = new DataColumn("MasterNode", typeof(string), null, MappingType.Element);
                Columns.Add(_ColumnMasterNode);
                _ColumnSimulateMode = new DataColumn("SimulateMode", typeof(bool), null, MappingType.Element);
                _ColumnSimulateMode.DefaultValue = false;
                Columns.Add(_ColumnSimulateMode);
            }
        }

        /// <summary>
        /// A row of the NodeConfiguration table.
        /// </summary>
        public class NodeConfigurationRow : DataRow
        {
            private NodeConfigurationDataTable _TableNodeConfiguration;

            internal NodeConfigurationRow(DataRowBuilder builder)
                : base(builder)
            {
                _TableNodeConfiguration = (NodeConfigurationDataTable)Table;
            }

            public string MasterNode
            {
                get { return (string)this[_TableNodeConfiguration.MasterNodeColumn]; }
                set { this[_TableNodeConfiguration.MasterNodeColumn] = value; }
            }

            public bool SimulateMode
            {
                get { return (bool)this[_TableNodeConfiguration.SimulateModeColumn]; }
            }
        }
    }
}
