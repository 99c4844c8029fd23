/*
 * A serializable command that carries only a DataSet name. When executed, it returns whatever
 * DataCache gives back as the client entry for that name.
 */
using System;
using Torrimex.Navsuite.CommandQueue;

namespace Torrimex.Navsuite.DataCaching
{
	/// <summary>
	/// Summary description for ReturnDataCacheEntryForClientCommand.
	/// </summary>
	[Serializable]
	public class ReturnDataCacheEntryForClientCommand : ICommand
	{
		private string _DataSetName;

		public ReturnDataCacheEntryForClientCommand( string dataSetName )
		{
			_DataSetName = dataSetName;
		}

		public object Execute()
		{
			return DataCache.Instance.ReturnDataCacheEntryForClient( _DataSetName );
		}
	}
}
