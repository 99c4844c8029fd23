/*
 * Holds this node's configuration, loaded once from NodeConfig.xml in the node config directory
 * when the single instance is created, and reports which machine is the master. Each read and the
 * master update lock the loaded NodeConfig data set, which SyncRoot also exposes so callers can
 * group several reads under one lock. Setting MasterNode upper-cases the name. Only when it
 * differs from the stored name does the setter save the file and publish a
 * MasterNodeChangedEventArgs with the new and previous names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorPublishableEvents;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    public class NodeConfigHelper
    {
        private static NodeConfigHelper _Instance;
        private string _NodeConfigPath;
        private string _NodeConfigTempPath;
        private NodeConfig _NodeConfig;
        private string _MachineName;

        public static NodeConfigHelper Instance { [DebuggerStepThrough] get { return _Instance; } }

        static NodeConfigHelper()
        {
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating );
            _Instance = new NodeConfigHelper();
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated );
        }

        private NodeConfigHelper()
        {
            _MachineName = Environment.MachineName;
            _NodeConfig = new NodeConfig();
            _NodeConfigPath = Path.Combine( DataDirectoryHelper.NodeConfigPath, "NodeConfig.xml" );
            // This underscore-suffixed path is passed alongside the real file path to both
            // SafeLoadDataSet and SafeSaveDataSet.
            _NodeConfigTempPath = Path.Combine( DataDirectoryHelper.NodeConfigPath, "NodeConfig.xml_" );

            DatabaseFacade.Instance.SafeLoadDataSet( _NodeConfig, _NodeConfigPath, _NodeConfigTempPath, null );
        }

        public string MasterNode
        {
            get
            {
                string masterNodeName;

                lock ( _NodeConfig )
                {
                    // Every member reads row 0 of NodeConfiguration, so the loaded file must
                    // contain at least one such row, or the index throws.
                    masterNodeName = _NodeConfig.NodeConfiguration[0].MasterNode;
                }

                return masterNodeName;
            }
            set
            {
                lock ( _NodeConfig )
                {
                    NodeConfig.NodeConfigurationRow row = _NodeConfig.NodeConfiguration[0];
                    string newMasterNode = value.ToUpper(); // Ensure it's all in capitals, so when we match it with machine name it's OK

                    // The comparison is made after upper-casing, so setting "node1" when "NODE1"
                    // is stored neither saves nor publishes. The event is published while the lock
                    // is still held.
                    if ( row.MasterNode != newMasterNode )
                    {
                        string previousMasterNode = row.MasterNode;
                        row.MasterNode = newMasterNode;
                        DatabaseFacade.Instance.SafeSaveDataSet( _NodeConfig, _NodeConfigPath, _NodeConfigTempPath );

                        MasterNodeChangedEventArgs args = new MasterNodeChangedEventArgs( newMasterNode, previousMasterNode );
                        EventMediatorFacade.Publish( args );
                    }
                }
            }
        }

        public object SyncRoot
        {
            get { return _NodeConfig; }
        }

        public bool IsMaster
        {
            get
            {
                string masterNodeName;
                bool isMaster;

                lock ( _NodeConfig )
                {
                    masterNodeName = _NodeConfig.NodeConfiguration[0].MasterNode;
                    // The comparison ignores case, so a stored "NODE1" matches the machine name
                    // "Node1".
                    isMaster = string.Compare( masterNodeName, _MachineName, true ) == 0;
                }

                return isMaster;
            }
        }

        public bool SimulateMode
        {
            get
            {
                lock ( _NodeConfig )
                {
                    return _NodeConfig.NodeConfiguration[0].SimulateMode;
                }
            }
        }
    }
}
