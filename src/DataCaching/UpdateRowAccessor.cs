/*
 * A cache accessor that sets chosen column values on one row of a named table, finding the row by
 * its key values.
 */
using System;
using System.Collections;
using System.Data;

namespace Torrimex.Navsuite.DataCaching
{
    [ Serializable ]
    public class UpdateRowAccessor : BaseCacheAccessor
    {
        private string _DataTableName;
        private object[] _Keys;
        private IDictionary _Updates;

        public UpdateRowAccessor( string dataSetName, string dataTableName, object[] keys, IDictionary updates )
        {
            _RequiredDataSetName = dataSetName;
            _DataTableName = dataTableName;
            _Keys = keys;
            _Updates = updates;
        }

        public override object AccessCache( DataSet dataSet )
        {
            // Rows.Find needs the table to have a primary key, and _Keys must hold its values in
            // key-column order. If no row matches, nothing changes and no error is raised.
            DataTable dataTable = dataSet.Tables[_DataTableName];
            DataRow row = dataTable.Rows.Find( _Keys );

            if (row != null)
            {
                // Each dictionary key is used as a column name, and its value is written to that
                // column.
                foreach ( DictionaryEntry entry in _Updates )
                {
                    string columnName = entry.Key as string;
                    row[columnName] = entry.Value;
                }
            }

            // Update method does not return anything
            return null;
        }
    }
}
