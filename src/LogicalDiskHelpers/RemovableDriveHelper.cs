using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.LogicalDiskHelpers
{
    /// <summary>
    /// Finds the removable drives (USB sticks and the like) that backups are written to and read
    /// from.
    /// </summary>
    public class RemovableDriveHelper
    {
        #region Singleton stuff

        private static readonly RemovableDriveHelper _Instance;

        public static RemovableDriveHelper Instance
        {
            [DebuggerStepThrough]
            get { return _Instance; }
        }

        static RemovableDriveHelper()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
            _Instance = new RemovableDriveHelper();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
        }

        private RemovableDriveHelper()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The root folders of the removable drives that are ready now, e.g. "E:\"; read afresh
        /// on each call, since drives come and go.
        /// </summary>
        public string[] RemovableDrivesAsArray
        {
            get
            {
                List<string> rootPaths = new List<string>();

                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    if (driveInfo.DriveType == DriveType.Removable && driveInfo.IsReady)
                    {
                        rootPaths.Add(driveInfo.RootDirectory.FullName);
                    }
                }

                return rootPaths.ToArray();
            }
        }

        #endregion
    }
}
