using System;

namespace Torrimex.Navsuite.EventMediatorInterface
{
	/// <summary>
	/// Marks a method of a subscriber as the handler of one event type.
	/// </summary>
	/// <remarks>
	/// The method takes either the event object itself or the parameters of the event's
	/// constructor, of the same types and in the same order.
	/// </remarks>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class EventHandlerAttribute : Attribute
	{
		private Type _EventType;

		public EventHandlerAttribute(Type eventType)
		{
			_EventType = eventType;
		}

		/// <summary>
		/// The handled event type, a <see cref="PublishableEventArgs"/>.
		/// </summary>
		public Type EventType
		{
			get { return _EventType; }
		}
	}
}
