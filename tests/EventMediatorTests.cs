/*
 * Checks the EventMediatorFacade from a subscriber's side. Methods marked with EventHandler are
 * found on Subscribe and called with either the event object or its values, and both Unsubscribe
 * and setting AllowPublish to false stop delivery. ChartLoadedEventArgs has no RemoteEvent
 * attribute and stays on this node, while the other two event types go out through the multicast
 * group and come back to be handled. Delivery is asynchronous, so tests poll with
 * TestSupport.WaitUntil and sleep briefly before asserting that nothing more arrived.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using Torrimex.Navsuite.Data.GlobalData;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorServer;
using Torrimex.Toolkit.NetworkTools;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Has no RemoteEvent attribute, so it is handled only locally; its two values reach handlers
    /// as a chart name and a layer count.
    /// </summary>
    [Serializable]
    public class ChartLoadedEventArgs : PublishableEventArgs
    {
        /// <summary>
        /// The values go to the base class, which exposes them in Parameters as an object array, as
        /// the subscriber's cast shows.
        /// </summary>
        public ChartLoadedEventArgs(string chartName, int layerCount)
            : base(chartName, layerCount)
        {
        }
    }

    [Serializable]
    [RemoteEvent]
    public class ChartSharedEventArgs : PublishableEventArgs
    {
        public ChartSharedEventArgs(string chartName)
            : base(chartName)
        {
        }
    }

    /// <summary>
    /// Carries any object, so a test can send attachments of different types and see which ones are
    /// rebuilt on arrival.
    /// </summary>
    [Serializable]
    [RemoteEvent]
    public class ChartAttachedEventArgs : PublishableEventArgs
    {
        public ChartAttachedEventArgs(object attachment)
            : base(attachment)
        {
        }
    }

    /// <summary>
    /// Events published through the EventMediatorFacade: to this node's handlers, and through the
    /// multicast group to every node.
    /// </summary>
    public class EventMediatorTests
    {
        /// <summary>
        /// Each handler appends a tagged string under a lock on Calls, and tests count those
        /// strings. The two handlers for ChartLoadedEventArgs show the mediator calling one with
        /// the event object and one with its values.
        /// </summary>
        private class ChartSubscriber
        {
            public readonly List<string> Calls = new List<string>();

            [EventHandler(typeof(ChartLoadedEventArgs))]
            private void HandleChartLoaded(ChartLoadedEventArgs args)
            {
                lock (Calls) Calls.Add("event " + ((object[])args.Parameters)[0]);
            }

            [EventHandler(typeof(ChartLoadedEventArgs))]
            private void HandleChartLoaded(string chartName, int layerCount)
            {
                lock (Calls) Calls.Add("values " + chartName + " " + layerCount);
            }

            [EventHandler(typeof(ChartSharedEventArgs))]
            private void HandleChartShared(string chartName)
            {
                lock (Calls) Calls.Add("shared " + chartName);
            }

            [EventHandler(typeof(ChartAttachedEventArgs))]
            private void HandleChartAttached(object attachment)
            {
                lock (Calls) Calls.Add("attached " + attachment.GetType().Name);
            }

            public int Count(string call)
            {
                lock (Calls) return Calls.FindAll(delegate(string c) { return c == call; }).Count;
            }
        }

        /// <summary>
        /// Its handler takes a string where the event carries an int layer count, so subscribing it
        /// should throw EventMediatorException.
        /// </summary>
        private class WrongSubscriber
        {
            [EventHandler(typeof(ChartLoadedEventArgs))]
            private void HandleChartLoaded(string chartName, string layerCount)
            {
            }
        }

        [Fact]
        public void HandlersGetTheEventOrItsValuesUntilUnsubscribed()
        {
            ChartSubscriber subscriber = new ChartSubscriber();
            EventMediatorFacade.Subscribe(subscriber);

            Assert.True(EventMediatorFacade.Publish(new ChartLoadedEventArgs("Solent", 3)));
            Assert.True(TestSupport.WaitUntil(() => subscriber.Calls.Count == 2, 5000));
            Assert.Contains("event Solent", subscriber.Calls);
            Assert.Contains("values Solent 3", subscriber.Calls);

            // After Unsubscribe, even a high-priority publish must not reach the handlers; the
            // sleep gives any late delivery time to show up in the count.
            EventMediatorFacade.Unsubscribe(subscriber);
            EventMediatorFacade.PublishHighPriority(new ChartLoadedEventArgs("Minch", 1));
            Thread.Sleep(300);
            Assert.Equal(2, subscriber.Calls.Count);
        }

        [Fact]
        public void HandlerWithWrongParametersIsRefused()
        {
            Assert.Throws<EventMediatorException>(() => EventMediatorFacade.Subscribe(new WrongSubscriber()));
        }

        [Fact]
        public void NothingIsPublishedWhilePublishingIsNotAllowed()
        {
            ChartSubscriber subscriber = new ChartSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            // AllowPublish is static, so it is set back in finally before any other test
            // publishes.
            EventMediatorFacade.AllowPublish = false;
            try
            {
                Assert.False(EventMediatorFacade.Publish(new ChartLoadedEventArgs("Solent", 3)));
            }
            finally
            {
                EventMediatorFacade.AllowPublish = true;
                EventMediatorFacade.Unsubscribe(subscriber);
            }
            Thread.Sleep(300);
            Assert.Empty(subscriber.Calls);
        }

        [Fact]
        public void RemoteEventComesBackThroughTheMulticastGroupOnce()
        {
            ChartSubscriber subscriber = new ChartSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                Assert.True(EventMediatorFacade.Publish(new ChartSharedEventArgs("Forth")));
                Assert.True(TestSupport.WaitUntil(() => subscriber.Count("shared Forth") == 1, 5000));

                // A resent message is recognised by its sender and number and handled once.
                MessageHeader messageHeader;
                // Serializing by hand yields the message number, so the same bytes can be executed
                // twice as one command, as a message received twice would be.
                byte[] data = new PayloadSerializer().Serialize(new ChartSharedEventArgs("Clyde"), EventPriority.Normal, out messageHeader);
                PublishEventCommand command = new PublishEventCommand(data, messageHeader.MessageNumber, EventMediator.EventMediator.Instance);
                command.Execute();
                command.Execute();
                Assert.True(TestSupport.WaitUntil(() => subscriber.Count("shared Clyde") == 1, 5000));
                // The pause lets any duplicate delivery of either event arrive before the counts
                // are checked.
                Thread.Sleep(500);
                Assert.Equal(1, subscriber.Count("shared Forth"));
                Assert.Equal(1, subscriber.Count("shared Clyde"));
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void RemoteEventIsRebuiltOnlyFromTheTypesThatEventsCarry()
        {
            ChartSubscriber subscriber = new ChartSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                Charts binaryCharts = new Charts();
                binaryCharts.RemotingFormat = SerializationFormat.Binary;
                // Publish returns true for all three attachments, but only the default-format
                // Charts set should reach the handler; a FileInfo or a binary-format Charts set
                // shows up only as a missing call.
                Assert.True(EventMediatorFacade.Publish(new ChartAttachedEventArgs(new FileInfo("Solent.chart"))));
                Assert.True(EventMediatorFacade.Publish(new ChartAttachedEventArgs(binaryCharts)));
                Assert.True(EventMediatorFacade.Publish(new ChartAttachedEventArgs(new Charts())));

                Assert.True(TestSupport.WaitUntil(() => subscriber.Count("attached Charts") > 0, 5000));
                Thread.Sleep(300);
                lock (subscriber.Calls) Assert.Equal(new[] { "attached Charts" }, subscriber.Calls);
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void RemoteEventTooLargeForADatagramIsHandledHereAndLaterEventsStillGoOut()
        {
            ChartSubscriber subscriber = new ChartSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                // 70000 characters is more than one UDP datagram can carry, yet the event should
                // still be handled once on this node and the next event published normally.
                string largeChart = new string('x', 70000);
                Assert.True(EventMediatorFacade.Publish(new ChartSharedEventArgs(largeChart)));
                Assert.True(EventMediatorFacade.Publish(new ChartSharedEventArgs("Tay")));

                Assert.True(TestSupport.WaitUntil(() => subscriber.Count("shared " + largeChart) == 1, 5000));
                Assert.True(TestSupport.WaitUntil(() => subscriber.Count("shared Tay") == 1, 5000));
            }
            finally
            {
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void RemoteEventOverThePayloadLimitIsRefused()
        {
            // The third argument sets a payload limit of 1000, which an event carrying 2000
            // characters exceeds, so Publish should return false.
            Assert.False(EventMediatorFacade.Publish(new ChartSharedEventArgs(new string('x', 2000)), EventPriority.Normal, 1000));
        }
    }
}
