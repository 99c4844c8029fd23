using System;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.DataCaching
{
	/// <summary>
	/// An ICommand to access the DataCache singleton.
	/// </summary>
	[Serializable]
	public class CacheAccessCommand : ICommand
	{
		private ICacheAccessor _CacheAccessor;
		private DataCacheEntryVersionInfo _ClientDataCacheEntryVersionInfo;
		private string _ClientMachineName;

		#region Proprties
		/// <summary>
		/// The CacheAccessor to be used in accessing the cache.
		/// </summary>
		public ICacheAccessor CacheAccessor
		{
			get { return _CacheAccessor; }
		}

		/// <summary>
		/// The DataCacheEntryVersionInfo representing the version of the cache on the client.
		/// </summary>
		public DataCacheEntryVersionInfo ClientDataCacheEntryVersionInfo
		{
			get { return _ClientDataCacheEntryVersionInfo; }
		}

		private string ClientMachineName
		{
			get { return _ClientMachineName; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Creates a CacheAccessCommand.
		/// </summary>
		public CacheAccessCommand(ICacheAccessor cacheAccessor,
			DataCacheEntryVersionInfo clientDataCacheEntryVersionInfo)
			: this(cacheAccessor, clientDataCacheEntryVersionInfo, Environment.MachineName)
		{
		}

		/// <summary>
		/// Creates a CacheAccessCommand.
		/// </summary>
		public CacheAccessCommand(ICacheAccessor cacheAccessor,
			DataCacheEntryVersionInfo clientDataCacheEntryVersionInfo,
			string clientMachineName)
		{
			_CacheAccessor = cacheAccessor;
			_ClientDataCacheEntryVersionInfo = clientDataCacheEntryVersionInfo;
			_ClientMachineName = clientMachineName;
		}
		#endregion

		#region ICommand Members

		/// <summary>
		/// Executes this command.
		/// </summary>
		/// <returns>
		/// The result of accessing the data cache.
		/// </returns>
		public object Execute()
		{
			// Runs wherever the command is executed and passes on the client name and version
			// recorded at construction.
			return DataCache.Instance.InternalAccessDataCache(_CacheAccessor, _ClientDataCacheEntryVersionInfo, _ClientMachineName);
		}

		#endregion
	}
}
