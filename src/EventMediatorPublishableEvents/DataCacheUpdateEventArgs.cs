/*
 * Publishable event carrying a DataSet of updates, the sending client's machine name and the
 * server cache version info. These are stored in that order in the base Parameters array, which
 * the typed properties read back. Serialization moves the DataSet's data into an array and clears
 * the DataSet. Deserialization refills the DataSet found in Parameters from that array.
 */
using System;

using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.ServerCommon;
using System.Data;
using Torrimex.Navsuite.DataCaching;
using System.Runtime.Serialization;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
    [Serializable()]
	[RemoteEventAttribute()]
	public class DataCacheUpdateEventArgs : PublishableEventArgs
    {
        internal Array _SerializedDataSet;

        public DataCacheUpdateEventArgs(DataSet updates, string clientMachineName, 
            DataCacheEntryVersionInfo serverDataCacheVersionInfo)
            : base(new object[] { updates, clientMachineName, serverDataCacheVersionInfo })
        {
        }

        #region Serialisation Handling

        [OnSerializing]
        internal void OnSerializingHandler(StreamingContext context)
        {
            _SerializedDataSet = DataSetToArrayConverter.ToArray(this.Updates);
            // Clears the DataSet passed to the constructor itself, so after this event is
            // serialized the sender's own updates DataSet is empty.
            this.Updates.Clear();
        }

        [OnDeserialized]
        internal void OnDeserializedHandler(StreamingContext context)
        {
            DataSetToArrayConverter.FromArray(this.Updates, _SerializedDataSet);
        }

        #endregion

        public DataSet Updates
        {
            get
            {
                // If Parameters is not an object[], the cast throws; an element of another type
                // yields null.
                return ((object[])base.Parameters)[0] as DataSet;
            }
        }

        public string ClientMachineName
        {
            get
            {
                return ((object[])base.Parameters)[1] as string;
            }
        }

        public DataCacheEntryVersionInfo ServerDataCacheVersionInfo
        {
            get
            {
                return ((object[])base.Parameters)[2] as DataCacheEntryVersionInfo;
            }
        }

    }
}
