using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Raised on this node after a cached data set has been reloaded.
	/// </summary>
	[Serializable]
	public class CachedDataSetRefreshedEventArgs : PublishableEventArgs
	{
		public CachedDataSetRefreshedEventArgs(string dataSetName)
			: base(new object[] { dataSetName })
		{
		}
	}
}
