/*
 * Tracks which node is the media server and whether that node is currently among the available
 * nodes, publishing an event when either of these changes. The singleton subscribes itself to the
 * event mediator. It recomputes availability when the media server name changes, either through
 * the property or through a MediaServerChangedEventArgs event, and when the available node list
 * changes. Both published event types are defined here and pass their single value to the
 * PublishableEventArgs base.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Permissions;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    public class MediaServerAvailabilityHandler
    {
        private static MediaServerAvailabilityHandler _Instance;
        private NodeStatusRegister _NodeStatusRegister;
        /// <summary>
        /// Starts at default(MediaServerStatus) because the constructor does not compute it; it
        /// changes only after a name is set or the node list changes.
        /// </summary>
        private MediaServerStatus _MediaServerAvailable;
        /// <summary>
        /// An empty name means no media server is set, which SetMediaServerAvailable maps to
        /// NotSet.
        /// </summary>
        private string _MediaServer = string.Empty;

        public static MediaServerAvailabilityHandler Instance
        {
            [DebuggerStepThrough]
            get
            {
                return _Instance;
            }
        }

        /// <summary>
        /// Construction of the single instance is bracketed by the Creating and Created states in
        /// SingletonRegistry.
        /// </summary>
        static MediaServerAvailabilityHandler()
        {
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Creating);
            _Instance = new MediaServerAvailabilityHandler();
            SingletonRegistry.SetInstantiationState(MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Created);
        }

        /// <summary>
        /// The constructor subscribes this object, whose private methods marked with
        /// EventHandlerAttribute handle AvailableNodesChanged and MediaServerChanged events.
        /// </summary>
        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        private MediaServerAvailabilityHandler()
        {
            _NodeStatusRegister = NodeStatusRegister.Instance;
            EventMediatorFacade.Subscribe(this);
        }

        public string MediaServer
        {
            get
            {
                return _MediaServer;
            }
            set
            {
                // Assigning the same name does nothing: no recomputation and no event. A real
                // change recomputes availability first, so any
                // MediaServerAvailabilityChangedEventArgs is published before
                // MediaServerChangedEventArgs.
                if (_MediaServer != value)
                {
                    _MediaServer = value;
                    SetMediaServerAvailable();
                    EventMediatorFacade.Publish(new MediaServerChangedEventArgs(value));
                }
            }
        }

        public MediaServerStatus MediaServerAvailable
        {
            get
            {
                return _MediaServerAvailable;
            }
            private set
            {
                // Publishes only on an actual change, so repeated recomputations with the same
                // result publish nothing.
                if (_MediaServerAvailable != value)
                {
                    _MediaServerAvailable = value;
                    EventMediatorFacade.Publish(new MediaServerAvailabilityChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Both node lists are ignored; the current list is read back from
        /// NodeStatusRegister.AvailableNodes.
        /// </summary>
        [EventHandlerAttribute(typeof(AvailableNodesChangedEventArgs))]
        private void OnAvailableNodesChanged(List<string> availableNodeList, List<string> previousAvailableNodeList)
        {
            SetMediaServerAvailable();
        }

        /// <summary>
        /// Checks run in order: an empty or null name gives NotSet, a name present in
        /// AvailableNodes gives Available, and anything else gives Unavailable. For example, a name
        /// that is set while its node is down gives Unavailable.
        /// </summary>
        private void SetMediaServerAvailable()
        {
            if (string.IsNullOrEmpty(_MediaServer))
            {
                MediaServerAvailable = MediaServerStatus.NotSet;
                return;
            }
            if (_NodeStatusRegister.AvailableNodes.Contains(_MediaServer))
            {
                MediaServerAvailable = MediaServerStatus.Available;
                return;
            }
            MediaServerAvailable = MediaServerStatus.Unavailable;
        }

        /// <summary>
        /// Unlike the MediaServer setter, this writes the field directly, so it updates
        /// availability without publishing another MediaServerChangedEventArgs.
        /// </summary>
        [EventHandlerAttribute(typeof(MediaServerChangedEventArgs))]
        private void OnMediaServerChanged(string mediaServer)
        {
            _MediaServer = mediaServer;
            SetMediaServerAvailable();
        }
    }

    /// <summary>
    /// Carries the new MediaServerStatus; it is published only from the MediaServerAvailable
    /// setter.
    /// </summary>
    [Serializable]
    [System.Reflection.Obfuscation(Feature = "renaming")]
    public class MediaServerAvailabilityChangedEventArgs : PublishableEventArgs
    {
        public MediaServerAvailabilityChangedEventArgs(MediaServerStatus mediaServerStatus)
            : base(mediaServerStatus)
        {
        }

    }

    /// <summary>
    /// Carries the new media server name; it is published by the MediaServer setter and handled by
    /// OnMediaServerChanged.
    /// </summary>
    [Serializable]
    [System.Reflection.Obfuscation(Feature = "renaming")]
    public class MediaServerChangedEventArgs : PublishableEventArgs
    {
        public MediaServerChangedEventArgs(string mediaServer)
            : base(mediaServer)
        {
        }

    }
}
