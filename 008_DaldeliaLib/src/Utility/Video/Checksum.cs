using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utility.Video
{
    /// <summary>
    /// Computes the video fingerprints hash1 (26 bytes, 52 hex chars) and hash2 (20 bytes, 40 hex
    /// chars); each ends in a control byte that is the sum of the earlier bytes mod 256.
    /// </summary>
    public class Checksum
    {
        #region Others
        private const string _err_file_buffer_empty = "First 5 MB of file buffer is empty.";
        private const string _err_file_too_small = "Input files was too small.";
        private const string _err_reading_file = "Error reading file.";
        #endregion
        #region Private field & controls
        /// <summary>
        /// MD5 crypto service provider to compute MD5.
        /// </summary>
        private static MD5CryptoServiceProvider _csp = new MD5CryptoServiceProvider();
        /// <summary>
        /// 128 KB (131072 bytes) read from each sampled region for hash2, and the chunk size for
        /// piping unrar output.
        /// </summary>
        private const int DATA_SIZE = 64 * 1024 * 2;
        #endregion
        #region Helper methods
        /// <summary>
        /// Invert an array (need to do to identifier work)
        /// </summary>
        /// <param name="array">
        /// Array to invert.
        /// </param>
        /// <returns>
        /// Array inverted.
        /// </returns>
        protected static byte[] Invert(byte[] array)
        {
            // Null passes through so callers can chain Invert and GetLastBytes without checks.
            if (array == null)
            {
                return null;
            }
            byte[] result = new byte[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[array.Length - 1 - i];
            }
            return result;
        }

        /// <summary>
        /// Returns an array from a source array, but with the specified length.
        /// </summary>
        /// <param name="array">
        /// Input array.
        /// </param>
        /// <param name="length">
        /// Length of input array to return.
        /// </param>
        /// <returns>
        /// The array from input array.
        /// </returns>
        protected static byte[] GetLastBytes(byte[] array, int length)
        {
            if (array == null)
            {
                return null;
            }
            // Takes the tail of the array; length must not exceed array.Length or the index goes
            // negative. On a reversed 8-byte long, the last 6 bytes are the low 6 bytes in
            // big-endian order.
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = array[array.Length - length + i];
            }
            return result;
        }

        /// <summary>
        /// Compute MD5 from input file.
        /// </summary>
        /// <param name="path">
        /// Path of the input x video file.
        /// </param>
        /// <param name="length">
        /// Length of the array of bytes to read.
        /// </param>
        /// <returns>
        /// MD5 computed.
        /// </returns>
        /// <exception cref="Exception">
        /// Errors reading input file??.
        /// </exception>
        protected static byte[] ComputeMD5FromFile(string path, long length)
        {
            // Throws when the file is shorter than length, on a short read, or when the read block
            // is all zeros; hash1 needs a non-blank, full prefix.
            FileStream inputStream = null;
            try
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Length < length)
                {
                    throw new Exception(_err_file_too_small);
                }
                // Create file stream
                inputStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                // Read first X bytes
                byte[] firstBytes = new byte[length];
                int numBytesOpen = inputStream.Read(firstBytes, 0, firstBytes.Length);
                if (numBytesOpen != firstBytes.Length)
                {
                    // Read file error
                    throw new Exception(_err_reading_file);
                }
                // Verify if x bytes are empty
                if (AreBytesEmpty(firstBytes))
                {
                    throw new Exception(_err_file_buffer_empty);
                }
                // Compute MD5
                return _csp.ComputeHash(firstBytes, 0, firstBytes.Length);
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                    inputStream.Dispose();
                }
            }
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and backslash-escapes inner quotes so paths with
            // spaces reach unrar as one argument; null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Ends unrar after reading its output failed, so it is not left blocked on a pipe nobody reads.
        /// </summary>
        private static void KillAfterFailure(Process proceso)
        {
            try
            {
                // the process may already have exited
                proceso.Kill();
            }
            catch
            {
            }
            proceso.Dispose();
        }

        /// <summary>
        /// Runs a hidden process and returns all its standard output, or null if it could not start
        /// or anything threw.
        /// </summary>
        private static string Exec(string cmd, string args)
        {
            try
            {
                //no mostramos la ventana de consola y redireccionamos la salida a nuestro proceso
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(cmd, args);
                psi.CreateNoWindow = true;
                psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                //iniciamos el proceso
                System.Diagnostics.Process proceso = System.Diagnostics.Process.Start(psi);
                if (proceso != null)
                {
                    return proceso.StandardOutput.ReadToEnd();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lists the archive's entries with unrar's bare listing ("vb"), one trimmed name per line;
        /// empty output gives an empty array and any failure gives null.
        /// </summary>
        private static string[] GetFiles(string cmd, string archive)
        {
            try
            {
                string output = Exec(cmd, string.Format("vb {0}", QuoteArgument(archive)));
                if (string.IsNullOrEmpty(output))
                {
                    return new string[0];
                }
                List<string> files = new List<string>();
                using (StringReader sr = new StringReader(output))
                {
                    //añade cada archivo a una lista
                    while (true)
                    {
                        // Blank lines are kept as entries, so files[0] may be an empty name.
                        string filename = sr.ReadLine();
                        if (filename == null)
                        {
                            break;
                        }
                        filename = filename.Trim();
                        files.Add(filename);
                    }
                }
                return files.ToArray();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Opens the file and reads one byte to prove it is readable before unrar is launched.
        /// </summary>
        private static bool CanReadFile(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    fs.ReadByte();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Builds hash1 for a RAR: marker 1, eight zero bytes where runtime and size go, the MD5 of
        /// up to the first 5 MB of the unpacked video, then the control byte.
        /// </summary>
        private static string ComputeRar(string archive)
        {
            if (!CanReadFile(archive))
            {
                return null;
            }
            // unrar.exe is expected beside the running executable, not on the PATH.
            ProcessModule module = Process.GetCurrentProcess().MainModule;
            if (module == null) { return null; }
            // obtener el directorio actual
            string currentDir = module.FileName;
            FileInfo fi = new FileInfo(currentDir);
            DirectoryInfo parentDir = fi.Directory;
            if (parentDir == null)
            {
                return null;
            }
            //tomar unrar.exe desde el parentDir
            string unrarPath = Path.Combine(parentDir.FullName, "unrar.exe");
            string[] files = GetFiles(unrarPath, archive);
            if (files == null || files.Length <= 0)
            {
                return null;
            }
            // With one entry it is taken as is; with several, the first with a known video
            // extension wins, otherwise the first entry.
            string archivedFilePath = files[0];
            //buscar por extensiones de videos
            List<string> exts = new List<string>();
            exts.AddRange(new string[] { "avi", "mkv", "wmv", "mp4", "divx", "xvid", "mov", "mpg", "mpeg", "flv" });
            if (files.Length > 1)
            {
                foreach (string file in files)
                {
                    string videoExt = Path.GetExtension(file).Trim(new char[] { ' ', '.' }).ToLower();
                    if (exts.Contains(videoExt))
                    {
                        //encontramos un archivo con extenión adecuada
                        archivedFilePath = file;
                        break;
                    }
                }
            }
            // construct checSum description
            List<byte> desc = new List<byte>(26);
            // Bytes 0..8: marker, then zeros because runtime and size are not read from the
            // archive.
            desc.Insert(0, 1);//checksum marker: 1
            for (int h = 0; h < 8; h++)
            {
                desc.Insert(1 + h, 0);//runtime and size: 0
            }
            string cmdLine = string.Format("p -inul {0} {1}", QuoteArgument(archive), QuoteArgument(archivedFilePath));
            ProcessStartInfo psi = new ProcessStartInfo(unrarPath, cmdLine);
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            Process proceso = Process.Start(psi);
            if (proceso != null)
            {
                // The buffer only sets MemoryStream capacity; each read is capped at the room left
                // in the fixed-size 5 MB stream, and a stream under 5 MB gives a shorter array from
                // ToArray.
                byte[] buffer = new byte[5 * 1024 * 1024];//5 MB
                BinaryReader br = new BinaryReader(proceso.StandardOutput.BaseStream);
                MemoryStream ms = new MemoryStream(buffer);
                try
                {
                    byte[] chunk = new byte[DATA_SIZE];
                    int count = 0;
                    while (true)
                    {
                        int n = br.Read(chunk, 0, Math.Min(chunk.Length, buffer.Length - count));
                        if (n == 0)
                        {
                            break;
                        }
                        ms.Write(chunk, 0, n);
                        count += n;
                        // Stops once the cap is hit so the rest of the file is never unpacked.
                        if (count >= buffer.Length)
                        {
                            break;
                        }
                    }
                    try
                    {
                        // kill the process, unblocking the pipe
                        proceso.Kill();
                    }
                    finally
                    {
                        proceso.Dispose();
                    }
                    br.Close();
                    buffer = ms.ToArray();
                    ms.Close();
                }
                catch
                {
                    KillAfterFailure(proceso);
                    throw;
                }
                finally
                {
                    if (ms != null)
                    {
                        ms.Dispose();
                    }
                }
                // Make sure we don't match if there's not enough data
                if (AreBytesEmpty(buffer))
                {
                    throw new Exception(_err_file_buffer_empty);
                }
                // compute MD5 partial
                byte[] md5 = _csp.ComputeHash(buffer, 0, buffer.Length);
                // append MD5 to chechSum description
                desc.InsertRange(9, md5);
            }
            // compute control byte over checkSum
            int valueOfDesc = 0;
            // If unrar did not start, no MD5 is inserted and desc holds only 9 bytes, so desc[u]
            // throws here.
            for (int u = 0; u < 25; u++)
            {
                valueOfDesc += desc[u];
            }
            // append control byte
            desc.Insert(25, Convert.ToByte((valueOfDesc % 256)));
            // as string de video checksum
            StringBuilder output = new StringBuilder();
            for (int j = 0; j < desc.Count; j++)
            {
                // Two lowercase hex digits per byte; 26 bytes give the 52 characters
                // IsControlByteValid expects.
                output.AppendFormat("{0:x2}", desc[j]);
            }
            // return hash value
            return output.ToString();
        }

        /// <summary>
        /// Verify if x byte of array are empty.
        /// </summary>
        /// <param name="bytes">
        /// Array.
        /// </param>
        /// <returns>
        /// <b>true</b> if are empty;<br />
        /// otherwise, <b>false</b>.
        /// </returns>
        private static bool AreBytesEmpty(byte[] bytes)
        {
            if (bytes == null)
            {
                return true;
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Per-path cache that lives for the process; only non-empty results are stored, so
        /// failures are retried. Not synchronised.
        /// </summary>
        private static readonly Dictionary<string, string> _cacheHash2 = new Dictionary<string, string>();
        /// <summary>
        /// Public entry for hash2; any exception, including a null path as the key, yields null.
        /// </summary>
        public static string ComputeHash2(string filePath)
        {
            try
            {
                if (_cacheHash2.ContainsKey(filePath))
                {
                    return _cacheHash2[filePath];
                }
                string hash = ComputeHash2Internal(filePath);
                if (!string.IsNullOrEmpty(hash))
                {
                    _cacheHash2.Add(filePath, hash);
                }
                return hash;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// ComputeHash2 on a worker thread, so a caller's UI stays responsive while the file is read;
        /// one at a time, as the cache is not synchronised.
        /// </summary>
        public static System.Threading.Tasks.Task<string> ComputeHash2Async(string filePath)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                lock (_cacheHash2)
                {
                    return ComputeHash2(filePath);
                }
            });
        }
        /// <summary>
        /// In some providers, a different hash function is needed to find a given movie, it's
        /// called checksum2
        /// </summary>
        /// <param name="filePath">The file itself, or the first rar from a rared file</param>
        /// <returns>The checksum2 or null, if the file was not found or there were some error.</returns>
        private static string ComputeHash2Internal(string filePath)
        {
            try
            {
                if (filePath == null || !File.Exists(filePath))
                {
                    return null;
                }
                // A path ending in .rar, in any case, is hashed from its packed contents instead
                // of its raw bytes.
                if (filePath.ToLower().EndsWith(".rar"))
                {
                    return ComputeHash2PartialInternal(filePath);
                }
                FileStream fs = null;
                try
                {
                    fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    long fileLength = new FileInfo(filePath).Length;
                    // The first, middle and last 128 KB blocks need a file of at least DATA_SIZE
                    // bytes; shorter files throw and return null.
                    if (fileLength < DATA_SIZE)
                    {
                        throw new Exception(string.Format("Input file must be at least {0} B", DATA_SIZE));
                    }
                    // leer los primeros X bytes
                    byte[] firstBytes = new byte[DATA_SIZE];
                    int numBytesOpen = fs.Read(firstBytes, 0, firstBytes.Length);
                    if (numBytesOpen != firstBytes.Length)
                    {
                        // Read file error
                        throw new Exception("Error reading file");
                    }
                    // mover el puntero al centro del archivo
                    byte[] midBytes = new byte[DATA_SIZE];
                    // Middle block starts at length/2; for a 1,000,000-byte file it starts at
                    // 500,000. A short read here leaves zeros in the tail.
                    fs.Seek(fileLength / 2, SeekOrigin.Begin);
                    fs.Read(midBytes, 0, midBytes.Length);
                    // mover el puntero al final del archivo (comenzar a leer X bytes desde el final)
                    byte[] lastBytes = new byte[DATA_SIZE];
                    // Last block is the final 131072 bytes, so for small files it can overlap the
                    // first and middle blocks.
                    fs.Seek(fileLength - DATA_SIZE, SeekOrigin.Begin);
                    fs.Read(lastBytes, 0, lastBytes.Length);
                    // obtener checksum según ips://trac.opensubtitles.org/projects/opensubtitles/wiki/HashSourceCodes#EvaluationexampleinC-code) )
                    return ComputeHash2OrThrowException(fileLength, false, firstBytes, midBytes, lastBytes);
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Partial hash2 for a RAR: the unpacked size from the listing plus an Adler-32 of the
        /// first 128 KB only.
        /// </summary>
        private static string ComputeHash2PartialInternal(string archive)
        {
            if (!CanReadFile(archive))
            {
                return null;
            }
            ProcessModule module = Process.GetCurrentProcess().MainModule;
            if (module == null)
            {
                return null;
            }
            // obtener el directorio actual
            string currentDir = module.FileName;
            FileInfo fi = new FileInfo(currentDir);
            DirectoryInfo parentDir = fi.Directory;
            if (parentDir == null)
            {
                return null;
            }
            //tomar unrar.exe desde el parentDir
            string unrarPath = Path.Combine(parentDir.FullName, "unrar.exe");
            string[] files = GetFiles(unrarPath, archive);
            if (files == null || files.Length <= 0)
            {
                return null;
            }
            string archivedFilePath = files[0];
            //buscar por extensiones de videos
            List<string> exts = new List<string>();
            // Same choice of entry as ComputeRar, with m2ts also accepted as a video extension.
            exts.AddRange(new string[] { "avi", "mkv", "wmv", "mp4", "divx", "xvid", "mov", "mpg", "mpeg", "flv", "m2ts" });
            if (files.Length > 1)
            {
                foreach (string file in files)
                {
                    string videoExt = Path.GetExtension(file).Trim(new char[] { ' ', '.' }).ToLower();
                    if (exts.Contains(videoExt))
                    {
                        //encontramos un archivo con extenión adecuada
                        archivedFilePath = file;
                        break;
                    }
                }
            }
            // obtener el tamaño del primer archivo del RAR
            long archivedFileLength = 0;
            {
                // "lt" gives a technical listing of that entry, used only to get its unpacked
                // size.
                string cmdLine = string.Format("lt {0} {1}", QuoteArgument(archive), QuoteArgument(archivedFilePath));
                ProcessStartInfo psi = new ProcessStartInfo(unrarPath, cmdLine);
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                Process proceso = Process.Start(psi);
                if (proceso == null)
                {
                    throw new Exception("Could not uncompress file");
                }
                // spool archivedFileLength variable
                using (StreamReader sr = new StreamReader(proceso.StandardOutput.BaseStream))
                {
                    while (true)
                    {
                        string input = sr.ReadLine();
                        if (input == null)
                        {
                            break;
                        }
                        // buscar la información del archivo comprimido
                        if (!input.Contains("---------------------------------"))
                        {
                            continue;
                        }
                        input = sr.ReadLine();
                        if (input == null)
                        {
                            break;
                        }
                        // trim
                        input = input.Trim();
                        // title contains archivedFilePath, remove it
                        input = input.Substring(archivedFilePath.Length).Trim();
                        // trim again
                        int indOf = input.IndexOf(' ');
                        if (indOf >= 0)
                        {
                            // take first number of size
                            input = input.Substring(0, indOf).Trim();
                            // convert it to long
                            if (!long.TryParse(input, out archivedFileLength))
                            {
                                // not necessary rar can be spool over multiple volumnes
                                archivedFileLength = 0;
                            }
                        }
                        break;
                    }
                }
            }
            // read first 128kB
            {
                // use unrar to read first 128kB data
                string cmdLine = string.Format("p -inul {0} {1}", QuoteArgument(archive), QuoteArgument(archivedFilePath));
                ProcessStartInfo psi = new ProcessStartInfo(unrarPath, cmdLine);
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                Process proceso = Process.Start(psi);
                if (proceso == null)
                {
                    throw new Exception("Could not uncompress file");
                }
                byte[] firstBytes = new byte[DATA_SIZE];
                {
                    BinaryReader br = new BinaryReader(proceso.StandardOutput.BaseStream);
                    // Capacity is fixed at 128 KB, so each read is capped at the room left and the
                    // loop stops once it is full.
                    MemoryStream ms = new MemoryStream(firstBytes);
                    try
                    {
                        byte[] chunk = new byte[DATA_SIZE];
                        int count = 0;
                        while (true)
                        {
                            //leer DATA_SIZE longitud de bytes
                            int n = br.Read(chunk, 0, Math.Min(chunk.Length, firstBytes.Length - count));
                            if (n == 0)
                            {
                                //no hay bytes qu eleer, estamos al final
                                break;
                            }
                            //ir guardando byte a byte los bytes leidos
                            ms.Write(chunk, 0, n);
                            count += n;
                            if (count >= firstBytes.Length)
                            {
                                //si número de bytes leídos es mayor a numero de bytes
                                //que nos interesa, paramos
                                break;
                            }
                        }
                        try
                        {
                            // kill the process, unblocking the pipe
                            proceso.Kill();
                        }
                        finally
                        {
                            proceso.Dispose();
                        }
                        br.Close();
                        firstBytes = ms.ToArray();
                        ms.Close();
                    }
                    catch
                    {
                        KillAfterFailure(proceso);
                        throw;
                    }
                    finally
                    {
                        if (ms != null)
                        {
                            ms.Dispose();
                        }
                    }
                }
                // verificar que no sea un archivo vacio
                if (AreBytesEmpty(firstBytes))
                {
                    throw new Exception(_err_file_buffer_empty);
                }
                // computar el checksum2
                return ComputeHash2OrThrowException(archivedFileLength, true, firstBytes, null, null);
            }
        }

        /// <summary>
        /// OpenSubtitle PHP/Java parse method to generate chechsum2
        /// </summary>
        /// <param name="fileLength">Length of video file.</param>
        /// <param name="isPartialChecksum">Is translate partial or use whole file.</param>
        /// <param name="dataBegin">Bytes to calculate checksum2 of begin video.</param>
        /// <param name="dataMiddle">Bytes to calculate checksum2 of middle video.</param>
        /// <param name="dataEnd">Bytes to calculate checksum2 of end video.</param>
        /// <returns>Checksum2 or false if no data.</returns>
        protected static string ComputeHash2OrThrowException(long fileLength, bool isPartialChecksum, byte[] dataBegin, byte[] dataMiddle, byte[] dataEnd)
        {
            // An all-zero or null first block throws, so blank data gives no hash.
            if (AreBytesEmpty(dataBegin))
            {
                throw new Exception("Buffer is empty.");
            }
            //construir el control byte + 26 byte + checksum2 (según ips://trac.opensubtitles.org/projects/opensubtitles/wiki/HashSourceCodes#EvaluationexampleinC-code) )
            byte markerByte = isPartialChecksum ? (byte)3 : (byte)2;// (use 2 for full file), 3 for partial archived file
            int dataBeginChecksum = ComputeAddler32(dataBegin, 0, dataBegin.Length);
            // Partial hashes always put 0 for the middle and end checksums.
            int dataMiddleChecksum = isPartialChecksum || dataMiddle == null ? 0 : ComputeAddler32(dataMiddle, 0, dataMiddle.Length);
            int dataEndChecksum = isPartialChecksum || dataEnd == null ? 0 : ComputeAddler32(dataEnd, 0, dataEnd.Length);
            //construir el checksum2
            List<byte> desc = new List<byte>(20);
            desc.Insert(0, markerByte);
            // Low 6 bytes of the length, most significant first. The byte reversal assumes
            // little-endian order regardless of BitConverter.IsLittleEndian.
            desc.InsertRange(1, GetLastBytes(Invert(BitConverter.GetBytes(fileLength)), 6));
            // The three Adler-32 values are written in the machine's native byte order, 4 bytes
            // each, filling bytes 7..18.
            desc.InsertRange(7, BitConverter.GetBytes(dataBeginChecksum));
            desc.InsertRange(11, BitConverter.GetBytes(dataMiddleChecksum));
            desc.InsertRange(15, BitConverter.GetBytes(dataEndChecksum));
            // calcular el control byte del checksum "desc"
            int valueOfDesc = 0;
            // desc has 19 bytes here, so the sum runs over the same 19 bytes IsControlByte2Valid
            // checks.
            for (int u = 0; u < desc.Count; u++)
            {
                valueOfDesc += desc[u];
            }
            // Appended as byte 19, giving 20 bytes and 40 hex characters.
            desc.Insert(19, Convert.ToByte((valueOfDesc % 256)));
            //construir como string el checksum
            StringBuilder output = new StringBuilder();
            for (int j = 0; j < desc.Count; j++)
            {
                output.AppendFormat("{0:x2}", desc[j]);
            }
            //regresar el checksum2
            return output.ToString();
        }

        /// <summary>
        /// OpenSubtitle PHP/Java parse method to generate checksum2 Adler32 checksum (ported from java for os)
        /// </summary>
        /// <param name="buffer">Bytes to generate checksum</param>
        /// <param name="off">checksum initial offset</param>
        /// <param name="len">checksum final offset</param>
        /// <returns>Addler32 new checksum</returns>
        private static int ComputeAddler32(byte[] buffer, int off, int len)
        {
            // Adler-32: s1 is 1 plus the sum of the bytes, s2 the sum of the running s1 values,
            // both mod 65521; the result is (s2 << 16) | s1.
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if ((off < 0) || (len < 0) || ((off + len) > buffer.Length))
            {
                throw new ArgumentOutOfRangeException();
            }
            const int BASE = 65521;
            int checksum = 1;
            int s1 = checksum & 0xffff;
            int s2 = (checksum >> 16);
            while (len > 0)
            {
                // Reduces mod BASE every 3800 bytes, early enough that s2 never overflows an int
                // between reductions.
                int n = 3800;
                if (n > len)
                {
                    n = len;
                }
                len -= n;
                while (--n >= 0)
                {
                    s1 = s1 + (buffer[off++] & 0xFF);
                    s2 = s2 + s1;
                }
                s1 %= BASE;
                s2 %= BASE;
            }
            // For an empty range the loop never runs and the result is 1.
            checksum = ((s2 << 16) | s1);
            return checksum;
        }
        #region Public Methods/Properties
        /// <summary>
        /// Per-path hash1 cache for the process lifetime; failures are not cached. Not
        /// synchronised.
        /// </summary>
        private static readonly Dictionary<string, string> _cacheHash1 = new Dictionary<string, string>();
        /// <summary>
        /// Compute x video file hash1.
        /// </summary>
        /// <param name="filePath">
        /// Path of video file to obtain checksum x.
        /// </param>
        /// <returns>
        /// checksum1;<br />
        /// otherwise; null if can not compute value.
        /// </returns>
        public static string Compute(string filePath)
        {
            try
            {
                if (_cacheHash1.ContainsKey(filePath))
                {
                    return _cacheHash1[filePath];
                }
                string hash = ComputeHash1(filePath);
                if (!string.IsNullOrEmpty(hash))
                {
                    _cacheHash1.Add(filePath, hash);
                }
                return hash;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compute x video file hash1.
        /// </summary>
        /// <param name="filePath">
        /// Path of video file to obtain checksum x.
        /// </param>
        /// <returns>
        /// checksum1;<br />
        /// otherwise; null if can not compute value.
        /// </returns>
        private static string ComputeHash1(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }
                if (filePath != null && filePath.ToLower().EndsWith(".rar"))
                {
                    return ComputeRar(filePath);
                }
                // MD5 of the first 5 MB
                byte[] md5 = ComputeMD5FromFile(filePath, 5242880);
                // Create x checksum
                List<byte> checkSum = new List<byte>(26);
                // Layout: marker 0, runtime (2 bytes), size (6 bytes), MD5 (16 bytes), control
                // byte, 26 bytes in all.
                checkSum.Insert(0, (byte)0);//checksum marker: 0 (checksum 1)
                // Runtime comes from VideoInfo and is stored big-endian.
                short runtime = new VideoInfo(filePath).RunTime;
                if (BitConverter.IsLittleEndian)
                {
                    // invert runtime
                    checkSum.InsertRange(1, Invert(BitConverter.GetBytes(runtime)));
                }
                else
                {
                    checkSum.InsertRange(1, BitConverter.GetBytes(runtime));
                }
                long filesize = new FileInfo(filePath).Length;
                if (BitConverter.IsLittleEndian)
                {
                    // invert size
                    checkSum.InsertRange(3, GetLastBytes(Invert(BitConverter.GetBytes(filesize)), 6));
                }
                else
                {
                    // On big-endian hosts the last 6 bytes are already the low 6 bytes in order.
                    checkSum.InsertRange(3, GetLastBytes(BitConverter.GetBytes(filesize), 6));
                }
                // Insert MD5
                checkSum.InsertRange(9, md5);
                // Create control byte
                int valueOfCheckSum = 0;
                for (int i = 0; i < 25; i++)
                {
                    valueOfCheckSum += checkSum[i];
                }
                // Insert control byte
                checkSum.Insert(25, Convert.ToByte((valueOfCheckSum % 256)));
                // Create video checksum string
                StringBuilder value = new StringBuilder();
                for (int i = 0; i < checkSum.Count; i++)
                {
                    value.AppendFormat("{0:x2}", checkSum[i]);
                }
                // Return hash value
                return value.ToString();
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Verify if video hash checksum1 is valid.
        /// </summary>
        /// <param name="videoHash">
        /// Video hash (checksum1).
        /// </param>
        /// <returns>
        /// <b>true</b> if is valid;<br />
        /// otherwise, <b>false</b>.
        /// </returns>
        public static bool IsControlByteValid(string videoHash)
        {
            // A hash1 string must be exactly 52 hex characters (26 bytes).
            if (string.IsNullOrEmpty(videoHash) || videoHash.Length != 52)
            {
                return false;
            }
            videoHash = videoHash.ToLower();
            try
            {
                // Parse hash to array of byte
                byte[] hashNumbers = new byte[26];
                for (int i = 0; i < hashNumbers.Length; i++)
                {
                    // A non-hex pair throws and is reported as invalid.
                    hashNumbers[i] = byte.Parse(videoHash.Substring(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber);
                }
                // Compute control byte by algorithm
                int valueOfCheckSum = 0;
                for (int i = 0; i < 25; i++)
                {
                    valueOfCheckSum += hashNumbers[i];
                }
                // Validate control byte
                return (hashNumbers[25] == Convert.ToByte((valueOfCheckSum % 256)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Verify if video hash checksum2 is valid.
        /// </summary>
        /// <param name="videoHash">
        /// Video hash (checksum2).
        /// </param>
        /// <returns>
        /// <b>true</b> if is valid;<br />
        /// otherwise, <b>false</b>.
        /// </returns>
        public static bool IsControlByte2Valid(string videoHash)
        {
            // A hash2 string must be exactly 40 hex characters (20 bytes).
            if (string.IsNullOrEmpty(videoHash) || videoHash.Length != 40)
            {
                return false;
            }
            videoHash = videoHash.ToLower();
            try
            {
                // Parse hash to array of byte
                byte[] hashNumbers = new byte[20];
                for (int i = 0; i < hashNumbers.Length; i++)
                {
                    hashNumbers[i] = byte.Parse(videoHash.Substring(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber);
                }
                // Compute control byte by algorithm
                int valueOfCheckSum = 0;
                for (int i = 0; i < 19; i++)
                {
                    valueOfCheckSum += hashNumbers[i];
                }
                // Validate control byte
                return (hashNumbers[19] == Convert.ToByte((valueOfCheckSum % 256)));
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
