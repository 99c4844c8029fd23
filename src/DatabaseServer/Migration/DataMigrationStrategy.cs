/*
 * Upgrades a data type's files from an older schema version to the current one by running a chain
 * of per-step migrator assemblies. SequentialMigrationStrategy.Execute rebuilds a scratch
 * migration root and seeds the subdirectory for the starting version with the source files. For
 * each version step it calls Migrate, which loads a DLL from the entry assembly's folder and
 * invokes its static Migrate method on a from directory and a to directory. The output of one step
 * is the input of the next. Only after every step succeeds is the final output copied over the
 * data type's current directory.
 */
using System;
using System.IO;
using Torrimex.Navsuite.DataCommon;
using System.Reflection;

namespace Torrimex.Navsuite.DatabaseServer.Migration
{
	public abstract class MigrationStrategy
	{
		/// <summary>
		/// Returns true only when the files for dataType have been brought from
		/// sourceFilesSchemaVersion to currentSchemaVersion.
		/// </summary>
		public abstract bool Execute(DataType dataType, DirectoryInfo destinationDirectory, DirectoryInfo sourceFilesSubdirectory, DirectoryInfo factoryDefaultsDirectory, int sourceFilesSchemaVersion, int currentSchemaVersion);
	}

	public class SequentialMigrationStrategy : MigrationStrategy 
	{
		public override bool Execute(DataType dataType, DirectoryInfo destinationDirectory, DirectoryInfo sourceFilesSubdirectory, DirectoryInfo factoryDefaultsDirectory, int sourceFilesSchemaVersion, int currentSchemaVersion)
		{
			string logMessage;
			string migrationRootDirectoryPath = DataDirectoryHelper.MigrationPath(dataType);

			DirectoryInfo migrationRootDirectory = new DirectoryInfo(migrationRootDirectoryPath);
			// Deleting first means no directories from an earlier run can mix with this run's
			// outputs.
			FileUtils.DeleteDirectory(migrationRootDirectory);
			FileUtils.CreateDirectory(migrationRootDirectory);

			string migrationFromSubdirectoryPath = Path.Combine(migrationRootDirectory.FullName, sourceFilesSchemaVersion.ToString());
			string migrationToSubdirectoryPath = Path.Combine(migrationRootDirectory.FullName, (sourceFilesSchemaVersion + 1).ToString());


			DirectoryInfo migrationFromSubdirectory = null; 
			DirectoryInfo migrationToSubdirectory = null;
			
			bool success = false;

			// For example, source 3 and current 5 run steps 3 to 4 and 4 to 5 in subdirectories 3,
			// 4 and 5. Subdirectory 4 is written by the first step and read by the second.
			for (int schemaLoop = sourceFilesSchemaVersion; schemaLoop < currentSchemaVersion; schemaLoop++)
			{
				int fromSchemaVersion = schemaLoop;
				int toSchemaVersion = schemaLoop + 1;
				migrationFromSubdirectoryPath = Path.Combine(migrationRootDirectory.FullName, schemaLoop.ToString());
				migrationToSubdirectoryPath = Path.Combine(migrationRootDirectory.FullName, toSchemaVersion.ToString());

				migrationFromSubdirectory = new DirectoryInfo(migrationFromSubdirectoryPath);
				migrationToSubdirectory = new DirectoryInfo(migrationToSubdirectoryPath);
				FileUtils.CreateDirectory(migrationFromSubdirectory);
				FileUtils.CreateDirectory(migrationToSubdirectory);

				//  Copy files into the "from" directory
				if (schemaLoop == sourceFilesSchemaVersion)
				{
					// Only the first step needs seeding, because each later from directory already
					// holds the previous step's output.
					FileUtils.CopyDirectory(sourceFilesSubdirectory, migrationFromSubdirectory);
				}

				success = Migrate(dataType, schemaLoop, toSchemaVersion, migrationFromSubdirectory, migrationToSubdirectory );

				logMessage = string.Format("Migration from {0} schema {1} to schema {2} {3}", dataType, fromSchemaVersion, toSchemaVersion, success ? "succeeded" : "failed");
				DataMigrationLogHelper.LogMessage(logMessage);
				// The first failed step ends the sequence and leaves the current directory
				// untouched.
				if (!success)
				{	
					logMessage = string.Format("Migration sequence from {0} schema {1} to schema {2} failed", dataType, sourceFilesSchemaVersion, currentSchemaVersion);
					DataMigrationLogHelper.LogMessage(logMessage);
					return false;
				}
			}

			//  Copy latest migrated directory files into the current directory
			// for this data type ...
			string currentDirectoryPath = DataDirectoryHelper.CurrentSchemaCurrentPath(dataType);
			DirectoryInfo currentDirectory = new DirectoryInfo(currentDirectoryPath);
			// The current directory is replaced wholesale by the last step's output.
			FileUtils.DeleteDirectory(currentDirectory);
			FileUtils.CreateDirectory(currentDirectory);
			success = FileUtils.CopyDirectory(migrationToSubdirectory, currentDirectory);

			if (!success)
			{
				logMessage = string.Format("Migration sequence from {0} schema {1} to schema {2} failed", dataType, sourceFilesSchemaVersion, currentSchemaVersion);
				DataMigrationLogHelper.LogMessage(logMessage);
				return false;
			}

			logMessage = string.Format("Completed migration sequence from {0} schema {1} to schema {2}", dataType, sourceFilesSchemaVersion, currentSchemaVersion);
			DataMigrationLogHelper.LogMessage(logMessage);
			return true;
		}

		/// <summary>
		/// Any failure is logged and reported as false rather than thrown, whether it comes from
		/// loading, type lookup or the migrator itself.
		/// </summary>
		private bool Migrate(DataType dataType, int fromSchemaVersion, int toSchemaVersion, DirectoryInfo migrationFromSubdirectory, DirectoryInfo migrationToSubdirectory)
		{
			string logMessage = null;
			try
			{
		
				// For a data type X going from 3 to 4 this gives
				// XMigration_FromSchema_3_ToSchema_4, loaded as
				// XMigration_FromSchema_3_ToSchema_4.dll from the entry assembly's folder.
				string migrationDLLName = string.Format("{0}Migration_FromSchema_{1}_ToSchema_{2}", dataType.ToString(), fromSchemaVersion, toSchemaVersion);
				string assemblyFilename = migrationDLLName + ".dll";

				string migrationDLLPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), assemblyFilename);
				// assemblyString appears only in log messages; the load itself uses the file path.
				string assemblyString = migrationDLLName + ", Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0";

				Assembly migrationAssembly;
				try
				{
					migrationAssembly = Assembly.LoadFile(migrationDLLPath);
				}
				catch
				{
					logMessage = string.Format( "Could not load assembly {0}", assemblyString );
					DataMigrationLogHelper.LogMessage(logMessage);
					return false;
				}
				// The migrator class name follows the same pattern, for example
				// Torrimex.Navsuite.DataMigration.XFromSchema_3_ToSchema_4_Migrator.
				string migratorTypeName = string.Format("Torrimex.Navsuite.DataMigration.{0}FromSchema_{1}_ToSchema_{2}_Migrator", dataType, fromSchemaVersion, toSchemaVersion);
				
				// Look for the migrator class in the assembly DLL
				// This class must supply a static method called Migrate()
				Type migratorType = migrationAssembly.GetType(migratorTypeName);
				if (migratorType == null)
				{
					logMessage = string.Format("Could not load type {0}", migratorTypeName );
					DataMigrationLogHelper.LogMessage(logMessage);
					return false;
				}
				// Look for the method "Migrate"
				MethodInfo method = migratorType.GetMethod("Migrate");
				if (method == null)
				{
					logMessage = "Could not get method Migrate() in type " + migratorTypeName;
					DataMigrationLogHelper.LogMessage(logMessage);
					return false;
				}
				// Call the static method Migrate
				try
				{
					// Invoke with a null target works only for a static method. That method must
					// take the from and to DirectoryInfo in that order and return bool, or the
					// call or the cast throws into the catch below.
					return (bool) method.Invoke(null, new Object[] {migrationFromSubdirectory, migrationToSubdirectory});
				}
				catch(Exception ex)
				{
					logMessage = string.Format("{0} thrown from migration code in assembly {1}. Messsage: {2}", ex.GetType().Name, assemblyString, ex.Message);
					DataMigrationLogHelper.LogMessage(logMessage);
					return false;
				}
			}
			catch (Exception ex)
			{
				// This catches exceptions raised outside the invoke, such as the ambiguous-match
				// error GetMethod raises when Migrate is overloaded.
				logMessage = string.Format("{0} thrown when migrating from schema version {1} to {2}. Message:{3}", ex.GetType().Name, fromSchemaVersion, toSchemaVersion, ex.Message);
				DataMigrationLogHelper.LogMessage(logMessage);
				return false;
			}
		}
	}
}
