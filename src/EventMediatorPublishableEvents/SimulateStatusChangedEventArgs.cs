using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Raised on this node when the simulate status worked out by its node status register changes.
	/// </summary>
	[Serializable]
	public class SimulateStatusChangedEventArgs : PublishableEventArgs
	{
		public SimulateStatusChangedEventArgs(bool simulateStatus)
			: base(new object[] { simulateStatus })
		{
		}
	}
}
