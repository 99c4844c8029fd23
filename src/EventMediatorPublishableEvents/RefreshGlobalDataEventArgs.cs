using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Asks every node to reload its cached global data from storage.
	/// </summary>
	[Serializable]
	[RemoteEvent]
	public class RefreshGlobalDataEventArgs : PublishableEventArgs
	{
		public RefreshGlobalDataEventArgs()
		{
		}
	}
}
