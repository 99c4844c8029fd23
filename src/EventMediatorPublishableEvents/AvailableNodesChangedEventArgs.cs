using System;
using System.Collections.Generic;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Raised on this node when the set of nodes it hears from changes.
	/// </summary>
	[Serializable]
	public class AvailableNodesChangedEventArgs : PublishableEventArgs
	{
		public AvailableNodesChangedEventArgs(List<string> availableNodeList, List<string> previousAvailableNodeList)
			: base(new object[] { availableNodeList, previousAvailableNodeList })
		{
		}
	}
}
