using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediatorPublishableEvents
{
	/// <summary>
	/// Asks the named node to become master; that node then publishes SetMasterEventArgs.
	/// </summary>
	[Serializable]
	[RemoteEvent]
	public class PrepareToSetMasterEventArgs : PublishableEventArgs
	{
		public PrepareToSetMasterEventArgs(string masterNode)
			: base(new object[] { masterNode })
		{
		}

		public string MasterNode
		{
			get { return (string)((object[])this.Parameters)[0]; }
		}
	}
}
