using System;
using System.Data;
using System.Collections;

namespace Torrimex.Navsuite.DataCaching
{
	/// <summary>
	/// An ICacheAccessor used to add a row to a table.
	/// </summary>
	[Serializable]
	public class AddRowCacheAccessor : BaseCacheAccessor
	{
		private string _DataTableName;
        private IDictionary _ValueDictionary;
		private IList _AddChildRowCacheAccessors;

		#region Constructors
		/// <summary>
		/// Constructs an AddRowCacheAccessor.
		/// </summary>
		/// <param name="dataSetName">The name of the DataSet to be accessed.</param>
		/// <param name="dataTableName">The name of the DataTable to which the row is to be added.</param>
		/// <param name="values">An IDictionary containing the column names as the keys and the corresponding values to be added.</param>
        public AddRowCacheAccessor(string dataSetName, string dataTableName, IDictionary values)
			: this(dataSetName, dataTableName, values, null)
		{

		}

		/// <summary>
		/// Constructs an AddRowCacheAccessor.
		/// </summary>
		/// <param name="dataSetName">The name of the DataSet to be accessed.</param>
		/// <param name="dataTableName">The name of the DataTable to which the row is to be added.</param>
		/// <param name="values">An IDictionary containing the column names as the keys and the corresponding values to be added.</param>
		/// <param name="addChildRowCacheAccessors">An IList containing other AddRowCacheAccessors to add rows to tables
		/// for which their DataTableNames match a child DataRelation of <c>dataTableName</c>. The foreign key column
		/// values are automatically set from the corresponding columns in the parent row.</param>
        public AddRowCacheAccessor(string dataSetName, string dataTableName, IDictionary values, IList addChildRowCacheAccessors)
		{
			_RequiredDataSetName = dataSetName;
			_DataTableName = dataTableName;
			_ValueDictionary = values;
			_AddChildRowCacheAccessors = addChildRowCacheAccessors;
		}
		#endregion

		#region Properties
		/// <summary>
		/// The name of the DataTable to which the row is to be added.
		/// </summary>
		public string DataTableName
		{
			get { return _DataTableName; }
		}

        /// <summary>
		/// The Dictionary containing the columns names and their corresponding values for the row to be added.
		/// </summary>
        public IDictionary ValueDictionary
		{
			get { return _ValueDictionary; }
		}
		#endregion

		#region ICacheAccessor Members
		/// <summary>
		/// Adds a row with column names and corresponding values as specified in the <c>ValueDictionary</c>
		/// to the DataTable.
		/// </summary>
		/// <param name="dataSet">The DataSet to be accessed.</param>
		/// <returns>null</returns>
		public override object AccessCache(DataSet dataSet)
		{
			DataTable dataTable = dataSet.Tables[_DataTableName];
			DataColumnCollection columnCollection = dataTable.Columns;
			// Columns missing from the dictionary stay null in this array, so the row uses each
			// column's null handling for them.
			object[] values = new object[columnCollection.Count];

			foreach (DictionaryEntry entry in _ValueDictionary)
			{
				// An unknown column name gives a null column and throws, and the row is not added.
				int columnIndex = columnCollection[entry.Key.ToString()].Ordinal;
				values[columnIndex] = entry.Value;
			}

			// The parent row must be added before the children so its key values can be copied
			// into them.
			DataRow newRow = dataTable.Rows.Add(values);

			if (_AddChildRowCacheAccessors != null )
			{
				foreach (AddRowCacheAccessor subAccessor in _AddChildRowCacheAccessors)
				{
					// Writes into the child's own dictionary, so running this accessor twice adds
					// the same keys again and throws.
					SetParentForeignKeyValue(subAccessor, newRow);
					subAccessor.AccessCache(dataSet);
				}
			}

			return null;
		}

		#endregion

		private void SetParentForeignKeyValue(AddRowCacheAccessor addChildRowCacheAccessor, DataRow parentRow)
		{
			DataTable parentTable = parentRow.Table;
			DataSet dataSet = parentTable.DataSet;
			foreach (DataRelation relation in dataSet.Relations)
			{
				// Only the first relation from this parent table to the child's table is used.
				if (relation.ChildTable.TableName == addChildRowCacheAccessor.DataTableName &&
					relation.ParentTable == parentTable)
				{
					DataColumn[] parentColumns = relation.ParentColumns;
					DataColumn[] childColumns = relation.ChildColumns;
					for(int index = 0; index< parentColumns.Length; ++index)
					{
						// Columns are paired by position, so the parent and child column arrays
						// must line up.
						addChildRowCacheAccessor._ValueDictionary.Add(childColumns[index].ColumnName, parentRow[parentColumns[index]]);
					}
					break;
				}
			}
		}
	}
}
