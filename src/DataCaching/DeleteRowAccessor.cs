using System;
using System.Data;

namespace Torrimex.Navsuite.DataCaching
{
    /// <summary>
    /// Identifies a row to delete in a cached dataset by comparing its primary key(s).
    /// </summary>
    [Serializable()]
    public class DeleteRowAccessor : BaseCacheAccessor
    {
        /// <summary>
        /// The keys must follow the order of the table's primary key columns.
        /// </summary>
        public DeleteRowAccessor(string dataSetName, string dataTableName, Object[] keys)
        {
            _RequiredDataSetName = dataSetName;
            _DataTableName = dataTableName;
            _Keys = keys;
        }

        public override object AccessCache(DataSet dataSet)
        {
            DataTable dataTable =
                dataSet.Tables[_DataTableName];

            // Rows.Find needs a primary key on the table. An unknown table name makes dataTable
            // null.
            DataRow dataRow =
                dataTable.Rows.Find(_Keys);

            // If no row has these keys, nothing is deleted and no error is raised.
            if (dataRow != null)
            {
                // Marks the row deleted, or drops it if it was only added. InternalAccessDataCache
                // then sees the deletion through HasChanges and saves it.
                dataRow.Delete();
            }

            return null;
        }

        private string _DataTableName;
        private Object[] _Keys;
    }
}
