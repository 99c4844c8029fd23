/*
 * Records one event handler: the subscriber, the handler method and how the handler is to be
 * called. The subscriber is held only through a WeakReference, so a subscription does not keep its
 * object alive. Once that object has been collected, Subscriber returns null.
 */
using System;
using System.Reflection;

namespace Torrimex.Navsuite.EventMediator
{
    internal sealed class EventMediatorSubscription
    {
        internal EventMediatorSubscription(
            object subscriber,
            MethodInfo methodInfo,
            bool marshalToGuiThread,
            bool handlerTakesPublishableEventArgsArgument)
        {
            _SubscriberReference = new WeakReference(subscriber);
            _MethodInfo = methodInfo;
            _MarshalToGuiThread = marshalToGuiThread;
            _HandlerTakesPublishableEventArgsArgument = handlerTakesPublishableEventArgsArgument;
        }

        /// <summary>
        /// Two subscriptions are equal when they refer to the same subscriber object and the same
        /// MethodInfo. The comparison uses reference equality. Two subscriptions whose subscribers
        /// have both been collected compare their null subscribers as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            EventMediatorSubscription other =
                obj as EventMediatorSubscription;

            if (other == null)
            {
                return false;
            }

            return
                other.Subscriber == this.Subscriber && (object)other.Method == (object)this.Method;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal object Subscriber
        {
            get
            {
                // Any exception thrown while reading the weak target is treated like a collected
                // subscriber.
                try
                {
                    return
                        _SubscriberReference.Target;
                }
                catch
                {
                    return null;
                }
            }
        }

        internal MethodInfo Method
        {
            get { return _MethodInfo; }
        }

        internal bool MarshalToGuiThread
        {
            get { return _MarshalToGuiThread; }
        }

        internal bool HandlerTakesPublishableEventArgsArgument
        {
            get { return _HandlerTakesPublishableEventArgsArgument; }
        }

        private WeakReference _SubscriberReference;
        private MethodInfo _MethodInfo;
        private bool _MarshalToGuiThread;
        private bool _HandlerTakesPublishableEventArgsArgument;
    }
}
