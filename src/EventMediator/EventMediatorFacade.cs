using System;
using Torrimex.Navsuite.EventMediatorInterface;

namespace Torrimex.Navsuite.EventMediator
{
	/// <summary>
	/// A facade for the EventMediator singleton.
	/// </summary>
	/// <remarks>
	/// The static facade methods provide more explicit signatures than through the Instance property.
	/// </remarks>
	public class EventMediatorFacade
	{
        /// <summary>
        /// Bound once at type initialization, so every facade call reaches the same mediator
        /// instance.
        /// </summary>
        private static EventMediator _EventMediator = EventMediator.Instance;

		/// <summary>
		/// A flag indicating if an object will publish events.
		/// </summary>
		public static bool AllowPublish = true;

		/// <summary>
		/// A flag indicating if subscriptions will be accepted.
		/// </summary>
		public static bool AllowSubscribe = true;

		/// <summary>
		/// A flag indicating if unsubscriptions will be accepted.
		/// </summary>
		public static bool AllowUnsubscribe = true;

		/// <summary>
		/// Subscribes an object for receiving event notifications.
		/// </summary>
		/// <param name="subscriber">The object to be subscribed.</param>
		public static void Subscribe(object subscriber)
		{
			if (AllowSubscribe)
			{
				_EventMediator.Subscribe(subscriber, false);
			}
		}

		/// <summary>
		/// Subscribes an object for receiving event notifications.
		/// </summary>
		/// <param name="subscriber">The object to be subscribed.</param>
		/// <param name="marshalToGuiThread">A flag indicating whether events are to be marshalled to the GUI thread.</param>
		public static void Subscribe(object subscriber, bool marshalToGuiThread)
		{
			if (AllowSubscribe)
			{
				_EventMediator.Subscribe(subscriber, marshalToGuiThread);
			}
		}

		/// <summary>
		/// Unsubscribes an object from receiving event notifications.
		/// </summary>
		/// <param name="subscriber">The subscriber which is to be unsubscribed.</param>
		public static void Unsubscribe(object subscriber)
		{
			if (AllowUnsubscribe)
			{
				_EventMediator.Unsubscribe(subscriber);
			}
		}

		/// <summary>
		/// Publishes an event which has been wrapped within an <c>PublishableEventArgs</c>.
		/// </summary>
		/// <param name="args">The event data wrapped within an <c>PublishableEventArgs</c>.</param>
		/// <returns>If upon completion the event had been sent to all subscribers then <c>true</c> is returned.
		/// If publication was halted before all subscribers could be notified then <c>false</c> is returned.
		/// </returns>
		/// <remarks>
		/// For further information refer to <see cref="EventPriority"/>.
		/// </remarks>
		/// <seealso cref="EventMediator.EventMediatorFacade.Publish(PublishableEventArgs)"/>
		public static bool Publish(PublishableEventArgs args)
		{
			if (!AllowPublish)
				return false;

			// Int32.MaxValue as the payload limit means no payload size limit is applied.
			return _EventMediator.Publish(args, EventPriority.Normal, Int32.MaxValue);
		}

		/// <summary>
		/// Publishes an event which has been wrapped within an <c>PublishableEventArgs</c>.
		/// </summary>
		/// <param name="args">The event data wrapped within an <c>PublishableEventArgs</c>.</param>
		/// <param name="eventPriority">The priority of the event.</param>
		/// <returns>If upon completion the event had been sent to all subscribers then <c>true</c> is returned.
		/// If publication was halted before all subscribers could be notified then <c>false</c> is returned.
		/// </returns>
		/// <remarks>
		/// For further information refer to <see cref="EventPriority"/>.
		/// </remarks>
		/// <seealso cref="EventMediator.EventMediatorFacade.Publish(PublishableEventArgs)"/>
		public static bool Publish(PublishableEventArgs args, EventPriority eventPriority)
		{
			if (!AllowPublish)
				return false;

			// Only the priority differs from the single-argument overload; the payload limit is
			// still Int32.MaxValue.
			return _EventMediator.Publish(args, eventPriority, Int32.MaxValue);
		}

		/// <summary>
		/// Publishes an event which has been wrapped within an <c>PublishableEventArgs</c>.
		/// </summary>
		/// <param name="args">The event data wrapped within an <c>PublishableEventArgs</c>.</param>
		/// <param name="eventPriority">The priority of the event.</param>
		/// <param name="maxPayloadSize">The maximum number of bytes which an event
		/// can contain to be published to a secondary server.</param>
		/// <returns>If upon completion the event had been sent to all subscribers then <c>true</c> is returned.
		/// If publication was halted before all subscribers could be notified then <c>false</c> is returned.
		/// </returns>
		/// <remarks>
		/// For further information refer to <see cref="EventPriority"/>.
		/// </remarks>
		/// <seealso cref="EventMediator.EventMediatorFacade.Publish(PublishableEventArgs)"/>
		public static bool Publish(PublishableEventArgs args, EventPriority eventPriority, int maxPayloadSize)
		{
			if (!AllowPublish)
				return false;

			// The only overload that passes a caller-chosen payload limit through.
			return _EventMediator.Publish(args, eventPriority, maxPayloadSize);
		}

		/// <summary>
		/// Publishes an event which has been wrapped within an <c>PublishableEventArgs</c>
		/// to subscribers at the highest priority.
		/// </summary>
		/// <param name="args">The event data wrapped within an <c>PublishableEventArgs</c>.</param>
		/// <returns>If upon completion the event had been sent to all subscribers then <c>true</c> is returned.
		/// If publication was halted before all subscribers could be notified then <c>false</c> is returned.
		/// </returns>
		///<seealso cref="EventMediator.EventMediatorFacade.Publish(PublishableEventArgs)"/>
		public static bool PublishHighPriority(PublishableEventArgs args)
		{
			// Goes through Publish, so the AllowPublish check applies here too.
			return Publish(args, EventPriority.High);
		}

		/// <summary>
		/// Shuts down the EventMediator.
		/// </summary>
		public static void Shutdown()
		{
			_EventMediator.Shutdown();
		}
	}


}
