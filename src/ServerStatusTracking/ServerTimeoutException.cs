/*
 * Exception that carries the command whose server request timed out and the timeout involved. Both
 * can be replaced after construction, and the message is ApplicationException's default one.
 */
using System;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    /// <summary>
    /// Indicates that a request to a network server timed out.
    /// </summary>
    [Serializable()]
    public class ServerTimeoutException : ApplicationException
    {
        private ICommand _Command;
        private TimeSpan _Timeout;

        public ServerTimeoutException(ICommand command, TimeSpan timeout)
        {
            _Command = command;
            _Timeout = timeout;
        }

        public TimeSpan Timeout
        {
            get { return _Timeout; }
            set { _Timeout = value; }
        }

        public ICommand Command
        {
            get { return _Command; }
            set { _Command = value; }
        }
    }
}
