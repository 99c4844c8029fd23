/*
 * Exception carrying master status flags, and optionally the status-change event args they came
 * from, for code that catches it. Custom serialization writes both fields under their field names,
 * and the protected constructor reads them back by the same names, so the data survives
 * serialization.
 */
using System;
using System.Runtime.Serialization;

using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.ServerCommon;
using Torrimex.Navsuite.EventMediatorPublishableEvents;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    [Serializable()]
    public class MasterStatusException : ApplicationException
    {
        /// <summary>
        /// Stays null when the exception is built from flags alone.
        /// </summary>
        private MasterStatusChangedEventArgs _MasterStatusChangedEventArgs = null;
        public MasterStatusChangedEventArgs MasterStatusChangedEventArgs
        {
            get { return _MasterStatusChangedEventArgs; }
        }

        private MasterStatusFlags _MasterStatusFlags;
        public MasterStatusFlags MasterStatusFlags
        {
            get { return _MasterStatusFlags; }
        }

        public MasterStatusException(MasterStatusFlags masterStatusFlags)
            : base()
        {
            _MasterStatusFlags = masterStatusFlags;
        }

        public MasterStatusException(MasterStatusChangedEventArgs masterStatusChangedEventArgs)
            : base()
        {
            _MasterStatusChangedEventArgs = masterStatusChangedEventArgs;
            // Flags are copied from the event args, so a null argument throws here.
            _MasterStatusFlags = masterStatusChangedEventArgs.MasterStatusFlags;
        }

        protected MasterStatusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _MasterStatusChangedEventArgs = (MasterStatusChangedEventArgs)info.GetValue("_MasterStatusChangedEventArgs", typeof(MasterStatusChangedEventArgs));
            _MasterStatusFlags = (MasterStatusFlags)info.GetValue("_MasterStatusFlags", typeof(MasterStatusFlags));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // These keys must match the ones read in the serialization constructor.
            info.AddValue("_MasterStatusChangedEventArgs", _MasterStatusChangedEventArgs);
            info.AddValue("_MasterStatusFlags", _MasterStatusFlags);
        }
    }
}
