/*
 * Works out, and caches per DataSet type, the order in which a DataSet's tables are written so
 * that relations are respected. For inserts a table comes after every table it references, and for
 * deletes a table comes after every table that references it. The indexer, under a lock on the
 * instance, computes an order the first time a DataSet type and update type are asked for, then
 * returns the stored array. Both orders are built the same way: tables without relations to other
 * tables go first, then repeated passes add each remaining table whose related tables are already
 * placed.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Torrimex.Navsuite.SingletonManagement;

namespace Torrimex.Navsuite.DatabaseServer
{
    /// <summary>
    /// Summary description for TablePopulationOrderCache.
    /// </summary>
    public class TablePopulationOrderCache
    {
        private static TablePopulationOrderCache _Instance;
        /// <summary>
        /// Both maps are keyed by the DataSet's runtime Type rather than the instance, so every
        /// instance of one DataSet class gets the order computed from the first one seen.
        /// </summary>
        private IDictionary _DataSetDeleteOrderLists = new HybridDictionary();
        private IDictionary _DataSetInsertOrderLists = new HybridDictionary();
       
        public static TablePopulationOrderCache Instance { [DebuggerStepThrough] get { return _Instance; } }

        static TablePopulationOrderCache()
        {
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiating );
            _Instance = new TablePopulationOrderCache();
            SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.Instantiated );
        }

        private TablePopulationOrderCache()
        {
        }

        /// <summary>
        /// Callers receive the stored array itself, not a copy, so any change they make to it is
        /// seen by every later caller for that type.
        /// </summary>
        public string [] this[ DataSet dataSet, UpdateType updateType ]
        {
            get
            {
                lock ( this )
                {
                    Type type = dataSet.GetType();
					string [] tables;

					switch ( updateType )
					{
						case UpdateType.Insert:
							if ( !_DataSetInsertOrderLists.Contains( type ) )
							{
								_DataSetInsertOrderLists[ type ] = GetInsertOrder( dataSet );
							}

							tables = _DataSetInsertOrderLists[ type ] as string[];
							break;

						case UpdateType.Delete:
							if ( !_DataSetDeleteOrderLists.Contains( type ) )
							{
								_DataSetDeleteOrderLists[ type ] = GetDeleteOrder( dataSet );
							}

							tables = _DataSetDeleteOrderLists[ type ] as string[];
							break;

						// Only Insert and Delete are handled; any other value cast to UpdateType
						// throws ApplicationException.
						default:
							throw new ApplicationException( "Unknown UpdateType" );
					}

					return tables;
                }
            }
        }

        /// <summary>
        /// ChildRelations are the relations in which this table is the parent, so a table can be
        /// deleted only once all the tables holding its child rows have been placed. Example with
        /// Customer parent of Order and Order parent of OrderLine: OrderLine has no child relations
        /// and goes in first, the first pass adds Order, and the second adds Customer.
        /// </summary>
        private string [] GetDeleteOrder( DataSet dataSet )
        {
            ArrayList updateOrder = new ArrayList();
            ArrayList remainingTables = new ArrayList();

            // Tables with no relations can just be deleted at any time so they automatically go into the list
            foreach ( DataTable dataTable in dataSet.Tables )
            {
                if ( dataTable.ChildRelations.Count == 0 )
                {
                    updateOrder.Add( dataTable.TableName );
                }
                else
                {
                    // A table whose only child relations point back to itself counts as unrelated
                    // and goes straight in.
                    bool isNoTarget = true;

                    foreach ( DataRelation relation in dataTable.ChildRelations )
                    {
                        if ( relation.ChildTable != dataTable )
                        {
                            isNoTarget = false;
                            break;
                        }
                    }

                    if ( isNoTarget )
                    {
                        updateOrder.Add( dataTable.TableName );
                    }
                    else
                    {
                        remainingTables.Add( dataTable );
                    }
                }
            }

            // Relations between different tables must form no cycle, since the loop ends only when
            // every table has been placed. Within a pass, tables join in dataSet.Tables order.
            while ( updateOrder.Count != dataSet.Tables.Count )
            {
                // Additions are collected and applied after the pass, because removing from
                // remainingTables while enumerating it would throw. A table placed in this pass
                // therefore unblocks others only in the next pass.
                ArrayList tablesAdded = new ArrayList();

                foreach ( DataTable dataTable in remainingTables )
                {
                    bool allForeignKeysUpdated = true;

                    foreach ( DataRelation relation in dataTable.ChildRelations )
                    {
                        // A self-relation, where a table references its own rows, never blocks the
                        // table.
                        if ( relation.ChildTable == dataTable )
                            continue;

                        if ( !updateOrder.Contains( relation.ChildTable.TableName ) )
                        {
                            allForeignKeysUpdated = false;
                            break;
                        }
                    }

                    if ( allForeignKeysUpdated )
                    {
                        tablesAdded.Add( dataTable );
                    }
                }

                foreach ( DataTable dataTable in tablesAdded )
                {
                    updateOrder.Add( dataTable.TableName );
                    remainingTables.Remove( dataTable );
                }
            }

            return updateOrder.ToArray( typeof( string ) ) as string[];
        }

        /// <summary>
        /// Mirrors GetDeleteOrder but uses ParentRelations, so each table follows the tables it
        /// references. For Customer, Order and OrderLine the result is Customer, Order, OrderLine.
        /// </summary>
        private string [] GetInsertOrder( DataSet dataSet )
        {
            ArrayList updateOrder = new ArrayList();
            ArrayList remainingTables = new ArrayList();

            // Tables with no relations can just be inserted at any time so they automatically go into the list
            foreach ( DataTable dataTable in dataSet.Tables )
            {
                if ( dataTable.ParentRelations.Count == 0 )
                {
                    updateOrder.Add( dataTable.TableName );
                }
                else
                {
                    bool isNoTarget = true;

                    foreach ( DataRelation relation in dataTable.ParentRelations )
                    {
                        if ( relation.ParentTable != dataTable )
                        {
                            isNoTarget = false;
                            break;
                        }
                    }

                    if ( isNoTarget )
                    {
                        updateOrder.Add( dataTable.TableName );
                    }
                    else
                    {
                        remainingTables.Add( dataTable );
                    }
                }
            }

            // As in GetDeleteOrder, this loop ends only when every table is placed, so parent
            // relations across tables must form no cycle.
            while ( updateOrder.Count != dataSet.Tables.Count )
            {
                ArrayList tablesAdded = new ArrayList();

                foreach ( DataTable dataTable in remainingTables )
                {
                    bool allForeignKeysUpdated = true;

                    foreach ( DataRelation relation in dataTable.ParentRelations )
                    {
                        if ( relation.ParentTable == dataTable )
                            continue;

                        if ( !updateOrder.Contains( relation.ParentTable.TableName ) )
                        {
                            allForeignKeysUpdated = false;
                            break;
                        }
                    }

                    if ( allForeignKeysUpdated )
                    {
                        tablesAdded.Add( dataTable );
                    }
                }

                foreach ( DataTable dataTable in tablesAdded )
                {
                    updateOrder.Add( dataTable.TableName );
                    remainingTables.Remove( dataTable );
                }
            }

            return updateOrder.ToArray( typeof( string ) ) as string[];
        }
    }
}
