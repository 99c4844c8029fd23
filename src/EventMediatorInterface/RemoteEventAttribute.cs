using System;

namespace Torrimex.Navsuite.EventMediatorInterface
{
	/// <summary>
	/// Marks an event type whose events go to every node by UDP multicast, the publishing node
	/// included; events of unmarked types are handled only in the publishing process.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RemoteEventAttribute : Attribute
	{
	}
}
