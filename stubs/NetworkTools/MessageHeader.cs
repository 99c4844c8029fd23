// Stand-in for the maker's Toolkit network message header, which is not available: a small
// working replacement with only the members the event mediator uses.
using System;
using System.Threading;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Toolkit.NetworkTools
{
    /// <summary>
    /// Sent ahead of each event mediator message: who sent it, with which software, at which
    /// priority, and the message number by which receivers recognise a resent message.
    /// </summary>
    [Serializable]
    public class MessageHeader
    {
        /// <summary>
        /// Starts at the process's start time in ticks rather than at 0, so the numbers of a
        /// restarted process, or of another process on the same machine, do not repeat numbers
        /// that receivers still remember from an earlier one.
        /// </summary>
        private static long _LastMessageNumber = DateTime.UtcNow.Ticks;

        private string _MachineName;
        private string _SoftwareVersion;
        private EventPriority _EventPriority;
        private bool _IgnoreIfSoftwareVersionMismatches;
        private long _MessageNumber;

        /// <summary>
        /// Takes the next message number of this process.
        /// </summary>
        public MessageHeader(string machineName, string softwareVersion, EventPriority eventPriority, bool ignoreIfSoftwareVersionMismatches)
        {
            _MachineName = machineName;
            _SoftwareVersion = softwareVersion;
            _EventPriority = eventPriority;
            _IgnoreIfSoftwareVersionMismatches = ignoreIfSoftwareVersionMismatches;
            _MessageNumber = Interlocked.Increment(ref _LastMessageNumber);
        }

        public string MachineName
        {
            get { return _MachineName; }
        }

        public string SoftwareVersion
        {
            get { return _SoftwareVersion; }
        }

        public EventPriority EventPriority
        {
            get { return _EventPriority; }
        }

        public bool IgnoreIfSoftwareVersionMismatches
        {
            get { return _IgnoreIfSoftwareVersionMismatches; }
        }

        public long MessageNumber
        {
            get { return _MessageNumber; }
        }
    }
}
