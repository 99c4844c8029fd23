using Torrimex.Navsuite.Logging;

namespace Torrimex.Navsuite.TraceLoggingFilters
{
    /// <summary>
    /// The trace log filters shared by the servers.
    /// </summary>
    public static class TraceLogFilters
    {
        /// <summary>
        /// Communication between the nodes.
        /// </summary>
        public static readonly TraceLogFilter Comms = new TraceLogFilter("Comms");
    }
}
