/*
 * Gzip-compresses and decompresses whole byte arrays in memory.
 */
using System.IO;
using System.IO.Compression;

namespace org.ElvoMex.Tools.Internal
{
    public static class InternalUtils
    {
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so that its final block and
                // trailer are written; reading earlier gives truncated data.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }

                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            // Input that is not gzip makes the read throw InvalidDataException.
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
