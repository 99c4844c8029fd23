/*
 * Copies, creates and deletes directories for data migration, logging each step through
 * DataMigrationLogHelper. CopyDirectory stops at the first file it can't copy and reports this
 * through its return value. CreateDirectory and DeleteDirectory log errors and swallow them.
 */
using System;
using System.IO;

namespace Torrimex.Navsuite.DatabaseServer
{
	/// <summary>
	/// A collection of utilities connected with folder and file manipulation.
	/// </summary>
	public class FileUtils
	{
		public static bool CopyDirectory(DirectoryInfo sourceSubdirectory,DirectoryInfo targetDirectory)
		{
			string logEntry = String.Format("Copying files from {0} to {1}", sourceSubdirectory.FullName, targetDirectory.FullName);
			DataMigrationLogHelper.LogMessage(logEntry);
			// Recursive listing; each file's path relative to the source is rebuilt under the
			// target.
			FileInfo[] fileInfo= sourceSubdirectory.GetFiles("*",SearchOption.AllDirectories);
			int sourceDirLen = sourceSubdirectory.FullName.Length;

			foreach (FileInfo fileToCopy in fileInfo)
			{
				// Files named BackupCompleted are skipped at any depth.
				if(fileToCopy.Name != "BackupCompleted")
				{
					// The +1 drops the separator after the source path, so src\x\f.db maps to
					// target\x\f.db; this needs a source FullName without a trailing separator.
					string fileDest = Path.Combine(targetDirectory.FullName, fileToCopy.FullName.Substring(sourceDirLen+1));
					try
					{
						// Existing target files are left as they are, so a rerun continues a
						// partial copy without overwriting.
						if (!File.Exists(fileDest))
						{
							FileInfo f = new FileInfo(fileDest);
							f.Directory.Create();
							File.Copy(fileToCopy.FullName, fileDest);
							// Clears attributes such as read-only on the copy.
							File.SetAttributes(fileDest, System.IO.FileAttributes.Normal);
						}
					}
					catch 
					{
						logEntry = String.Format("Failed to copy {0} to {1}", fileToCopy.FullName,fileDest);
						DataMigrationLogHelper.LogMessage(logEntry);
						// Files already copied stay in place.
						return false;
					}
				}
			}
			logEntry = String.Format("Finished copying files from {0} to {1}", sourceSubdirectory.FullName, targetDirectory.FullName);
			DataMigrationLogHelper.LogMessage(logEntry);
			return true;
		}

		public static void CreateDirectory(DirectoryInfo directory)
		{
			try
			{
				// Refresh so Exists reflects the disk, not the state cached when the DirectoryInfo
				// was made.
				directory.Refresh();
				if(!directory.Exists)
				{
					string logEntry = String.Format("Creating {0} directory",directory.FullName);
					DataMigrationLogHelper.LogMessage(logEntry);
					directory.Create();
				}
			}
			catch 
			{
				string logEntry = String.Format("Error creating {0} directory",directory.FullName);
				DataMigrationLogHelper.LogMessage(logEntry);
			}
		}

		public static void DeleteDirectory(DirectoryInfo directory)
		{
			try
			{
				directory.Refresh();
				if(directory.Exists)
				{
					string logEntry = String.Format("Deleting {0} directory",directory.FullName);
					DataMigrationLogHelper.LogMessage(logEntry);
					// Deletes recursively.
					directory.Delete(true);
				}
			}
			catch
			{
				string logEntry = String.Format("Error deleting {0} directory",directory.FullName);
				DataMigrationLogHelper.LogMessage(logEntry);
			}
		}
	}
}
