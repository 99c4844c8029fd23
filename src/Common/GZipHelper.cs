using System.IO;
using System.IO.Compression;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// Compresses single files to gzip and back.
    /// </summary>
    public static class GZipHelper
    {
        /// <summary>
        /// Writes a gzip copy of <paramref name="source"/> to <paramref name="target"/>, creating
        /// its folder.
        /// </summary>
        public static void GZipFile(FileInfo source, FileInfo target)
        {
            target.Directory.Create();
            using (FileStream input = source.OpenRead())
            using (FileStream output = target.Create())
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                input.CopyTo(gzip);
            }
        }

        /// <summary>
        /// Writes the uncompressed contents of the gzip file <paramref name="source"/> to
        /// <paramref name="target"/>, creating its folder.
        /// </summary>
        public static void GUnzipFile(FileInfo source, FileInfo target)
        {
            target.Directory.Create();
            using (FileStream input = source.OpenRead())
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (FileStream output = target.Create())
            {
                gzip.CopyTo(output);
            }
        }
    }
}
