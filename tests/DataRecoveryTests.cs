/*
 * Exercises the static DataRecovery operations, and the commands that wrap them, against the real
 * data folders of the test process: each test writes files, runs one operation and reads the
 * folders back. Backups go under a temporary root for each instance, which Dispose deletes.
 * Navigation and local data are changed in place, so tests clear or rewrite the files they depend
 * on and reset DataCache.DisableUpdates and their subscriptions in finally blocks. RestoreEvents
 * and FactoryDefaultsSubscriber record what is raised or published so the order and outcome can be
 * asserted.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.CSharp;
using Torrimex.Navsuite.Common;
using Torrimex.Navsuite.Data.LocalData;
using Torrimex.Navsuite.DataCaching;
using Torrimex.Navsuite.DatabaseServer;
using Torrimex.Navsuite.DatabaseServer.Migration;
using Torrimex.Navsuite.DatabaseServerCommands;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.EventMediator;
using Torrimex.Navsuite.EventMediatorInterface;
using Torrimex.Navsuite.EventMediatorPublishableEvents;
using Xunit;

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Backups, restores, factory defaults, file checks, the hand-over to a new master and
    /// migration with migrator assemblies, on the data folders of the test process.
    /// </summary>
    public class DataRecoveryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own backup root with a
        /// fresh GUID, which Dispose removes afterwards.
        /// </summary>
        private readonly string _BackupRoot = Path.Combine(Path.GetTempPath(), "navsuite-backups-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Records the restore events DataRecovery raises while it is alive.
        /// </summary>
        private sealed class RestoreEvents : IDisposable
        {
            /// <summary>
            /// Entries read "restoring X", "succeeded X" or "failed X" in the order the events
            /// fire, so a test can compare the whole sequence, such as restoring followed by
            /// failed.
            /// </summary>
            public readonly List<string> Raised = new List<string>();

            /// <summary>
            /// The events are static, so the handlers stay attached for the whole process until
            /// Dispose detaches them; a using block limits the recording to the call under test.
            /// </summary>
            public RestoreEvents()
            {
                DataRecovery.RestoringBackup += OnRestoring;
                DataRecovery.RestoreBackupSucceeded += OnSucceeded;
                DataRecovery.RestoreBackupFailed += OnFailed;
            }

            private void OnRestoring(object sender, RestoreBackupEventArgs e) { Raised.Add("restoring " + e.DataType); }

            private void OnSucceeded(object sender, RestoreBackupEventArgs e) { Raised.Add("succeeded " + e.DataType); }

            private void OnFailed(object sender, RestoreBackupEventArgs e) { Raised.Add("failed " + e.DataType); }

            /// <summary>
            /// Without detaching, restores in later tests would also land in this list.
            /// </summary>
            public void Dispose()
            {
                DataRecovery.RestoringBackup -= OnRestoring;
                DataRecovery.RestoreBackupSucceeded -= OnSucceeded;
                DataRecovery.RestoreBackupFailed -= OnFailed;
            }
        }

        /// <summary>
        /// Records the data types of the FactoryDefaultsRestoredEventArgs published.
        /// </summary>
        private class FactoryDefaultsSubscriber
        {
            /// <summary>
            /// Both the handler and Has lock the list, because the test reads it while waiting for
            /// the published event to arrive.
            /// </summary>
            public readonly List<DataType> Restored = new List<DataType>();

            /// <summary>
            /// Takes the event's DataType value rather than the event object, matching how the
            /// mediator passes an event's values to a handler's parameters.
            /// </summary>
            [EventHandler(typeof(FactoryDefaultsRestoredEventArgs))]
            private void HandleFactoryDefaultsRestored(DataType dataType)
            {
                lock (Restored) Restored.Add(dataType);
            }

            public bool Has(DataType dataType)
            {
                lock (Restored) return Restored.Contains(dataType);
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(_BackupRoot))
            {
                Directory.Delete(_BackupRoot, true);
            }
        }

        /// <summary>
        /// Puts every backup of a test under _BackupRoot, named from this machine, the given schema
        /// version, the current time and a label; only the resulting FullName is used.
        /// </summary>
        private string BackupPath(int schemaVersion, string name)
        {
            return new BackupDirectoryName(_BackupRoot, Environment.MachineName, schemaVersion, DateTime.Now, name).FullName;
        }

        /// <summary>
        /// Empties the current navigation data folder and returns it.
        /// </summary>
        private static string ClearNavigationData()
        {
            // Deletes the folder with its contents and does not recreate it; WriteFile recreates
            // it and any subfolders when needed.
            Directory.Delete(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.NavigationData), true);
            return DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.NavigationData);
        }

        private static string Navigation(string relativePath)
        {
            return Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.NavigationData), relativePath);
        }

        /// <summary>
        /// Creates any missing parent folders first, so a test can write into a folder that
        /// ClearNavigationData just removed.
        /// </summary>
        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Gunzip(string path)
        {
            using (GZipStream gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The test expects the backup to mirror the folder tree, with each file gzipped under its
        /// own name plus ".gz" (Tiles/Area.bin becomes Tiles/Area.bin.gz), and a BackupCompleted
        /// marker file.
        /// </summary>
        [Fact]
        public void BackupDataWritesAGzipCopyOfEveryCurrentFileAndTheMarker()
        {
            ClearNavigationData();
            WriteFile(Navigation("Chart.xml"), "chart");
            WriteFile(Navigation(Path.Combine("Tiles", "Area.bin")), "tile");
            string backup = BackupPath(1, "Nightly");

            Assert.True(DataRecovery.BackupData(DataType.NavigationData, backup));

            Assert.Equal("chart", Gunzip(Path.Combine(backup, "Chart.xml.gz")));
            Assert.Equal("tile", Gunzip(Path.Combine(backup, "Tiles", "Area.bin.gz")));
            Assert.True(File.Exists(Path.Combine(backup, "BackupCompleted")));
        }

        [Fact]
        public void RestoreBackupDataCommandPutsTheBackupBackAndDisablesUpdates()
        {
            ClearNavigationData();
            WriteFile(Navigation("Chart.xml"), "backed up");
            string backup = BackupPath(1, "Nightly");
            DataRecovery.BackupData(DataType.NavigationData, backup);
            // Changing Chart.xml and adding Later.xml after the backup shows that the restore both
            // reverts files and drops files the backup lacks.
            WriteFile(Navigation("Chart.xml"), "changed");
            WriteFile(Navigation("Later.xml"), "later");

            using (RestoreEvents events = new RestoreEvents())
            {
                try
                {
                    // Execute returns an object, so it is compared with true rather than passed to
                    // Assert.True.
                    Assert.Equal(true, new RestoreBackupDataCommand(DataType.NavigationData, backup).Execute());
                    Assert.True(DataCache.Instance.DisableUpdates);
                }
                finally
                {
                    // DisableUpdates lives on the shared DataCache singleton, so it is reset even
                    // when an assertion fails; otherwise later tests would find updates refused.
                    DataCache.Instance.DisableUpdates = false;
                }

                Assert.Equal(new[] { "restoring NavigationData", "succeeded NavigationData" }, events.Raised);
            }
            Assert.Equal("backed up", File.ReadAllText(Navigation("Chart.xml")));
            Assert.False(File.Exists(Navigation("Later.xml")));
        }

        [Fact]
        public void RestoreBackupRefusesABackupWithoutItsMarker()
        {
            ClearNavigationData();
            WriteFile(Navigation("Chart.xml"), "backed up");
            string backup = BackupPath(1, "Interrupted");
            DataRecovery.BackupData(DataType.NavigationData, backup);
            // Removing the marker makes the backup look unfinished: the restore should raise its
            // restoring event, then fail and leave the current files as they were.
            File.Delete(Path.Combine(backup, "BackupCompleted"));
            WriteFile(Navigation("Chart.xml"), "current");

            using (RestoreEvents events = new RestoreEvents())
            {
                Assert.False(DataRecovery.RestoreBackup(DataType.NavigationData, backup));

                Assert.Equal(new[] { "restoring NavigationData", "failed NavigationData" }, events.Raised);
            }
            Assert.Equal("current", File.ReadAllText(Navigation("Chart.xml")));
        }

        [Fact]
        public void RestoreBackupOfAnOlderSchemaMigratesToTheDefaults()
        {
            // The LocalData backup is made with schema version 0, and the test expects its files
            // unpacked into a folder named 0 under the current LocalData path; the finally block
            // removes that folder.
            string oldSchemaFolder = Path.Combine(DataDirectoryHelper.CurrentPath(DataType.LocalData), "0");
            try
            {
                DataCacheTests.WriteCurrentRoutes("Old schema");
                string backup = BackupPath(0, "Old");
                DataRecovery.BackupData(DataType.LocalData, backup);
                // Defaults are written after the backup, so the backup holds only "Old schema".
                // Current data is then set to "Current", so the expected "Factory" route can only
                // come from the defaults.
                DataCacheTests.WriteRoutes(DataCacheTests.LocalDefaults("Routes.xml"), "Factory");
                DataCacheTests.WriteCurrentRoutes("Current");

                Assert.True(DataRecovery.RestoreBackup(DataType.LocalData, backup));

                Routes current = TestSupport.ReadXml<Routes>(DataCacheTests.LocalCurrent("Routes.xml"));
                Assert.Equal("Factory", DataCacheTests.RouteName(current, 1));
                Routes unpacked = TestSupport.ReadXml<Routes>(Path.Combine(oldSchemaFolder, "Routes.xml"));
                Assert.Equal("Old schema", DataCacheTests.RouteName(unpacked, 1));
            }
            finally
            {
                if (Directory.Exists(oldSchemaFolder))
                {
                    Directory.Delete(oldSchemaFolder, true);
                }
            }
        }

        [Fact]
        public void RestoreFactoryDefaultsCommandCopiesDefaultsPublishesAndDisablesUpdates()
        {
            DataCacheTests.WriteRoutes(DataCacheTests.LocalDefaults("Routes.xml"), "Factory");
            DataCacheTests.WriteCurrentRoutes("Mine");
            WriteFile(DataCacheTests.LocalCurrent("Extra.xml"), "<Extra />");
            // Loads the Routes data set into the cache before the restore, so the refused row can
            // later be looked for in the cached set as well as in the file.
            DataCache.Instance.GetDataSet(typeof(Routes), true);
            FactoryDefaultsSubscriber subscriber = new FactoryDefaultsSubscriber();
            EventMediatorFacade.Subscribe(subscriber);
            try
            {
                // The restore should replace current files with the defaults, remove Extra.xml
                // because the defaults lack it, publish FactoryDefaultsRestoredEventArgs for
                // LocalData and leave updates disabled.
                Assert.Equal(true, new RestoreFactoryDefaultsCommand(DataType.LocalData).Execute());

                Assert.Equal("Factory", DataCacheTests.RouteName(TestSupport.ReadXml<Routes>(DataCacheTests.LocalCurrent("Routes.xml")), 1));
                Assert.False(File.Exists(DataCacheTests.LocalCurrent("Extra.xml")));
                Assert.True(TestSupport.WaitUntil(() => subscriber.Has(DataType.LocalData), 5000));
                Assert.True(DataCache.Instance.DisableUpdates);
                // With updates disabled, the row with Id 9 should reach neither the cached set nor
                // Routes.xml.
                DataCacheHelper.AddRow(typeof(Routes), "Route", new System.Collections.Hashtable { { "Id", 9 }, { "Name", "Refused" } });
                Assert.Null(DataCacheTests.RouteName(DataCache.Instance.GetDataSet(typeof(Routes)), 9));
                Assert.Null(DataCacheTests.RouteName(TestSupport.ReadXml<Routes>(DataCacheTests.LocalCurrent("Routes.xml")), 9));
            }
            finally
            {
                DataCache.Instance.DisableUpdates = false;
                EventMediatorFacade.Unsubscribe(subscriber);
            }
        }

        [Fact]
        public void RestoreFactoryDefaultsEmptiesNavigationDataAndFailsWithoutDefaultsOrWhenOneIsNotCopied()
        {
            string current = ClearNavigationData();
            WriteFile(Navigation("Chart.xml"), "chart");
            WriteFile(Navigation(Path.Combine("Tiles", "Area.bin")), "tile");

            // Afterwards the current navigation folder, subfolders included, should hold no files,
            // so both written files must be gone.
            Assert.True(DataRecovery.RestoreFactoryDefaults(DataType.NavigationData));

            Assert.Empty(Directory.GetFiles(current, "*", SearchOption.AllDirectories));

            // This node has no global data defaults: the restore that started must fail.
            Directory.CreateDirectory(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.GlobalData));
            using (RestoreEvents events = new RestoreEvents())
            {
                Assert.False(DataRecovery.RestoreFactoryDefaults(DataType.GlobalData));

                Assert.Equal(new[] { "restoring GlobalData", "failed GlobalData" }, events.Raised);
            }

            // A defaults file that another user holds locked cannot be copied.
            DataCacheTests.WriteRoutes(DataCacheTests.LocalDefaults("Routes.xml"), "Factory");
            WriteFile(DataCacheTests.LocalDefaults("Locked.xml"), "<Locked />");
            // FileShare.None holds the file open with no sharing, so the restore cannot copy
            // Locked.xml; it should report failure and raise the failed event.
            using (new FileStream(DataCacheTests.LocalDefaults("Locked.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (RestoreEvents events = new RestoreEvents())
            {
                Assert.False(DataRecovery.RestoreFactoryDefaults(DataType.LocalData));

                Assert.Equal(new[] { "restoring LocalData", "failed LocalData" }, events.Raised);
            }
            // Deleted after the stream closes, so later LocalData restores do not pick the file
            // up.
            File.Delete(DataCacheTests.LocalDefaults("Locked.xml"));
        }

        [Fact]
        public void EnsureFilesAreValidRestoresBrokenAndMissingFilesFromDefaults()
        {
            try
            {
                DataCacheTests.WriteRoutes(DataCacheTests.LocalDefaults("Routes.xml"), "Factory");
                DataCacheTests.WriteRoutes(DataCacheTests.LocalDefaults("Spare.xml"), "Spare");
                // Sets up three faults: _Routes.xml deleted, Routes.xml cut off mid-element so it
                // is not valid XML, and Spare.xml deleted. The check should then return true after
                // copying Routes.xml and Spare.xml back from the defaults.
                File.Delete(DataCacheTests.LocalCurrent("_Routes.xml"));
                File.WriteAllText(DataCacheTests.LocalCurrent("Routes.xml"), "<Routes><Route>");
                File.Delete(DataCacheTests.LocalCurrent("Spare.xml"));

                Assert.True(DataRecovery.EnsureFilesAreValid(DataType.LocalData, 1));

                Assert.Equal("Factory", DataCacheTests.RouteName(TestSupport.ReadXml<Routes>(DataCacheTests.LocalCurrent("Routes.xml")), 1));
                Assert.Equal("Spare", DataCacheTests.RouteName(TestSupport.ReadXml<Routes>(DataCacheTests.LocalCurrent("Spare.xml")), 1));
            }
            finally
            {
                // Spare.xml exists only for this test, so both copies are removed to give the
                // other tests the same local data set.
                File.Delete(DataCacheTests.LocalDefaults("Spare.xml"));
                File.Delete(DataCacheTests.LocalCurrent("Spare.xml"));
            }
        }

        [Fact]
        public void CopyDataFromMasterCommandReplacesTheChosenFoldersOnTheNewMaster()
        {
            // Fills the UNC data folder format with NODE3 and makes it absolute; the finally block
            // deletes that folder whole.
            string share = Path.GetFullPath(string.Format(AppSettingsHelper.UncDataDirectoryFormat, "NODE3"));
            try
            {
                ClearNavigationData();
                WriteFile(Navigation("Chart.xml"), "chart");
                string target = Path.GetFullPath(DataDirectoryHelper.UncCurrentSchemaCurrentPath("NODE3", DataType.NavigationData));
                // Stale.xml exists only on the target, so its absence afterwards shows the folder
                // is replaced, not merged.
                WriteFile(Path.Combine(target, "Stale.xml"), "stale");

                // With only the second flag set, the test expects navigation data copied to NODE3
                // and no LocalData folder created on the share.
                new CopyDataFromMasterCommand(false, true, false, "NODE3").Execute();

                Assert.Equal(new[] { Path.Combine(target, "Chart.xml") }, Directory.GetFiles(target, "*", SearchOption.AllDirectories));
                Assert.Equal("chart", File.ReadAllText(Path.Combine(target, "Chart.xml")));
                Assert.False(Directory.Exists(Path.Combine(share, DataType.LocalData.ToString())));
            }
            finally
            {
                if (Directory.Exists(share))
                {
                    Directory.Delete(share, true);
                }
            }
        }

        /// <summary>
        /// Source for one migrator, where {0} and {1} are the schema numbers. Migrate copies each
        /// top-level file of from into to with " &gt; {1}" appended, so "schema 1" becomes "schema
        /// 1 &gt; 2", then "schema 1 &gt; 2 &gt; 3" after the second migrator.
        /// </summary>
        private const string MigratorSource = @"
using System.IO;
namespace Torrimex.Navsuite.DataMigration
{
    public class NavigationDataFromSchema_{0}_ToSchema_{1}_Migrator
    {
        public static bool Migrate(DirectoryInfo from, DirectoryInfo to)
        {
            foreach (FileInfo file in from.GetFiles())
            {
                File.WriteAllText(Path.Combine(to.FullName, file.Name), File.ReadAllText(file.FullName) + "" > {1}"");
            }
            return true;
        }
    }
}";

        /// <summary>
        /// Asks SequentialMigrationStrategy to take the navigation data in the folder named by the
        /// first argument from schema 1 to schema 3, and returns exit code 0 on success or 1 on
        /// failure.
        /// </summary>
        private const string HostSource = @"
using System.IO;
using Torrimex.Navsuite.DataCommon;
using Torrimex.Navsuite.DatabaseServer.Migration;
public static class MigrationHost
{
    public static int Main(string[] args)
    {
        bool success = new SequentialMigrationStrategy().Execute(DataType.NavigationData, null, new DirectoryInfo(args[0]), null, 1, 3);
        return success ? 0 : 1;
    }
}";

        /// <summary>
        /// Builds a DLL, or an executable when the output path ends in ".exe", from the given
        /// source and references; on any compile error the assertion fails with the compiler's
        /// output lines as its message.
        /// </summary>
        private static void Compile(string source, string outputPath, params string[] references)
        {
            CompilerParameters parameters = new CompilerParameters(references, outputPath);
            parameters.GenerateExecutable = outputPath.EndsWith(".exe");
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, source);
                Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Output.Cast<string>()));
            }
        }

        [Fact]
        public void SequentialMigrationRunsEachMigratorAssemblyInTurn()
        {
            // The strategy looks for the migrators beside the entry assembly, which the test
            // runner does not have, so a small host program runs it in a process of its own.
            string folder = Path.Combine(Path.GetTempPath(), "navsuite-migration-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(folder);
                string navsuite = Path.Combine(folder, "Navsuite.dll");
                // The strategy's assembly and NSData.dll are copied into the host's folder so the
                // separate process can resolve them from its own directory.
                File.Copy(typeof(SequentialMigrationStrategy).Assembly.Location, navsuite);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NSData.dll"), Path.Combine(folder, "NSData.dll"));
                // Builds two migrators, 1 to 2 and 2 to 3, each in an assembly whose file name
                // carries both schema numbers.
                for (int schema = 1; schema < 3; schema++)
                {
                    // Uses Replace rather than string.Format because the migrator source contains
                    // literal braces, which Format would reject.
                    Compile(MigratorSource.Replace("{0}", schema.ToString()).Replace("{1}", (schema + 1).ToString()),
                        Path.Combine(folder, string.Format("NavigationDataMigration_FromSchema_{0}_ToSchema_{1}.dll", schema, schema + 1)),
                        "System.dll");
                }
                Compile(HostSource, Path.Combine(folder, "MigrationHost.exe"), "System.dll", navsuite);
                WriteFile(Path.Combine(folder, "Source", "Chart.txt"), "schema 1");

                // The working directory is the temporary folder, so the relative argument Source
                // points at the file written just above.
                ProcessStartInfo startInfo = new ProcessStartInfo("mono", "MigrationHost.exe Source");
                startInfo.WorkingDirectory = folder;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process host = Process.Start(startInfo))
                {
                    // Standard output and error are read to the end so a failure message can show
                    // what the host printed; the host then gets 60 seconds to finish.
                    string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
                    Assert.True(host.WaitForExit(60000), "migration host did not end");
                    Assert.True(host.ExitCode == 0, "migration host failed: " + output);
                }

                // The migrated file should appear under Data/NavigationData/Current/1 in the
                // host's folder, with both migrators applied in order.
                string migrated = Path.Combine(folder, "Data", "NavigationData", "Current", "1", "Chart.txt");
                Assert.Equal("schema 1 > 2 > 3", File.ReadAllText(migrated));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
