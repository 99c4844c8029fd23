/*
 * Wraps an exception's type name, message and stack trace in an exception that serialization can
 * rebuild. The public constructor copies the three from the wrapped exception. GetObjectData
 * writes the two extra fields beside the base class's data, and the protected constructor reads
 * them back on the receiving side. StackTrace and ToString there then show the sender's trace
 * rather than one taken where it was rethrown.
 */
using System;
using System.Runtime.Serialization;

namespace Torrimex.Navsuite.ServerCommon
{
    /// <summary>
    /// Carries an exception that cannot be serialized across remoting: its type name, message
    /// and stack trace.
    /// </summary>
    [Serializable]
    public class SerializableException : Exception
    {
        private string _ExceptionTypeName;
        private string _OriginalStackTrace;

        public SerializableException(Exception exception)
            : base(exception.Message)
        {
            _ExceptionTypeName = exception.GetType().FullName;
            // Null when the wrapped exception was never thrown.
            _OriginalStackTrace = exception.StackTrace;
        }

        protected SerializableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // These keys must match those written in GetObjectData.
            _ExceptionTypeName = info.GetString("_ExceptionTypeName");
            _OriginalStackTrace = info.GetString("_OriginalStackTrace");
        }

        public override string StackTrace
        {
            get { return _OriginalStackTrace; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_ExceptionTypeName", _ExceptionTypeName);
            info.AddValue("_OriginalStackTrace", _OriginalStackTrace);
        }

        public override string ToString()
        {
            // Gives, for example, the full type name, a colon and the message on the first line,
            // followed by the stored trace.
            return string.Format("{0}: {1}{2}{3}", _ExceptionTypeName, Message, Environment.NewLine, _OriginalStackTrace);
        }
    }
}
