/*
 * Computes a 64-bit fingerprint of a file from its length and its first and last 64 KB, returned
 * as 16 lowercase hex characters. ComputeMovieHash opens the file, ComputeMovieHash(Stream) sums
 * the data as 64-bit words, and ToHexadecimal formats the sum; any exception along the way, such
 * as a missing file, yields null, as does an empty path.
 */
using System;
using System.IO;

namespace Daldelia.Plugins.SubtitleProvider.BuiltIn.Utility
{
    public sealed class MovieHasher
    {
        /// <summary>
        /// Computer 64 bit hash for files
        /// </summary>
        /// <param name="filename">path to the file</param>
        /// <returns>64 bit hash hexadecimal representation as string</returns>
        public static string ComputeMovieHash(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return null;
            try
            {
                return ToHexadecimal(ComputeMovieHashBytes(filename));
            }
            catch (Exception)
            {
                return null;
            }
        }

        static private byte[] ComputeMovieHashBytes(string filename)
        {
            byte[] result;
            using (var input = File.OpenRead(filename))
            {
                result = ComputeMovieHash(input);
            }
            return result;
        }
        static private byte[] ComputeMovieHash(Stream input)
        {
            // The sum starts from the file length; each 8-byte read is added as a native-order
            // long, with at most 8192 reads (65536 bytes) per block.
            var lhash = input.Length;

            var streamsize = lhash;
            long i = 0;
            var buffer = new byte[sizeof(long)];
            while (i < 8192 && input.Read(buffer, 0, sizeof(long)) > 0)
            {
                i++;
                lhash += BitConverter.ToInt64(buffer, 0);
            }

            // A file shorter than 64 KB rewinds to position 0 here, so the two blocks overlap and
            // the same bytes are counted twice.
            input.Position = Math.Max(0, streamsize - 65536);
            i = 0;
            while (i < 8192 && input.Read(buffer, 0, sizeof(long)) > 0)
            {
                i++;
                lhash += BitConverter.ToInt64(buffer, 0);
            }

            input.Close();

            var result = BitConverter.GetBytes(lhash);

            // Reversing puts the most significant byte first on little-endian machines, so a sum
            // of 0x1234 prints as 0000000000001234.
            Array.Reverse(result);
            return result;
        }

        static private string ToHexadecimal(byte[] bytes)
        {
            var hexBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                hexBuilder.Append(bytes[i].ToString("x2"));
            }
            return hexBuilder.ToString();
        }
    }
}
