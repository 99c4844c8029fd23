using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Tells every node which node is the master from now on.
	/// </summary>
	[Serializable]
	[RemoteEvent]
	public class SetMasterEventArgs : PublishableEventArgs
	{
		public SetMasterEventArgs(string masterNode)
			: base(new object[] { masterNode })
		{
		}
	}
}
