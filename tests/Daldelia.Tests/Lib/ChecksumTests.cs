/*
 * Writes fake video files to the temp folder and runs both Checksum forms over them. Each hash is
 * checked for its fixed length, its leading size digits and a valid control byte. Files that are
 * too small, all zero bytes or absent give null, and a hash that has been changed or cut fails its
 * control-byte check.
 */
using System.IO;
using Utility.Video;
using Xunit;

namespace Daldelia.Tests.Lib
{
    public class ChecksumTests
    {
        /// <summary>
        /// Returns the path of a new temp file of size bytes. With fill 0 every byte is zero;
        /// otherwise byte i is fill + i % 200, so fill 7 gives 7, 8, … 206 and then repeats. The
        /// file is not deleted afterwards.
        /// </summary>
        internal static string MakeFile(int size, byte fill)
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".avi");
            var bytes = new byte[size];
            for (int i = 0; i < size; i++)
                bytes[i] = fill == 0 ? (byte)0 : (byte)(fill + i % 200);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void Compute_AndComputeHash2_GiveHashesWithValidControlBytes()
        {
            var path = MakeFile(6 * 1024 * 1024, 7);

            var hash1 = Checksum.Compute(path);
            Assert.Equal(52, hash1.Length);
            // 6 MiB is 6291456 bytes, which is 0x600000, so the size digits 000000600000 follow a
            // six-character prefix.
            Assert.StartsWith("000000" + "000000600000", hash1);
            Assert.True(Checksum.IsControlByteValid(hash1));

            var hash2 = Checksum.ComputeHash2(path);
            Assert.Equal(40, hash2.Length);
            Assert.StartsWith("02" + "000000600000", hash2);
            Assert.True(Checksum.IsControlByte2Valid(hash2));
            Assert.Equal(hash2, Checksum.ComputeHash2Async(path).Result);
        }

        [Fact]
        public void Compute_GivesNoHashForSmallOrBlankFiles()
        {
            var small = MakeFile(1024, 7);
            Assert.Null(Checksum.Compute(small));
            Assert.Null(Checksum.ComputeHash2(small));

            var blank = MakeFile(6 * 1024 * 1024, 0);
            Assert.Null(Checksum.Compute(blank));
            Assert.Null(Checksum.ComputeHash2(blank));
            Assert.Null(Checksum.Compute(blank + ".missing"));
        }

        [Fact]
        public void ControlByteChecks_RejectAlteredOrMalformedHashes()
        {
            var hash1 = Checksum.Compute(MakeFile(5 * 1024 * 1024 + 10, 3));
            // Swaps the character at index 20 between '0' and '1' (any other character becomes
            // '0'), so the length stays at 52 but the control byte no longer matches.
            var altered = hash1.Substring(0, 20) + (hash1[20] == '0' ? '1' : '0') + hash1.Substring(21);
            Assert.False(Checksum.IsControlByteValid(altered));
            Assert.False(Checksum.IsControlByteValid(hash1.Substring(2)));
            Assert.False(Checksum.IsControlByteValid(new string('z', 52)));
            Assert.False(Checksum.IsControlByte2Valid(hash1));
        }
    }
}
