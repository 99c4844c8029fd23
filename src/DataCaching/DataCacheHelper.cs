/*
 * Wraps row-level edits to the data cache: each overload builds an AddRow, UpdateRow or DeleteRow
 * accessor and hands it to DataCache.AccessDataCache. Overloads taking a Type name the data set by
 * its AssemblyQualifiedName. Single-key overloads wrap the key in a one-element array, so every
 * update and delete reaches the cache with a key array.
 */
using System.Collections;
using System.Collections.Specialized;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DataCacheServer;

namespace Torrimex.Navsuite.DataCaching
{
	/// <summary>
	/// Provides a set of helper methods for collaborating with the <c>DataCache</c>
	/// </summary>
	public class DataCacheHelper
	{
		/// <summary>
		/// The instance is captured once at type initialisation, and every helper call goes through
		/// this single DataCache instance.
		/// </summary>
		private static DataCache _DataCache = DataCache.Instance;

		#region Public methods
		
		public static void AddRow(System.Type dataSetType, string tableName, IDictionary values)
		{
			AddRow(dataSetType.AssemblyQualifiedName, tableName, values);
		}
        public static void AddRow(string dataSetName, string tableName, IDictionary values)
        {
            _DataCache.AccessDataCache(new AddRowCacheAccessor(dataSetName, tableName, values));
        }

        public static void UpdateRow(System.Type dataSetType, string tableName, object key, string column, object value)
        {
            UpdateRow(dataSetType.AssemblyQualifiedName, tableName, key, column, value);
        }
								
        public static void UpdateRow(string dataSetName, string tableName, object key, string column, object value)
        {            
            // The single column and value pair becomes a one-entry update dictionary, so this path
            // shares UpdateRowAccessor with the multi-column overloads. For example, column "Name"
            // and value 5 give {Name: 5}, applied to the row with key array {key}.
            IDictionary updates = new ListDictionary();
            updates.Add(column, value);
            _DataCache.AccessDataCache(new UpdateRowAccessor(dataSetName, tableName, new object[]{key}, updates));
        }

        public static void UpdateRow(System.Type dataSetType, string tableName, object[] keys, IDictionary updates)
        {
			UpdateRow(dataSetType.AssemblyQualifiedName, tableName, keys, updates);
        }

        /// <summary>
        /// keys is passed through as given; single-key callers arrive here with a one-element
        /// array.
        /// </summary>
        public static void UpdateRow(string dataSetName, string tableName, object[] keys, IDictionary updates)
        {            
            _DataCache.AccessDataCache(new UpdateRowAccessor(dataSetName, tableName, keys, updates));
        }

        public static void UpdateRow(System.Type dataSetType, string tableName, object key, IDictionary updates)
        {
			UpdateRow(dataSetType.AssemblyQualifiedName, tableName, key, updates);
        }

        public static void UpdateRow(string dataSetName, string tableName, object key, IDictionary updates)
        {            
			UpdateRow(dataSetName, tableName, new object[]{key}, updates);
        }

        public static void DeleteRow(System.Type dataSetType, string tableName, object[] keys)
        {
			DeleteRow(dataSetType.AssemblyQualifiedName, tableName, keys);
        }

        public static void DeleteRow(string dataSetName, string tableName, object[] keys)
        {            
            // Deletion goes through the same AccessDataCache entry point as adds and updates.
            _DataCache.AccessDataCache(new DeleteRowAccessor(dataSetName, tableName, keys));
        }

        public static void DeleteRow(System.Type dataSetType, string tableName, object key)
        {
			DeleteRow(dataSetType.AssemblyQualifiedName, tableName, new object[]{key});
        }

        public static void DeleteRow(string dataSetName, string tableName, object key)
        {
			DeleteRow(dataSetName, tableName, new object[]{key});
        }
    	#endregion
	}
}
