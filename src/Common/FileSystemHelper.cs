using System.IO;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Folder operations that the file system classes lack.
    /// </summary>
    public static class FileSystemHelper
    {
        /// <summary>
        /// Copies the files under <paramref name="source"/> that match any of
        /// <paramref name="patterns"/> to the same relative paths under <paramref name="target"/>,
        /// creating folders as needed.
        /// </summary>
        public static void CopyDirectory(string source, string target, string[] patterns, OverwriteScenarios overwriteScenario)
        {
            DirectoryInfo sourceDirectory = new DirectoryInfo(source);
            int sourcePathLength = sourceDirectory.FullName.Length;

            foreach (string pattern in patterns)
            {
                foreach (FileInfo sourceFile in sourceDirectory.GetFiles(pattern, SearchOption.AllDirectories))
                {
                    FileInfo targetFile = new FileInfo(Path.Combine(target, sourceFile.FullName.Substring(sourcePathLength + 1)));

                    if (targetFile.Exists && targetFile.LastWriteTimeUtc >= sourceFile.LastWriteTimeUtc)
                    {
                        continue;
                    }

                    targetFile.Directory.Create();
                    sourceFile.CopyTo(targetFile.FullName, true);
                }
            }
        }
    }
}
