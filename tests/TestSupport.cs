using System;
using System.Data;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the process's singletons (data cache, event mediator, node status), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.Navsuite.Tests
{
    /// <summary>
    /// Helpers shared by the tests.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Polls <paramref name="condition"/> until it holds or <paramref name="milliseconds"/> pass.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Writes <paramref name="dataSet"/> to <paramref name="path"/>, creating the folder.
        /// </summary>
        public static void WriteXml(DataSet dataSet, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            dataSet.WriteXml(path);
        }

        /// <summary>
        /// Reads the file at <paramref name="path"/> into a new data set of type T.
        /// </summary>
        public static T ReadXml<T>(string path) where T : DataSet, new()
        {
            T dataSet = new T();
            dataSet.ReadXml(path);
            return dataSet;
        }
    }
}
