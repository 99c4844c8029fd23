using System.Diagnostics;

namespace Torrimex.Navsuite.Logging
{
    /// <summary>
    /// A named trace log whose switch decides which levels reach System.Diagnostics.Trace. The
    /// switch takes its level from the program's system.diagnostics configuration under the
    /// filter's name.
    /// </summary>
    public class TraceLogFilter
    {
        private static readonly TraceLogFilter _Default = new TraceLogFilter("Default");

        private TraceSwitch _TraceSwitch;

        public TraceLogFilter(string name)
        {
            _TraceSwitch = new TraceSwitch(name, name, "Warning");
        }

        /// <summary>
        /// The filter for messages that belong to no other.
        /// </summary>
        public static TraceLogFilter Default
        {
            get { return _Default; }
        }

        public TraceSwitch TraceSwitch
        {
            get { return _TraceSwitch; }
        }

        /// <summary>
        /// Writes <paramref name="message"/> when the switch lets <paramref name="level"/> through.
        /// </summary>
        public void WriteLine(TraceLevel level, string message)
        {
            if (level != TraceLevel.Off && _TraceSwitch.Level >= level)
            {
                Trace.WriteLine(message, _TraceSwitch.DisplayName);
            }
        }

        /// <summary>
        /// Writes the formatted message at the Verbose level.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            WriteLine(TraceLevel.Verbose, string.Format(format, args));
        }
    }
}
