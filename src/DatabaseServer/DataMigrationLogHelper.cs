using System.Diagnostics;
using Torrimex.Navsuite.Logging;

namespace Torrimex.Navsuite.DatabaseServer
{
	/// <summary>
	/// Writes the progress of backups, restores and migrations to the trace log.
	/// </summary>
	public static class DataMigrationLogHelper
	{
		/// <summary>
		/// Writes <paramref name="message"/> to the default trace log filter at Info level.
		/// </summary>
		public static void LogMessage(string message)
		{
			TraceLogFilter.Default.WriteLine(TraceLevel.Info, message);
		}
	}
}
