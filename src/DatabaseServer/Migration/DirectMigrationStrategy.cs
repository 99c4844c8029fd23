using System;
using System.IO;

using Torrimex.Navsuite.DataCommon;

namespace Torrimex.Navsuite.DatabaseServer.Migration
{
	/// <summary>
	/// A migration strategy which simply copies data from old database files 
	/// into a new database on a 1-to-1 file basis
	/// </summary>
	public class DirectMigrationStrategy : MigrationStrategy
	{

		/// <summary>
		/// Executes the migration strategy to convert old database files into new one.
		/// </summary>
		/// <param name="dataType">The type of data.</param>
		/// <param name="destinationDirectory">The destination directory. It's expected this to be a new directory.</param>
		/// <param name="sourceFilesSubdirectory">The subdirectory holding the source data (ie. database files)</param>
		/// <param name="factoryDefaultsDirectory">The directory to find the factory default database.</param>
		/// <param name="sourceFilesSchemaVersion">The source files schema version.</param>
		/// <param name="currentSchemaVersion">The schema version of the data type expected to be working.</param>
		public override bool Execute(DataType dataType,
			DirectoryInfo destinationDirectory,
			DirectoryInfo sourceFilesSubdirectory,
			DirectoryInfo factoryDefaultsDirectory,
			int sourceFilesSchemaVersion,
			int currentSchemaVersion)
		{
			DataMigrationLogHelper.LogMessage("Executing direct data migration");
			bool outCome = false;

			try
			{
				// The destination is cleared first, so anything already in it is lost even if the
				// copy then fails.
				FileUtils.DeleteDirectory(destinationDirectory);

				// The source files are reused only when the schema versions match exactly;
				// otherwise the factory defaults replace the data.
				if (sourceFilesSchemaVersion == currentSchemaVersion)
				{
                    DataMigrationLogHelper.LogMessage("Schema versions are identical, copying source files");
                    FileUtils.CopyDirectory(sourceFilesSubdirectory, destinationDirectory);
				}
				else
				{
					DataMigrationLogHelper.LogMessage("Schema versions are different, copying factory default files");
					FileUtils.CopyDirectory(factoryDefaultsDirectory, destinationDirectory);
				}

				outCome = true;
			}
				
			catch (Exception e)
			{
                String message = String.Format("Exception executing direct migration : {0}", e);
                DataMigrationLogHelper.LogMessage(message);
			}

			return outCome;
		}
	}
}
