using System;
using System.Configuration;
using System.Globalization;
using System.Net;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// The settings of the running program, read from the appSettings of its App.config. A
    /// setting that is missing takes the default given here.
    /// </summary>
    public static class AppSettingsHelper
    {
        #region Public properties

        /// <summary>
        /// The TCP port of this node's remoting servers.
        /// </summary>
        public static int ServerPort
        {
            get { return GetInt("ServerPort", 8765); }
        }

        /// <summary>
        /// How long a call to the master's servers may take before it is abandoned.
        /// </summary>
        public static TimeSpan DataCacheServerFacadeDefaultTimeout
        {
            get { return TimeSpan.Parse(GetString("DataCacheServerFacadeDefaultTimeout", "00:00:30"), CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// When false, ExecuteCommand swallows a MasterStatusException and returns what it has;
        /// when true, it throws it.
        /// </summary>
        public static bool RaiseMasterStatusExceptions
        {
            get { return bool.Parse(GetString("RaiseMasterStatusExceptions", "true")); }
        }

        /// <summary>
        /// The largest data cache update, in bytes, sent to the other nodes in one event; it must
        /// fit in a UDP datagram.
        /// </summary>
        public static int MaxDataCacheUpdatePayloadSize
        {
            get { return GetInt("MaxDataCacheUpdatePayloadSize", 60000); }
        }

        /// <summary>
        /// Milliseconds after which a node that sent no status notification counts as gone.
        /// </summary>
        public static int NodeStatusNotificationTimeoutPeriod
        {
            get { return GetInt("NodeStatusNotificationTimeoutPeriod", 5000); }
        }

        public static int MasterStatusCalculationIntervalInMilliseconds
        {
            get { return GetInt("MasterStatusCalculationIntervalInMilliseconds", 1000); }
        }

        public static int MasterStatusFlagsStableTimerDurationInMilliseconds
        {
            get { return GetInt("MasterStatusFlagsStableTimerDurationInMilliseconds", 2000); }
        }

        /// <summary>
        /// The multicast group that carries the event mediator's remote events.
        /// </summary>
        public static IPAddress EventMediatorMulticastAddress
        {
            get { return IPAddress.Parse(GetString("EventMediatorMulticastAddress", "239.255.76.1")); }
        }

        public static int EventMediatorMulticastPort
        {
            get { return GetInt("EventMediatorMulticastPort", 8766); }
        }

        /// <summary>
        /// Milliseconds to wait for a sent event to come back from the multicast group.
        /// </summary>
        public static int EventMediatorSendTimeout
        {
            get { return GetInt("EventMediatorSendTimeout", 200); }
        }

        public static int EventMediatorSendRetries
        {
            get { return GetInt("EventMediatorSendRetries", 3); }
        }

        /// <summary>
        /// The data folder, relative to the program's folder unless rooted.
        /// </summary>
        public static string DataDirectory
        {
            get { return GetString("DataDirectory", "Data"); }
        }

        /// <summary>
        /// The data folder of another node, with {0} for its machine name.
        /// </summary>
        public static string UncDataDirectoryFormat
        {
            get { return GetString("UncDataDirectoryFormat", @"\\{0}\Data"); }
        }

        #endregion

        #region Private methods

        private static string GetString(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static int GetInt(string key, int defaultValue)
        {
            return int.Parse(GetString(key, defaultValue.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
