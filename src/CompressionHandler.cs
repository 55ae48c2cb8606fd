/*
 * Wraps streams in gzip and checks once per process whether the platform's compression really
 * round-trips data, caching the answer in two static flags.
 */
using System;
using Xamarin.InsightsCore.States;
using System.Text;
using Xamarin.InsightsCore;

namespace Xamarin.InsightsCore
{
    static class CompressionHandler
    {
        static bool checkPerformed;
        static bool cachedCheckResult;
        public static System.IO.Stream GetCompressedStream(System.IO.Stream stream, CompressionMode mode)
        {
            // Maps the library's CompressionMode onto the framework's, so any value other than
            // Compress means decompress.
            return new System.IO.Compression.GZipStream(stream, mode == CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress);
        }

        /// <summary>
        /// Returns true only when the lengths match and every byte matches in order.
        /// </summary>
        static bool ByteArrayEquals(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length != arr2.Length)
                return false;

            for (int i = 0; i < arr1.Length && i < arr2.Length; i++)
            {
                if (arr1[i] != arr2[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compresses "hello world" through Device.PlatformServices and fails if the bytes come out
        /// unchanged. Otherwise it decompresses them and compares the result with the input. Any
        /// exception counts as failure. The finally block marks the check as done, so later calls
        /// return the cached result however the first call ended.
        /// </summary>
        public static bool PerformCompressionCheck()
        {
            if (checkPerformed)
                return cachedCheckResult;

            try
            {
                var input = Encoding.UTF8.GetBytes("hello world");
                var output = new System.IO.MemoryStream();
                var copyOutput = new System.IO.MemoryStream();
                System.IO.Stream stream = Device.PlatformServices.GetCompressedStream(output, CompressionMode.Compress);
                stream.Write(input, 0, input.Length);
                stream.Flush();
                var result = output.ToArray();

                if (ByteArrayEquals(input, result))
                {
                    cachedCheckResult = false;
                    return cachedCheckResult;
                }

                output.Seek(0, System.IO.SeekOrigin.Begin);
                System.IO.Stream compressedStream = Device.PlatformServices.GetCompressedStream(output, CompressionMode.Decompress);
                compressedStream.CopyTo(copyOutput);

                var decompressedResult = copyOutput.ToArray();
                cachedCheckResult = ByteArrayEquals(input, decompressedResult);
                return cachedCheckResult;
            }
            catch (Exception)
            {
                cachedCheckResult = false;
                return cachedCheckResult;
            }
            finally
            {
                checkPerformed = true;
            }
        }
    }
}
