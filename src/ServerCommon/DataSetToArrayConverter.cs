using System;
using System.Reflection;
using System.Data;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.DataCommon;

namespace Torrimex.Navsuite.ServerCommon
{
	/// <summary>
	/// Provides functionality to convert a <c>DataSet</c> object to an
	/// <c>Array</c>, and vice versa
	/// </summary>
	public class DataSetToArrayConverter
	{
		/// <summary>
		/// Converts a dataset to an array
		/// </summary>
		/// <param name="dataSet">The dataset to be converted</param>
		/// <returns>An array containing the <c>dataSet</c>'s
		/// contents</returns>
		public static Array ToArray(DataSet dataSet)
		{
			DataTableCollection dataTables = dataSet.Tables;
			int tableCount = dataTables.Count;
			
			// Layout: one entry per table, each holding columnCount + 1 arrays. For 2 columns and
			// 3 rows that is two object[3] arrays of values and a DataRowState[3] array last.
			Array dataSetAsArray = Array.CreateInstance(typeof(Array), tableCount);

			for(int i = 0; i < tableCount; ++i)
			{
				DataTable table = dataTables[i];
				DataRowCollection tableRows = table.Rows;
				DataColumnCollection tableColumns = table.Columns;
				int rowCount = tableRows.Count;
				int columnCount = tableColumns.Count;
				
				// Array is one bigger than table.Columns, the extra array is
				// for the row state	
				Array columnsAsArray = Array.CreateInstance(typeof(Array), columnCount + 1);

				for(int j = 0; j < columnCount; ++j)
				{
					Array columnContents = Array.CreateInstance(typeof(object), rowCount);

					columnsAsArray.SetValue(columnContents, j);

					for(int k = 0; k < rowCount; ++k)
					{
						// Deleted rows have no current version, so their Original values are
						// saved.
						DataRowVersion version = tableRows[k].RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
						object columnContent = tableRows[k][j, version];
						// DBNull is stored as null; FromArray turns null back into DBNull.
						if(columnContent == DBNull.Value)
						{
							columnContent = null;
						}
						columnContents.SetValue(columnContent, k);
					}
				}

				Array rowStates = Array.CreateInstance(typeof(DataRowState), rowCount);

				columnsAsArray.SetValue(rowStates, columnCount);

				for(int j = 0; j < rowCount; ++j)
				{
					rowStates.SetValue(tableRows[j].RowState, j);
				}

				dataSetAsArray.SetValue(columnsAsArray, i);
			}

			return dataSetAsArray;
		}

		/// <summary>
		/// Populates a dataset with values from an array.
		/// </summary>
		/// <param name="dataSet">The dataset to be populated</param>
		/// <param name="dataSetArray">The array to be
		/// converted</param>		
		public static void FromArray(DataSet dataSet, Array dataSetArray)
		{
			// Tables and columns are matched by position, so dataSet must have the same table and
			// column order as the one converted.
			dataSet.Clear();
			// Constraints stay off while rows pass through intermediate states. Turning them back
			// on at the end throws if the restored data breaks them.
			dataSet.EnforceConstraints = false;
			
			DataTableCollection dataTables = dataSet.Tables;
			int tableCount = dataTables.Count;

			for(int i = 0; i < tableCount; ++i)
			{
				Array columnsAsArray = dataSetArray.GetValue(i) as Array;
				DataTable dataTable = dataTables[i];
				DataColumnCollection dataColumns = dataTable.Columns;
				int dataColumnCount = dataColumns.Count;
				// Column 0 gives the row count; with no columns, index 0 is the row-state array,
				// of the same length.
				Array columnContents = columnsAsArray.GetValue(0) as Array;
				int rowCount = columnContents.Length;				

				for(int j = 0; j < rowCount; ++j)
				{
					// Get the rowState for this row
					Array rowStates = (Array)columnsAsArray.GetValue(dataColumnCount);
					DataRowState rowState = (DataRowState)rowStates.GetValue(j);

					DataRow dataRow = dataTable.NewRow();

					for(int k = 0; k < dataColumnCount; ++k)
					{						
						columnContents = columnsAsArray.GetValue(k) as Array;
						object columnContent = columnContents.GetValue(j);
						if(columnContent == null)
						{
							columnContent = DBNull.Value;
						}
						dataRow[k] = columnContent;
					}
					
					// Rows are added as Added, which is left as is; the switch recreates the other
					// saved states.
					dataTable.Rows.Add(dataRow);
					switch(rowState)
					{
						case DataRowState.Unchanged:
							dataRow.AcceptChanges();
							break;
						case DataRowState.Deleted:
							// Accepting first makes Delete mark the row Deleted instead of
							// removing a just-added row.
							dataRow.AcceptChanges();
							dataRow.Delete();
							break;
						case DataRowState.Modified:
							// Setting of a value causes the row state to
							// set to modified
							dataRow.AcceptChanges();
							// Reassigning column 0 marks the row Modified, but its original values
							// equal the current ones.
							dataRow[0] = dataRow[0];
							break;
						default:
							break;
					}
				}
			}

			dataSet.EnforceConstraints = true;
		}

		/// <summary>
		/// Creates a new dataset and populates it with values from an array.
		/// </summary>
		/// <param name="dataSetName">The name of the dataset to be created.</param>
		/// <param name="dataSetAsArray">The array to be converted</param>
		public static DataSet FromArray(string dataSetName, Array dataSetAsArray)
        {
			// An unqualified name falls back to assembly "NSData". The type must derive from
			// DataSet and have a public parameterless constructor.
			Type dataSetType = Type.GetType(dataSetName);
			if(dataSetType == null)
			{
				dataSetName = Assembly.CreateQualifiedName("NSData", dataSetName);
				dataSetType = Type.GetType(dataSetName);
			}
			DataSet dataSet = Activator.CreateInstance(dataSetType) as DataSet;
			DataSetToArrayConverter.FromArray(dataSet, dataSetAsArray);
			return dataSet;
		}
	}
}
