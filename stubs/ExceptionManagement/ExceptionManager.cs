// Stand-in for the maker's Toolkit exception management library, which is not available: a
// small working replacement with only the member this project calls.
using System;
using System.Diagnostics;

namespace Torrimex.Toolkit.ExceptionManagement
{
    /// <summary>
    /// Reports exceptions that were caught and not rethrown.
    /// </summary>
    public static class ExceptionManager
    {
        /// <summary>
        /// Writes <paramref name="exception"/> to the trace log.
        /// </summary>
        public static void Publish(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
