/*
 * Publishable event whose Parameters hold the given NodeStatusRegisterEntry as their only element.
 */
using System;

using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.ServerStatusTracking
{
    [Serializable()]
	public class NodeStatusRegisterEntryTimedOutEventArgs : PublishableEventArgs
	{
        public NodeStatusRegisterEntryTimedOutEventArgs(NodeStatusRegisterEntry nodeStatusRegisterEntry)
            : base(new object[] { nodeStatusRegisterEntry })
		{
		}
	}
}
