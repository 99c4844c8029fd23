/*
 * Routes cache commands either to the local DataCacheServerSingleton or to the master node's
 * remoted DataCacheServer. The choice depends on whether this node is master or a master
 * candidate, and on the last published master status. Every public overload funnels into
 * TryOnceExecuteCommand, which runs the command locally on the master. Otherwise it calls
 * InternalExecute asynchronously through a cached proxy with a timeout, and falls back to local
 * execution when the master is offline or silent. The proxy is shared static state guarded by
 * NodeConfigHelper.SyncRoot and is rebuilt after invalidation or when the configured master
 * changes.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.Remoting;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Torrimex.Navsuite.Logging;
using Torrimex.Navsuite.ServerStatusTracking;
using Torrimex.Navsuite.TraceLoggingFilters;

namespace Torrimex.Navsuite.DataCacheServer
{
	public class DataCacheServerFacade
	{
		/// <summary>
		/// Every overload that takes no timeout argument uses this value.
		/// </summary>
		static readonly TimeSpan _DefaultTimeout;
		static string _CurrentMasterNode;
		static NodeStatusRegister _NodeStatusRegister;
		static NodeConfigHelper _NodeConfigHelper;
		static DataCacheServerSingleton _DataCacheServerSingleton;
		static DataCacheServer _DataCacheServer;
		static ExecuteCommandDelegateWithOutException _ExecuteCommandDelegate;
		
		private const string Msg = "Cannot update global data when master offline";

		/// <summary>
		/// Under an attached debugger the timeout is one day, so time spent paused inside a remote
		/// call does not reach the timeout fallback.
		/// </summary>
		static DataCacheServerFacade()
		{
			if (Debugger.IsAttached)
			{
				_DefaultTimeout	= TimeSpan.FromDays(1);
			}
			else
			{
				_DefaultTimeout = AppSettingsHelper.DataCacheServerFacadeDefaultTimeout;
			}
			_NodeStatusRegister = NodeStatusRegister.Instance;
			_NodeConfigHelper = NodeConfigHelper.Instance;
			_DataCacheServerSingleton = DataCacheServerSingleton.Instance;
			_CurrentMasterNode = _NodeConfigHelper.MasterNode;
			// The delegate lets TryOnceExecuteCommand start the remote call with BeginInvoke and
			// wait on it with a timeout.
			_ExecuteCommandDelegate = InternalExecute;
		}
		
		public static string GetDataCacheServerUrl(string serverName)
		{
			return string.Format("tcp://{0}:{1}/{2}", serverName, AppSettingsHelper.ServerPort, DataCacheServer.ObjectUri);
		}

		/// <summary>
		/// Builds the remote proxy lazily, under NodeConfigHelper.SyncRoot. Activator.GetObject
		/// only creates a proxy; the DoNothingCommand call is what actually contacts the server.
		/// Failures are only traced at Verbose level, and _CurrentMasterNode is updated anyway, so
		/// a proxy whose ping failed stays cached until InvalidateProxy clears it.
		/// </summary>
		private static DataCacheServer DataCacheServer
		{
			get
			{
				lock(_NodeConfigHelper.SyncRoot)
				{
					string masterNode = _NodeConfigHelper.MasterNode;
					if ((_DataCacheServer == null) ||
						_CurrentMasterNode != masterNode)
					{
						string dataCacheServerUrl = GetDataCacheServerUrl(masterNode);
						Exception exception = null;
						try 
						{
							_DataCacheServer = Activator.GetObject(typeof(DataCacheServer), dataCacheServerUrl) as DataCacheServer;
							_DataCacheServer.TryExecuteCommand(new DoNothingCommand(), out exception);
						}
						catch (Exception ex)
						{
							exception = ex;
						}
						if (TraceLogFilters.Comms.TraceSwitch.Level == TraceLevel.Verbose)
						{
							if ((_DataCacheServer == null) || (exception != null))
								TraceLogFilters.Comms.WriteLine("Cannot activate object (DataCacheServer) {0}{1}{2}", dataCacheServerUrl, Environment.NewLine, exception);
						}
						_CurrentMasterNode = masterNode;
					}
					return _DataCacheServer;
				}
			}
		}

		/// <summary>
		/// Reading the property is the whole effect: it rebuilds and pings the proxy when the proxy
		/// is missing or the master has changed.
		/// </summary>
		public static void RefreshProxy()
		{
			DataCacheServer dataCacheServer = DataCacheServer;
		}
    
		/// <summary>
		/// Clearing the field under the same lock makes the next proxy read reconnect to whatever
		/// MasterNode is at that time.
		/// </summary>
		public static void InvalidateProxy()
		{
			lock(_NodeConfigHelper.SyncRoot)
				_DataCacheServer = null;
		}

		public static object ExecuteCommand(ICommand command)
		{			
			return ExecuteCommand(command, _DefaultTimeout, false);
		}

		public static object ExecuteCommand(ICommand command, bool ignoreMasterStatus)
		{			
			return ExecuteCommand(command, _DefaultTimeout, ignoreMasterStatus);
		}

		public static object TryExecuteCommand(ICommand command, out Exception exceptionThrown)
		{			
			return TryExecuteCommand(command, _DefaultTimeout, false, out exceptionThrown);
		}

		public static object TryExecuteCommand(ICommand command, bool ignoreMasterStatus, out Exception exceptionThrown)
		{			
			return TryExecuteCommand(command, _DefaultTimeout, ignoreMasterStatus, out exceptionThrown);
		}
		
		/// <summary>
		/// Throws the reported exception, except that a MasterStatusException is swallowed when
		/// RaiseMasterStatusExceptions is off. In that case the result is returned, and it may be a
		/// value computed locally while the master was unreachable.
		/// </summary>
		public static object ExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus)
		{
			Exception exceptionThrown;
			object result = TryExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
			if(exceptionThrown != null)
			{
				if(AppSettingsHelper.RaiseMasterStatusExceptions)
				{
					throw exceptionThrown;
				}
				else if(!(exceptionThrown is MasterStatusException))
				{
					throw exceptionThrown;
				}
			}
			return result;
		} 
		
		/// <summary>
		/// If the first attempt throws, the proxy is cleared and the call is made once more; an
		/// exception from the second attempt reaches the caller.
		/// </summary>
		public static object TryExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus, out Exception exceptionThrown)
		{						
			try
			{
				return TryOnceExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
			}
			catch
			{
				// Try again after invalidating the Proxy object
				InvalidateProxy();

				return TryOnceExecuteCommand(command, timeout, ignoreMasterStatus, out exceptionThrown);
			}					
		}
		
		/// <summary>
		/// On failure it returns null with exceptionThrown set. A non-null result can still come
		/// with a MasterStatusException set, because the offline and timeout branches assign that
		/// exception before falling back to local execution and leave it in place on success.
		/// </summary>
		private static object TryOnceExecuteCommand(ICommand command, TimeSpan timeout, bool ignoreMasterStatus, out Exception exceptionThrown)
		{						
			exceptionThrown = null;			

			// Capture this value at a point in time (in order
			// that this be as consistent as possible)
			bool isMaster = (NodeConfigHelper.Instance.IsMaster) ||
							(NodeStatusRegister.Instance.IsMasterNodeCandidate);

			// Do not allow access to the remote cache if master is offline
			if(!ignoreMasterStatus)
			{
				// A node that is master or a master candidate passes this check whatever the flags
				// say.
				MasterStatusFlags masterStatusFlags = _NodeStatusRegister.LastMasterStatusChangedEventArgs.MasterStatusFlags;
				bool masterStatusOkay = isMaster ||
										MasterStatusHelper.IsOnline(masterStatusFlags);
				if(!masterStatusOkay)
				{
					InvalidateProxy();
					// This exception remains the reported error unless a global-data rejection or
					// a local failure replaces it.
					exceptionThrown = new MasterStatusException(masterStatusFlags);
					
					// An AccessRemoteCacheCommand on global data fails while the master is offline
					AccessRemoteCacheCommand accessRemoteCacheCommand = command as AccessRemoteCacheCommand;
					// While the master is offline, global data sets are refused rather than served
					// from the local cache.
					if (accessRemoteCacheCommand != null)
					{
						if (DataCache.IsGlobalData(accessRemoteCacheCommand.DataSetName))
						{
							exceptionThrown = new DataCacheUpdateFailedException(Msg);
							return null;
						}
					}

					// A CacheAccessCommand on global data fails while the master is offline
					CacheAccessCommand cacheAccessCommand = command as CacheAccessCommand;
					if (cacheAccessCommand != null)
					{
						if (DataCache.IsGlobalData(cacheAccessCommand.CacheAccessor.RequiredDataSetName))
						{
							exceptionThrown = new DataCacheUpdateFailedException(Msg);
							return null;
						}
					}

					// Execute the command locally even if the master is offline
					try
					{
						return _DataCacheServerSingleton.ExecuteCommand(command);
					}
					catch(Exception ex)
					{
						exceptionThrown = ex;
						return null;
					}
				}							
			}

			// If running as master return the results of executing the data
			// cache command.
			if(isMaster)
			{
				try
				{
					return _DataCacheServerSingleton.ExecuteCommand(command);
				}
				catch(Exception ex)
				{
					exceptionThrown = ex;
					return null;
				}
			}
			else
			{
				// If the call did not complete synchronously, the calling thread waits up to
				// timeout while InternalExecute runs on a thread-pool thread.
				IAsyncResult iAsyncResult = _ExecuteCommandDelegate.BeginInvoke(command, out exceptionThrown, null, null);
				if (!iAsyncResult.CompletedSynchronously && !iAsyncResult.AsyncWaitHandle.WaitOne(timeout, false))
				{
					// On timeout the failure time is recorded, the proxy is invalidated and
					// exceptionThrown becomes a MasterStatusException.
					HandleServerError(ref exceptionThrown);

					// Ensure EndInvoke gets called even if this function aborts early
					new AsyncCallCleanup(_ExecuteCommandDelegate, iAsyncResult);

					// An AccessRemoteCacheCommand on global data fails when the master does not respond
					AccessRemoteCacheCommand accessRemoteCacheCommand = command as AccessRemoteCacheCommand;
					// The same global-data rule as in the offline branch applies here, so global
					// data never falls back to the local cache.
					if (accessRemoteCacheCommand != null)
					{
						if (DataCache.IsGlobalData(accessRemoteCacheCommand.DataSetName))
						{
							exceptionThrown = new DataCacheUpdateFailedException(Msg);
							return null;
						}
					}

					// A CacheAccessCommand on global data fails when the master does not respond
					CacheAccessCommand cacheAccessCommand = command as CacheAccessCommand;
					if (cacheAccessCommand != null)
					{
						if (DataCache.IsGlobalData(cacheAccessCommand.CacheAccessor.RequiredDataSetName))
						{
							exceptionThrown = new DataCacheUpdateFailedException(Msg);
							return null;
						}
					}

					// Execute the command locally
					try
					{
						return _DataCacheServerSingleton.ExecuteCommand(command);
					}
					catch(Exception ex)
					{
						exceptionThrown = ex;
						return null;
					}
				}

				// Reached only when the call finished in time; EndInvoke yields InternalExecute's
				// return value and its exceptionThrown.
				return _ExecuteCommandDelegate.EndInvoke(out exceptionThrown, iAsyncResult);
			}
		}
		
		/// <summary>
		/// Socket and remoting errors are treated as a lost master and replaced by a
		/// MasterStatusException through HandleServerError. Other exceptions pass through
		/// unchanged.
		/// </summary>
		public static object InternalExecute(ICommand command, out Exception exceptionThrown)
		{			
			exceptionThrown = null;
			object retVal;
			try
			{
				retVal = DataCacheServer.TryExecuteCommand(command, out exceptionThrown);
			}
			catch (Exception ex)
			{
				retVal = null;
				exceptionThrown = ex;
			}
			if(exceptionThrown != null)
			{
				if((exceptionThrown is SocketException) ||
					(exceptionThrown is RemotingException))
				{
					HandleServerError(ref exceptionThrown);
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// Stamps TimeLastCallToMasterFailed and reads the last master status under the register's
		/// lock, so both values belong to the same moment. It then clears the proxy and replaces
		/// the caller's exception.
		/// </summary>
		private static void HandleServerError(ref Exception exceptionThrown)
		{
			// Record time of failure
			NodeStatusRegister nodeStatusRegister = NodeStatusRegister.Instance;
			MasterStatusChangedEventArgs masterStatusChangedEventArgs;
			lock(nodeStatusRegister.SyncRoot)
			{
				nodeStatusRegister.TimeLastCallToMasterFailed = DateTime.Now;
				masterStatusChangedEventArgs = nodeStatusRegister.LastMasterStatusChangedEventArgs;
			}
			// Invalidate the proxy to force a new connection to the new master
			InvalidateProxy();
                
			exceptionThrown = new MasterStatusException(masterStatusChangedEventArgs);
		}		
	}
}
