/*
 * Cache operations name the DataSet they need and are handed it to run against.
 */
using System.Data;
using System.Reflection;

namespace Torrimex.Navsuite.DataCaching
{
	[Obfuscation( Feature="renaming" )]
	public interface ICacheAccessor
	{
		string RequiredDataSetName { get; }
		object AccessCache( DataSet dataSet );
	}
}
