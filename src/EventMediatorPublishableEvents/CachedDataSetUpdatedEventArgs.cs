using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Raised on this node after a cached data set has changed.
	/// </summary>
	[Serializable]
	public class CachedDataSetUpdatedEventArgs : PublishableEventArgs
	{
		public CachedDataSetUpdatedEventArgs(string dataSetName)
			: base(new object[] { dataSetName })
		{
		}
	}
}
