/*
 * Routes commands to the model server, either in-process or over .NET remoting to the configured
 * master node, with a timeout and one retry. When this node is master and the master status is
 * known, or the caller ignores that status, commands run on the local ModelServerSingleton.
 * Otherwise they go through a cached remoting proxy, called through a delegate that is abandoned
 * after the timeout. The proxy is rebuilt when it is null or the master node name changes, and
 * InvalidateProxy forces that rebuild after failures. Socket, remoting and timeout failures become
 * a MasterStatusException after the failure time is recorded in NodeStatusRegister.
 */
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Logging;
using Torrimex.Navsuite.ServerStatusTracking;
using Torrimex.Navsuite.TraceLoggingFilters;
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;

namespace Torrimex.Navsuite.ModelServer
{

	/// <summary>
	/// Facade for accessing ModelServer methods remotely.
	/// </summary>
	public class ModelServerFacade
	{
        /// <summary>
        /// Used by the four overloads without an explicit timeout; set once in the static
        /// constructor.
        /// </summary>
        private static readonly TimeSpan _DefaultTimeout;
        /// <summary>
        /// Master node the cached proxy points at; a mismatch with the configured master forces a
        /// new proxy.
        /// </summary>
        private static string _CurrentMasterNode;
        private static ModelServerSingleton _ModelServerSingleton;
        private static NodeStatusRegister _NodeStatusRegister;
        private static NodeConfigHelper _NodeConfigHelper;
        private static ModelServer _ModelServer;
        /// <summary>
        /// Bound to InternalExecute so the remote call can run through BeginInvoke and be waited on
        /// with a timeout.
        /// </summary>
        private static ExecuteCommandDelegateWithOutException _ExecuteCommandDelegate;

		static ModelServerFacade()
		{
             if (Debugger.IsAttached)
            {
                // A one-day timeout keeps remote calls from being abandoned while stepping through
                // code in a debugger.
                _DefaultTimeout = TimeSpan.FromDays(1.0);
            }
            else
            {
                _DefaultTimeout = AppSettingsHelper.DataCacheServerFacadeDefaultTimeout;
            }

		    _NodeStatusRegister = NodeStatusRegister.Instance;
		    _NodeConfigHelper = NodeConfigHelper.Instance;

			_ModelServerSingleton = ModelServerSingleton.Instance;
			_CurrentMasterNode = _NodeConfigHelper.MasterNode;
			_ExecuteCommandDelegate = InternalExecute;
		}

		public static string GetModelServerUrl(string serverName)
		{
			return String.Format("tcp://{0}:{1}/{2}", serverName, AppSettingsHelper.ServerPort, ModelServer.ObjectUri);
		}

        private static ModelServer ModelServer
        {
            get
            {
		        // InvalidateProxy takes the same lock, so rebuilding and clearing the proxy do not
		        // interleave.
		        lock (_NodeConfigHelper.SyncRoot)
		        {
                    string masterNode = NodeConfigHelper.Instance.MasterNode;
                    
                    if (_ModelServer == null || 
                        _CurrentMasterNode != masterNode)
                    {
                        string modelServerUrl = GetModelServerUrl(masterNode);
                        Exception exceptionThrown = null;
                        try
                        {
                            
                            _ModelServer = Activator.GetObject(
                                typeof(ModelServer),
                                modelServerUrl) as ModelServer;
                            // A DoNothingCommand round trip probes the new proxy. A failed probe
                            // is only traced at verbose level, and the proxy is kept and returned
                            // anyway.
                            _ModelServer.TryExecuteCommand(
                                new DoNothingCommand(), out exceptionThrown);
                        }
                        catch (Exception e)
                        {
                            exceptionThrown = e;
                        }

                        if (TraceLogFilters.Comms.TraceSwitch.Level == TraceLevel.Verbose)
                        {
                            if ((_ModelServer == null) || (exceptionThrown != null))
                            {
                                TraceLogFilters.Comms.WriteLine("Cannot activate object (ModelServer) {0}{1}{2}", modelServerUrl, Environment.NewLine, exceptionThrown);
                            }
                        }

                        // This is recorded even when the probe failed, so a non-null proxy that
                        // failed its probe is reused until InvalidateProxy clears it or the master
                        // changes.
                        _CurrentMasterNode = masterNode;
                    }
                    return _ModelServer;
                }
            }
        }

		public static void RefreshProxy()
		{
		    // Reading the property rebuilds the proxy if it was cleared or the master node
		    // changed; the value is discarded.
		    ModelServer modelServer = ModelServer;
		}

        public static void InvalidateProxy()
        {
            lock (_NodeConfigHelper.SyncRoot)
            {
                _ModelServer = null;
                TraceLogFilters.Comms.WriteLine(TraceLevel.Info, "Invalidate Proxy");
            }
        }

		static public object ExecuteCommand(ICommand command)
		{
			return ExecuteCommand(command, _DefaultTimeout, false);
		}

	    static public object ExecuteCommand(ICommand command, bool ignoreMasterStatus)
	    {
	        return ExecuteCommand(command, _DefaultTimeout, ignoreMasterStatus);
	    }

	    static public object TryExecuteCommand(ICommand command, out Exception exceptionThrown)
		{
			return TryExecuteCommand(command, _DefaultTimeout, false, out exceptionThrown);
		}
		
        static public object TryExecuteCommand(ICommand command, bool ignoreMasterStatus, out Exception exceptionThrown)
        {
            return TryExecuteCommand(command, _DefaultTimeout, ignoreMasterStatus, out exceptionThrown);
        }

        static public object ExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus)
		{
			Exception exceptionThrown;
            object outCome = TryExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
			if (exceptionThrown != null)
			{
				if (AppSettingsHelper.RaiseMasterStatusExceptions)
					throw exceptionThrown;

			    // With the setting off, only a MasterStatusException is swallowed, and the caller
			    // gets the outcome, which is null when the master was offline or the call timed
			    // out.
			    if (!(exceptionThrown is MasterStatusException))
                    throw exceptionThrown;

			}
		    return outCome;
		}

        /// <summary>
        /// Only exceptions thrown out of TryOnceExecuteCommand trigger the retry; failures reported
        /// through exceptionThrown are returned without retrying.
        /// </summary>
        static public object TryExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus, out Exception exceptionThrown)
        {
            try
            {
                return TryOnceExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
            }
            catch
            {
                InvalidateProxy();

                // Retry once; a second failure is not caught
                return TryOnceExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
            }
        }

        static private object TryOnceExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus, out Exception exceptionThrown)
        {
            MasterStatusFlags masterStatusFlags = _NodeStatusRegister.LastMasterStatusChangedEventArgs.MasterStatusFlags;
            // Local execution needs this node to be master and either a determinate status or
            // ignoreMasterStatus; it uses no proxy and no timeout.
            if (ignoreMasterStatus || (!masterStatusFlags.IsMasterStatusIndeterminate()))
            {
                if (_NodeConfigHelper.IsMaster)
                {
                    return _ModelServerSingleton.TryExecuteCommand(command, out exceptionThrown);
                }
            }

            // For example, a non-master node whose flags report offline gets null and a
            // MasterStatusException without any network call.
            if (!ignoreMasterStatus && !masterStatusFlags.IsOnline())
            {
                InvalidateProxy();
                exceptionThrown = new MasterStatusException(masterStatusFlags);
                return null;
            }
            else
            {
                IAsyncResult ar = _ExecuteCommandDelegate.BeginInvoke(command, out exceptionThrown, null, null);
                if (!ar.CompletedSynchronously)
                {
                    // On timeout the caller gets null with a MasterStatusException, while the
                    // remote call may still be running.
                    if (!ar.AsyncWaitHandle.WaitOne(timeout, false))
                    {
                        HandleServerError(ref exceptionThrown);
                        new AsyncCallCleanup(_ExecuteCommandDelegate, ar); 
                        // The call did not complete within the timeout, so clean it up in the background
                        return null;
                    }
                }
                // Reached only after the call has finished, so EndInvoke returns InternalExecute's
                // outcome and its out exception at once.
                return _ExecuteCommandDelegate.EndInvoke(out exceptionThrown, ar);
            }
        }

		public static object InternalExecute(ICommand command, out Exception exceptionThrown)
		{
			exceptionThrown = null;
			object outcome;
            try
            {
				// Remote errors arrive either through the out parameter or as a thrown exception;
				// both end up in exceptionThrown rather than propagating.
				outcome = ModelServer.TryExecuteCommand(command, out exceptionThrown);
            }
            catch (Exception e)
            {
				outcome = null;
				exceptionThrown = e;
			}
            
            if (exceptionThrown != null)
            {
            	// Only socket and remoting failures mark the master call as failed; other
            	// exception types are passed back unchanged.
            	if (exceptionThrown is SocketException || exceptionThrown is RemotingException)
            	{
                    HandleServerError(ref exceptionThrown);
            	}
            }

			return outcome;
		}

	    private static void HandleServerError(ref Exception exceptionThrown)
		{
			// Record the time of the failed call and the current master status.
			NodeStatusRegister nodeStatusRegister = NodeStatusRegister.Instance;
			MasterStatusChangedEventArgs args;
			lock (nodeStatusRegister.SyncRoot)
			{
			    nodeStatusRegister.TimeLastCallToMasterFailed = DateTime.Now;
                args = nodeStatusRegister.LastMasterStatusChangedEventArgs;
			}

            InvalidateProxy();
            // The ref parameter replaces the original exception with a MasterStatusException built
            // from the last known master status.
            exceptionThrown = new MasterStatusException(args);
        }
	}

}
