/*
 * Publishes one process-wide DataCacheServer object over .NET Remoting so that other nodes can run
 * cache commands against this node's DataCacheServerSingleton. The static constructor builds the
 * instance. Start then marshals it at ObjectUri and calls it once through a TCP proxy to
 * localhost. TryExecuteCommand forwards each remote command to the local singleton.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.CommandQueue;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.ServerStatusTracking;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.DataCacheServer
{
	/// <summary>
	/// Provides access to the data cache
	/// </summary>
	public class DataCacheServer : MarshalByRefObject
	{
		#region Public constants...
		
		public const string ObjectUri			= "DataCacheServer.rem";
		
		#endregion

		#region Private variables...

		private static DataCacheServer  _Instance;
		private static ObjRef           _RemotingServerObjRef;
		private DataCacheServerSingleton		_DataCacheServerSingleton;

		#endregion

		#region Public properties...
		
		public static DataCacheServer Instance
		{
			[DebuggerStepThrough]
			get
			{
				return _Instance;
			}
		}

		#endregion Public properties...

		#region Construction and disposal...
		
		/// <summary>
		/// Construction of the single instance is bracketed by the Creating and Created states in
		/// SingletonRegistry.
		/// </summary>
		static DataCacheServer()
		{
			SingletonRegistry.SetInstantiationState(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Creating);
			_Instance = new DataCacheServer();
			SingletonRegistry.SetInstantiationState(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType, InstantiationState.Created);
		}

		public static void Start()
		{						
			// We register the instance remotely since we need this to be running after all other
			// singleton instances have been created.
			_RemotingServerObjRef = RemotingServices.Marshal(Instance, DataCacheServer.ObjectUri);

			// The round trip goes through the remoting stack with a DoNothingCommand. Any
			// exception is swallowed, so Start returns normally even when the endpoint does not
			// answer.
			try
			{
				// Hit server to ensure it is alive
				DataCacheServer dataCacheServer = 
                    Activator.GetObject(typeof(DataCacheServer), DataCacheServerFacade.GetDataCacheServerUrl("localhost")) as DataCacheServer;
				Exception exceptionThrown;
				dataCacheServer.TryExecuteCommand(new DoNothingCommand(), out exceptionThrown);
			}
			catch
			{}
		}

		public static void Stop()
		{						
		}

		/// <summary>
		/// Returning a null lease keeps the marshalled object alive for the life of the process
		/// instead of letting it expire.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
		
		/// <summary>
		/// Creating this object also touches DataCacheServerSingleton.Instance, so that singleton
		/// is obtained during this type's static initialisation.
		/// </summary>
		private DataCacheServer()
		{					
			_DataCacheServerSingleton = DataCacheServerSingleton.Instance;	
		}		
		#endregion Construction and disposal...

		#region Public methods...
		
		public object TryExecuteCommand(ICommand command, out Exception exceptionThrown)
		{
			return _DataCacheServerSingleton.TryExecuteCommand(command, out exceptionThrown);
		}
		
		#endregion Public methods...
	}
}
