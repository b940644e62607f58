using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Chimera.Core.Serialization;

namespace Chimera.Core
{
    public static class KoTextTools
    {
        /// <summary>
        /// The JSON serializer used by the SDK, provided by the engine layer
        /// </summary>
        public static IJsonSerializer jsonSerializer;

        /// <summary>
        /// Compresses text into base64 text. The same text always gives the same result
        /// </summary>
        public static string Zip(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Restores the text that Zip compressed
        /// </summary>
        public static string Unzip(string zippedText)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(zippedText)))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
