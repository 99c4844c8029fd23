using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Tells whether this node has a network, and raises NetworkUnavailable when it goes away.
    /// </summary>
    public class NetworkAvailabilityHandler
    {
        /// <summary>
        /// Called when the availability of the network changes.
        /// </summary>
        public delegate void AvailabilityChangedHandler();

        private static readonly NetworkAvailabilityHandler _Instance;

        public static NetworkAvailabilityHandler Instance
        {
            [DebuggerStepThrough]
            get { return _Instance; }
        }

        static NetworkAvailabilityHandler()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating);
            _Instance = new NetworkAvailabilityHandler();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated);
        }

        private NetworkAvailabilityHandler()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Raised when the network goes away.
        /// </summary>
        public event AvailabilityChangedHandler NetworkUnavailable;

        public bool IsNetworkAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                DelegateHelper.SafeInvoke(NetworkUnavailable);
            }
        }
    }
}
