using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DataCacheServer;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.ModelServer;
using Torrimex.Navsuite.ServerStatusTracking;

namespace Torrimex.Navsuite.NavsuiteServer
{
    /// <summary>
    /// Runs the servers of one node of the cluster until it is told to stop.
    /// </summary>
    public static class Program
    {
        private static TcpChannel _Channel;

        /// <summary>
        /// Starts the node and stops it on Enter, at the end of input or on SIGTERM.
        /// </summary>
        public static void Main()
        {
            Start();
            Console.WriteLine("{0} started; Enter stops it", Environment.MachineName);

            ManualResetEvent stopRequested = new ManualResetEvent(false);
            StartBackgroundThread(delegate()
            {
                Console.ReadLine();
                stopRequested.Set();
            });
            StartBackgroundThread(delegate()
            {
                UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGTERM) });
                stopRequested.Set();
            });
            stopRequested.WaitOne();

            Stop();
            Console.WriteLine("{0} stopped", Environment.MachineName);
        }

        /// <summary>
        /// Opens the remoting channel, starts the servers and begins reporting this node's status,
        /// in the order the servers need.
        /// </summary>
        public static void Start()
        {
            _Channel = new TcpChannel(AppSettingsHelper.ServerPort);
            ChannelServices.RegisterChannel(_Channel, false);

            MasterAvailabilityHandler.Instance.Enabled = true;
            DataCacheServer.DataCacheServer.Start();
            ModelServer.ModelServer.Start();
            NodeStatusRegister.Instance.ReadyToActAsMaster = true;
            LocalApplicationStatusReporter.Instance.Start();
        }

        /// <summary>
        /// Stops and shuts down what Start set going.
        /// </summary>
        public static void Stop()
        {
            LocalApplicationStatusReporter.Instance.Stop();
            NodeStatusRegister.Instance.ShutDown();
            ModelServer.ModelServer.Stop();
            DataCacheServer.DataCacheServer.Stop();
            MasterAvailabilityHandler.Instance.Shutdown();
            ModelServerSingleton.Instance.Shutdown();
            DataCacheServerSingleton.Instance.Shutdown();
            EventMediatorFacade.Shutdown();
            ChannelServices.UnregisterChannel(_Channel);
        }

        private static void StartBackgroundThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
