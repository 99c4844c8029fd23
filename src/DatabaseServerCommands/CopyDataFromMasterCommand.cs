/*
 * A serializable command that, for each of the global, navigation and local data types whose flag
 * is set, replaces the current schema folder on the named new master machine with this machine's
 * copy. For each chosen type it deletes the remote folder and all its contents, reaching it
 * through a UNC path built from the machine name. It then copies every file from the local folder
 * into that path. Types are handled in this fixed order, and the result is always null.
 */
using System;
using System.IO;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.DatabaseServerCommands
{
    /// <summary>
    /// Summary description for CopyDataFromMasterCommand.
    /// </summary>
    [ Serializable ]
    public class CopyDataFromMasterCommand : ICommand
    {
        private bool _GlobalData;
        private bool _NavigationData;
        private bool _LocalData;
        /// <summary>
        /// The machine whose folders are overwritten; it is used only to build the UNC destination
        /// paths.
        /// </summary>
        private string _NewMasterMachineName;

        public CopyDataFromMasterCommand( bool globalData, bool navigationData, bool localData, string newMasterMachineName )
        {
            _GlobalData = globalData;
            _NavigationData = navigationData;
            _LocalData = localData;
            _NewMasterMachineName = newMasterMachineName;
        }

        public object Execute()
        {
            if ( _GlobalData )
            {
                string globalCurrentSchemaPath = DataDirectoryHelper.CurrentSchemaCurrentPath( DataType.GlobalData );
                string uncGlobalCurrentSchemaPath = DataDirectoryHelper.UncCurrentSchemaCurrentPath( _NewMasterMachineName, DataType.GlobalData );

                // A recursive Directory.Delete throws if the remote folder does not exist. Any
                // exception stops the command, so types already copied stay copied and later ones
                // are not touched.
                Directory.Delete( uncGlobalCurrentSchemaPath, true );
                FileSystemHelper.CopyDirectory( globalCurrentSchemaPath, uncGlobalCurrentSchemaPath, new string[] { "*.*" }, OverwriteScenarios.OverwriteOlder );
            }

            if ( _NavigationData )
            {
                string navigationCurrentSchemaPath = DataDirectoryHelper.CurrentSchemaCurrentPath( DataType.NavigationData );
                string uncNavigationCurrentSchemaPath = DataDirectoryHelper.UncCurrentSchemaCurrentPath( _NewMasterMachineName, DataType.NavigationData );

                Directory.Delete( uncNavigationCurrentSchemaPath, true );
                FileSystemHelper.CopyDirectory( navigationCurrentSchemaPath, uncNavigationCurrentSchemaPath, new string[] { "*.*" }, OverwriteScenarios.OverwriteOlder );
            }

            if ( _LocalData )
            {
                string localCurrentSchemaPath = DataDirectoryHelper.CurrentSchemaCurrentPath( DataType.LocalData );
                string uncLocalCurrentSchemaPath = DataDirectoryHelper.UncCurrentSchemaCurrentPath( _NewMasterMachineName, DataType.LocalData );

                Directory.Delete( uncLocalCurrentSchemaPath, true );
                FileSystemHelper.CopyDirectory( localCurrentSchemaPath, uncLocalCurrentSchemaPath, new string[] { "*.*" }, OverwriteScenarios.OverwriteOlder );
            }

            return null;
        }
    }
}
