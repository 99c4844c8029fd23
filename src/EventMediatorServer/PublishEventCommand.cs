using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Torrimex.Toolkit.ExceptionManagement;
using Torrimex.Toolkit.NetworkTools;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.EventMediatorServer
{
	/// <summary>
	/// For publishing events
	/// </summary>
	public class PublishEventCommandHelper
	{
		/// <summary>
		/// One endpoint and one UdpClient shared by every PublishEventCommand, created before the
		/// first use of this class.
		/// </summary>
		private static IPEndPoint _EventMediatorMulticastIPEndPoint;
		private static UdpClient _EventMediatorMulticastUdpClient;

		static PublishEventCommandHelper()
		{
			_EventMediatorMulticastIPEndPoint = new IPEndPoint(AppSettingsHelper.EventMediatorMulticastAddress, AppSettingsHelper.EventMediatorMulticastPort);
			_EventMediatorMulticastUdpClient = new UdpClient();
		}

		public static IPEndPoint EventMediatorMulticastIPEndPoint { get { return _EventMediatorMulticastIPEndPoint; } }
		public static UdpClient EventMediatorMulticastUdpClient { get { return _EventMediatorMulticastUdpClient; } }
	}

	/// <summary>
	/// This command is created by the event queue in the GlobalUpdateServer and executed by the GlobalUpdateServer receiver queue after
	/// being deserialized from byte[] to mimic remoting behaviour.
	///
	/// The command publishes an event mediator message (deserialized to byte[]).
	/// </summary>
	public class PublishEventCommand : ICommand
	{
		private byte[] _Data;
		private IPEndPoint _IPEndPoint;
		private EventMediator.EventMediator _EventMediator;
		private UdpClient _UdpClient;
        private long _MessageNumber;

        /// <summary>
        /// messageNumber is used only in the resend trace.
        /// </summary>
        public PublishEventCommand(byte[] data, long messageNumber, EventMediator.EventMediator eventMediator)
		{
			_Data = data;
			_EventMediator = eventMediator;
			_IPEndPoint = PublishEventCommandHelper.EventMediatorMulticastIPEndPoint;
			_UdpClient = PublishEventCommandHelper.EventMediatorMulticastUdpClient;
            _MessageNumber = messageNumber;
		}

		/// <summary>
		/// This method is executed by the EventMediatorReceiver.
		/// </summary>
		public object Execute()
		{
			// Send the request at least once even if not enabled by the config
			int i = 0;
			// Sends at most EventMediatorSendRetries + 1 times: with retries 2 the attempts are i
			// = 0, 1 and 2, and then the message is queued locally.
			while (true)
			{
			    // Set and reset before the send, under the mediator lock, so a looped-back packet
			    // that arrives right after the send is not wiped out.
			    lock (_EventMediator)
			    {
			        _EventMediator.ExpectedMessage = _Data;
			        // Reset the ManualResetEvent so we can detect the arrival of a UDP packet equal to the one we are sending.
			        _EventMediator.WaitHandle.Reset();
			    }
			    try
				{
                    if (!NetworkAvailabilityHandler.Instance.IsNetworkAvailable)
                    {
                        // When the network is unavailable this send does not throw an exception. The event must be queued locally instead.
                        _EventMediator.EnqueueReceivedEventMessage(_Data, true);
                        // Going to just ignore the retries, because if we retry to send the event, the event will just be queued locally.
                        // And if we break out and wait for the event to be received, we are assuming we are never going to receive it,
                        // which is a false assumption.
                        return null;
                    }

					if (i > 0)
					{
                        string traceMessage = string.Format("Resending UDP event message #:{0}. Attempt #{1}", _MessageNumber, i);
                        EventMediator.EventMediator.TraceLogFilter.WriteLine(System.Diagnostics.TraceLevel.Warning, traceMessage);
					}

					_UdpClient.Send(_Data, _Data.Length, _IPEndPoint);

					// In theory all we need to do here is wait for the ManualResetEvent to be signalled by ReceiveEventCommand
					// but there is a small chance that that may not happen 
					// (due to: when the proxy is receiving multiple packets in a tight cluster, there may be a lag before it
					// gets around to executing the ReceiveEventCommand). This can cause a sequence error because you are missing an update
					// when it comes.
					// Therefore I think it is good to double-check our expectation using this ExpectedMessage property.

					// Wait for the UDP packet we sent to be received and sent on to the event bus.
                    if (_EventMediator.WaitHandle.WaitOne(AppSettingsHelper.EventMediatorSendTimeout, false))
					{
						break;
					}
				}
				catch(Exception e) // Catch any exception (doesn't matter if it's a SocketAccessException or UIDNotExistException, 
				{                  // we're just trying to send a UDP packet).
				    ExceptionManager.Publish(e);
				}
                // Also reached after an exception, so a send that keeps throwing still ends with
                // the message queued locally.
                if (i == AppSettingsHelper.EventMediatorSendRetries) // i starts at 0.
                {
                	// if the ReceiveEventCommand didn't arrive, then just queue the event locally.
                	_EventMediator.EnqueueReceivedEventMessage(_Data, true);
                    break; // continue; other computers are relying on the UdpClient.Receive() to receive!!
                }
				i++;
				// Yields between attempts instead of resending at once.
				Thread.Sleep(1);

            }// Repeat until we have exhausted the number of retries.

			// Reached only through a break: after the packet came back or the retries ran out.
			lock (_EventMediator)
			{
			    _EventMediator.ExpectedMessage = null;
			}

            return null;
		}
	}
}
