/*
 * Singleton that stores strongly typed DataSets as XML files, one file per DataSet type, in a
 * local or global data directory chosen by the type's namespace prefix. Loading resolves the type
 * from its name, builds an empty instance, maps the name to a main file, an underscore-prefixed
 * temp file and a defaults file, and then reads through SafeLoadDataSet. That method recovers from
 * interrupted saves, sets corrupt files aside and falls back to defaults. Saving either goes
 * straight to SafeSaveDataSet or is handed to an ActionSampler registered for the type. The two
 * last-update timestamps are shared state: they are seeded from file write times at construction
 * and refreshed by every completed SafeSaveDataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Data;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.Logging;
using Torrimex.Navsuite.SingletonManagement;
using Torrimex.Toolkit.ExceptionManagement;

namespace Torrimex.Navsuite.DatabaseServer
{
	public class DatabaseFacade
	{
        /// <summary>
        /// Matches DoSaveDataSet and the two arguments SaveDataSet passes to
        /// ActionSampler.RequestExecute.
        /// </summary>
        private delegate void SaveSampler(string dataSetName, DataSet dataSet);

        /// <summary>
        /// A DataSet type's full name must start with one of these two prefixes. The matching
        /// prefix picks the data directory, and the rest of the name becomes the file name; any
        /// other namespace makes the load, save and update paths throw ApplicationException.
        /// </summary>
        private const string LocalDataNameSpacePrefix = "Torrimex.Navsuite.Data.LocalData.";
        private const string GlobalDataNameSpacePrefix = "Torrimex.Navsuite.Data.GlobalData.";

        private static  DatabaseFacade _Instance;

        /// <summary>
        /// Keyed by the DataSet type's full name, because SaveDataSet looks samplers up by
        /// Type.FullName; a key in assembly-qualified form would never match.
        /// </summary>
        private Dictionary<string, ActionSampler> _Samplers;

        /// <summary>
        /// Holds DateTime.MinValue when the directory had no XML files at construction;
        /// SafeSaveDataSet later overwrites it with DateTime.Now after each local-data save.
        /// </summary>
        public DateTime _LastLocalDataUpdate;
        /// <summary>
        /// Set the same way as the local timestamp, but from the global data directory and by
        /// global-data saves.
        /// </summary>
        public DateTime _LastGlobalDataUpdate;

		public static DatabaseFacade Instance
		{
			[DebuggerStepThrough]
			get { return _Instance; }
		}

		/// <summary>
		/// The registry is told when construction begins and when it completes, bracketing the
		/// single instance created on first access to the type.
		/// </summary>
		static DatabaseFacade()
		{
			SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.BeginningInstantiation );
			_Instance = new DatabaseFacade();
			SingletonRegistry.SetInstantiationState( MethodInfo.GetCurrentMethod().DeclaringType, InstantiationState.CompletedInstantiation );
		}

		/// <summary>
		/// Both timestamps come from scanning the current-schema directories.
		/// DirectoryInfo.GetFiles throws if a directory is missing, and that throw would surface
		/// from the static constructor.
		/// </summary>
		private DatabaseFacade()
		{
			_LastLocalDataUpdate = CalculateLastLocalDataUpdate();
            _LastGlobalDataUpdate = CalculateLastGlobalDataUpdate();

            _Samplers = new Dictionary<string, ActionSampler>();
		}

        /// <summary>
        /// A second call with the same key replaces the earlier sampler. To be found by
        /// SaveDataSet, the key must be the DataSet type's full name without assembly details.
        /// </summary>
        public void AddSaveSampler(string key, TimeSpan timeSpan)
        {
            _Samplers[key] = new ActionSampler(new SaveSampler(DoSaveDataSet), timeSpan);
        }

        /// <summary>
        /// Keeps the newest LastWriteTime among *.xml files, so with no files it returns
        /// DateTime.MinValue. The pattern also matches underscore temp files but not ".bad_"
        /// copies, whose names end in a timestamp.
        /// </summary>
        private static DateTime CalculateLastGlobalDataUpdate()
        {
            DateTime latestTime = DateTime.MinValue;
            DirectoryInfo globalDataDirectoryInfo = new DirectoryInfo(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData));

            foreach (FileInfo fileInfo in globalDataDirectoryInfo.GetFiles("*.xml"))
            {
                DateTime aTime = fileInfo.LastWriteTime;

                if (aTime > latestTime)
                    latestTime = aTime;
            }

            return latestTime;
        }
        
        /// <summary>
        /// Same scan as CalculateLastGlobalDataUpdate, applied to the local data directory.
        /// </summary>
        private static DateTime CalculateLastLocalDataUpdate()
		{
            DateTime latestTime = DateTime.MinValue;
            DirectoryInfo localDataDirectoryInfo = new DirectoryInfo(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData));

            foreach (FileInfo fileInfo in localDataDirectoryInfo.GetFiles("*.xml"))
            {
                DateTime aTime = fileInfo.LastWriteTime;

                if (aTime > latestTime)
                    latestTime = aTime;
            }

            return latestTime;
        }

        public DateTime LastLocalDataUpdate
        {
            get { return _LastLocalDataUpdate; }
        }

        public DateTime LastGlobalDataUpdate
        {
            get { return _LastGlobalDataUpdate; }
        }

        #region Load/Save  tables members
		/// <summary>
		/// Accepts a full or an assembly-qualified type name. A bare name that Type.GetType cannot
		/// find is retried in the NSData assembly, e.g. "Torrimex.Navsuite.Data.LocalData.Routes"
		/// becomes "Torrimex.Navsuite.Data.LocalData.Routes, NSData". If neither resolves, t stays
		/// null and Activator.CreateInstance throws.
		/// </summary>
		public DataSet GetDataSet(string dataSetName)
		{
			Type t = Type.GetType( dataSetName );
			
			if ( t == null )
			{
				string qualifiedTypeName = Assembly.CreateQualifiedName( "NSData", dataSetName );
				t = Type.GetType( qualifiedTypeName );
			}

            DataSet stronglyTypedDataSet = Activator.CreateInstance(t) as DataSet;

            GetDataSetFromXml(dataSetName, stronglyTypedDataSet);

            return stronglyTypedDataSet;
		}

        /// <summary>
        /// Turns the type name into three paths and loads from them: the main file, its underscore
        /// temp twin in the same current directory, and the same-named file in the defaults
        /// directory. These are used for recovery.
        /// </summary>
        private void GetDataSetFromXml(string dataSetName, DataSet stronglyTypedDataSet)
        {
            // Keeps only the type's full name from an assembly-qualified name, e.g.
            // "Torrimex.Navsuite.Data.LocalData.Routes, NSData, Version=..." becomes
            // "Torrimex.Navsuite.Data.LocalData.Routes", giving file "Routes.xml" and temp file
            // "_Routes.xml".
            dataSetName = dataSetName.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)[0];

            string fileName;
            string tempFileName;
            string filePath;
            string tempFilePath;
            string defaultFilePath;

            // For example, "Torrimex.Navsuite.Data.LocalData.Routes" strips to "Routes.xml" and
            // resolves under the local current and defaults directories.
            if (dataSetName.StartsWith(LocalDataNameSpacePrefix))
            {
                fileName = dataSetName.Substring(LocalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), tempFileName);
                defaultFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaDefaultsPath(DataType.LocalData), fileName);
            }
            else if (dataSetName.StartsWith(GlobalDataNameSpacePrefix))
            {
                fileName = dataSetName.Substring(GlobalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), tempFileName);
                defaultFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaDefaultsPath(DataType.GlobalData), fileName);
            }
            else
            {
                // Thrown before any file is touched, so an unknown namespace leaves the disk
                // unchanged.
                string message = String.Format("DataSets must be in the '{0}' namespace or the '{1}' namespace", LocalDataNameSpacePrefix, GlobalDataNameSpacePrefix);
                throw new ApplicationException(message);
            }

            SafeLoadDataSet(stronglyTypedDataSet, filePath, tempFilePath, defaultFilePath);
        }

        /// <summary>
        /// Without a registered sampler, the write happens synchronously in this call. With one,
        /// the timing of the write is up to that ActionSampler.
        /// </summary>
        public void SaveDataSet(DataSet dataSet)
        {
            string dataSetName = dataSet.GetType().FullName;
            ActionSampler sampler;
            if (_Samplers.TryGetValue(dataSetName, out sampler))
            {
                sampler.RequestExecute(dataSetName, dataSet);
            }
            else
            {
                SaveDataSetToXml(dataSetName, dataSet);
            }
        }

        /// <summary>
        /// Target of the SaveSampler delegate handed to each ActionSampler in AddSaveSampler.
        /// </summary>
        private void DoSaveDataSet(string dataSetName, DataSet dataSet)
        {
            SaveDataSetToXml(dataSetName, dataSet);
        }

        /// <summary>
        /// Builds only the main and temp paths, unlike the load paths, because saving never falls
        /// back to defaults.
        /// </summary>
        private void SaveDataSetToXml(string dataSetName, DataSet dataSet)
        {
           
            // The name from SaveDataSet is already a FullName, so this split only changes a name
            // that contains ", ".
            dataSetName = dataSetName.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)[0];

            string fileName;
            string tempFileName;
            string filePath;
            string tempFilePath;
            bool isLocalData = dataSetName.StartsWith(LocalDataNameSpacePrefix);
            bool isGlobalData = dataSetName.StartsWith(GlobalDataNameSpacePrefix);

            if (isLocalData)
            {
                fileName = dataSetName.Substring(LocalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), tempFileName);
            }
            else if (isGlobalData)
            {
                fileName = dataSetName.Substring(GlobalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), tempFileName);
            }
            else
            {
                string message = String.Format("DataSets must be in the '{0}' namespace or the '{1}' namespace", LocalDataNameSpacePrefix, GlobalDataNameSpacePrefix);
                throw new ApplicationException(message);
            }

            SafeSaveDataSet(dataSet, filePath, tempFilePath);
        }

        /// <summary>
        /// The assembly-qualified name lets Type.GetType in UpdateDataSetToXml resolve the type
        /// from its own assembly without the NSData retry.
        /// </summary>
        public void UpdateDataSet(DataSet updates)
        {

            string dataSetName = updates.GetType().AssemblyQualifiedName;
            UpdateDataSetToXml(dataSetName, updates);
        }

        /// <summary>
        /// Performs a read-merge-write: the stored contents are loaded into a fresh instance, the
        /// updates are merged in, and the result is saved. Rows in the file that the updates do not
        /// touch are kept.
        /// </summary>
        private void UpdateDataSetToXml(string dataSetName, DataSet updates)
        {

            Type t = Type.GetType(dataSetName);

            if (t == null)
            {
                string qualifiedTypeName = Assembly.CreateQualifiedName("NSData", dataSetName);
                t = Type.GetType(qualifiedTypeName);
            }

            // A new empty instance, so the file contents are read into a clean set rather than
            // into the caller's updates.
            DataSet stronglyTypedDataSet = Activator.CreateInstance(t) as DataSet;

            dataSetName = dataSetName.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)[0];

            string fileName;
            string tempFileName;
            string filePath;
            string tempFilePath;
            string defaultFilePath;

            bool isLocalData = dataSetName.StartsWith(LocalDataNameSpacePrefix);
            bool isGlobalData = dataSetName.StartsWith(GlobalDataNameSpacePrefix);

            if (isLocalData)
            {
                fileName = dataSetName.Substring(LocalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.LocalData), tempFileName);
                defaultFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaDefaultsPath(DataType.LocalData), fileName);
            }
            else if (isGlobalData)
            {
                fileName = dataSetName.Substring(GlobalDataNameSpacePrefix.Length) + ".xml";
                tempFileName = "_" + fileName;
                filePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), fileName);
                tempFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData), tempFileName);
                defaultFilePath = Path.Combine(DataDirectoryHelper.CurrentSchemaDefaultsPath(DataType.GlobalData), fileName);
            }
            else
            {
                string message = String.Format("DataSets must be in the '{0}' namespace or the '{1}' namespace", LocalDataNameSpacePrefix, GlobalDataNameSpacePrefix);
                throw new ApplicationException(message);
            }

            // This load may itself promote a leftover temp file or restore the default file before
            // the merge.
            SafeLoadDataSet(stronglyTypedDataSet, filePath, tempFilePath, defaultFilePath);

            // Merge matches rows by primary key where the tables define one, replacing matching
            // rows and adding the rest. AcceptChanges then clears the row states so the merged set
            // carries no pending edits when it is written.
            stronglyTypedDataSet.Merge(updates);
            stronglyTypedDataSet.AcceptChanges();

            SafeSaveDataSet(stronglyTypedDataSet, filePath, tempFilePath);
        }

        /// <summary>
        /// Tries the sources in this order: the temp file left by an interrupted save, then the
        /// main file, then the defaults file copied over the main path. Each unreadable file is
        /// renamed with a ".bad_yyyyMMdd_HHmmss" suffix and its partial rows are cleared. An
        /// exception is thrown only when no source reads and no default path is given or the
        /// default fails too.
        /// </summary>
        public void SafeLoadDataSet(DataSet dataSet, string filePath, string tempFilePath, string defaultFilePath)
        {
            string message;
            // The temp file exists only when SafeSaveDataSet wrote it but did not finish moving it
            // over the main file, so it holds the newest data.
            if (File.Exists(tempFilePath))
            {
                try
                {
                    dataSet.ReadXml(tempFilePath);
                    dataSet.AcceptChanges();

                    // File.Move throws when the destination exists, so the older main file is
                    // deleted before the temp file takes its place.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(tempFilePath, filePath);
                    return;
                }
                catch
                {
                    // Rows read before the failure must not mix with the main file's.
                    dataSet.Clear();
                    // The suffix has one-second resolution, so two failures within the same second
                    // produce the same name; the delete below lets the Move succeed.
                    string tempInvalidFilePath = String.Format("{0}.bad_{1}", tempFilePath, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    if (File.Exists(tempInvalidFilePath))
                    {
                        File.Delete(tempInvalidFilePath);
                    }
                    File.Move(tempFilePath, tempInvalidFilePath);
                }

            }

            // Reached when there was no temp file or the temp file failed to read and was moved
            // aside.
            if (!File.Exists(filePath))
            {
                message = String.Format("Neither {0} nor {1} exist", filePath, tempFilePath);

                // if no default then throw an exception
                if (defaultFilePath == null || defaultFilePath == String.Empty)
                {
                    TraceLogFilter.Default.WriteLine(TraceLevel.Error, message);
                    throw new Exception(message); 
                }

                // otherwise try to restore files
                TraceLogFilter.Default.WriteLine(TraceLevel.Warning, message);
                // File.Copy does not overwrite here, which is fine because the main file is known
                // to be absent at this point. It throws if the defaults file itself is missing.
                File.Copy(defaultFilePath, filePath); 
            }

            try
            {
                // Reads either the original main file or the default just copied into its place.
                dataSet.ReadXml(filePath);
                dataSet.AcceptChanges();
            }
            catch
            {
                // Rows read before the failure must not mix with the default file's.
                dataSet.Clear();
                //Saving corrupted file so we can debug it later...
                string invalidFilePath = String.Format("{0}.bad_{1}", filePath, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                if (File.Exists(invalidFilePath))
                {
                    File.Delete(invalidFilePath);
                }
                // Moving the corrupt file aside frees the main path for the non-overwriting
                // File.Copy of the default below.
                File.Move(filePath, invalidFilePath);

               
                //we currently do no validation in our XSD files - which
                //open us up to the risk of having DataSet.ReadXml() fail in some
                //situations - fail-safe - reset files to default and fail if cut-down
                //files arent valid (!!)

                if (defaultFilePath == null || defaultFilePath == String.Empty)
                {
                    message = String.Format("Neither {0} nor {1} are valid, no default exists", filePath, tempFilePath);

                    TraceLogFilter.Default.WriteLine(TraceLevel.Error, message);
                    throw new Exception(message);
                }

                //fail-safe - reset file to default
                
                message = String.Format("Neither {0} nor {1} are valid, reverting to default {2}", filePath, tempFilePath, defaultFilePath);

                TraceLogFilter.Default.WriteLine(TraceLevel.Warning, message);

                // The main path was vacated by the Move above, so this copy cannot collide.
                File.Copy(defaultFilePath, filePath);
                
                try
                {
                    dataSet.ReadXml(filePath);
                    dataSet.AcceptChanges();
                }
                catch
                {
                    // At this point the temp file, the main file and the restored default have all
                    // failed to read.
                    message = String.Format("Neither {0} nor {1} nor {2} are valid", filePath, tempFilePath, defaultFilePath);

                    TraceLogFilter.Default.WriteLine(TraceLevel.Error, message);
                    throw new Exception(message);
                }

            }
        }

        /// <summary>
        /// Writes to the temp file first, so the old main file stays intact until the new XML is
        /// complete. If the process stops after the delete but before the move, the next
        /// SafeLoadDataSet finds the temp file and promotes it.
        /// </summary>
        public void SafeSaveDataSet(DataSet dataSet, string filePath, string tempFilePath)
        {
            // WriteXml without a mode argument writes only the data rows, not the schema. Loading
            // relies on the strongly typed instance for the schema.
            dataSet.WriteXml(tempFilePath);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            File.Move(tempFilePath, filePath);

            // The timestamp is chosen from the DataSet's own type name, so a type outside both
            // namespaces is still written but updates neither timestamp.
            string dataSetName = dataSet.GetType().FullName;
            bool isLocalData = dataSetName.StartsWith(LocalDataNameSpacePrefix);
            bool isGlobalData = dataSetName.StartsWith(GlobalDataNameSpacePrefix);
            
            if (isLocalData)
            {
                _LastLocalDataUpdate = DateTime.Now;
            }
            else if (isGlobalData)
            {
                _LastGlobalDataUpdate = DateTime.Now;
            }
        }
        #endregion
	}
}
