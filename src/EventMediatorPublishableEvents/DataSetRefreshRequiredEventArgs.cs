using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Tells every node to refresh a cached data set whose changes were too large to send.
	/// </summary>
	[Serializable]
	[RemoteEvent]
	public class DataSetRefreshRequiredEventArgs : PublishableEventArgs
	{
		public DataSetRefreshRequiredEventArgs(string clientMachineName, string dataSetName)
			: base(new object[] { clientMachineName, dataSetName })
		{
		}
	}
}
