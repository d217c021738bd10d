/*
 * Converts a RAR archive held in memory into a ZIP archive held in memory. RarToZip writes the
 * bytes to a temporary file and asks an external unrar.exe, found beside the running executable,
 * for the entry list. It then pulls each entry's bytes from that process's standard output and
 * packs them all into a new ZIP with SharpZipLib. The temporary file is deleted afterwards
 * whatever happens, and each step reports failure by returning null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Daldelia.Plugins.SubtitleProvider.Types;

namespace Daldelia.Plugins.SubtitleProvider
{
    public class Compression
    {
        public class Utility
        {
            /// <summary>
            /// Returns null for null input, for an archive that lists no entries, or when any step
            /// throws. Entry names from the listing are reused as the ZIP entry names, so the ZIP
            /// keeps the RAR's folder paths.
            /// </summary>
            public static byte[] RarToZip(byte[] data)
            {
                if (data == null)
                {
                    return null;
                }

                string temp = null;

                try
                {
                    // The path is stored in temp before anything else can fail, so the finally
                    // block can delete the file even when listing or extraction throws.
                    temp = CreateTempFileArchive(data);
                    string[] files = Compression.Unrar.GetFiles(temp);

                    if (files == null || files.Length == 0)
                    {
                        return null;
                    }

                    List<ByteFile> l = new List<ByteFile>();

                    foreach (string file in files)
                    {
                        // A failed extraction gives a null array, which is still added;
                        // Zip.Compress then writes that entry with zero length instead of dropping
                        // it.
                        byte[] d = Compression.Unrar.Decompress(temp, file);
                        l.Add(new ByteFile(file, d));
                    }

                    return Compression.Zip.Compress(l.ToArray());
                }
                catch
                {
                    return null;
                }
                finally
                {
                    if (temp != null)
                    {
                        DeleteTempFileArchive(temp);
                    }
                }
            }

            /// <summary>
            /// Path.GetTempFileName creates an empty, uniquely named file, which is then
            /// overwritten with the archive bytes. On any I/O error the caller gets null instead of
            /// a path.
            /// </summary>
            internal static string CreateTempFileArchive(byte[] archiveData)
            {
                try
                {
                    string temp = Path.GetTempFileName();

                    File.WriteAllBytes(temp, archiveData);

                    return temp;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Errors are swallowed so that cleanup in RarToZip's finally block can never replace
            /// the method's result with an exception.
            /// </summary>
            internal static void DeleteTempFileArchive(string archivePath)
            {
                try
                {
                    if (File.Exists(archivePath))
                    {
                        File.Delete(archivePath);
                    }
                }
                catch
                {
                }
            }
        }

        public class Zip
        {
            /// <summary>
            /// Each ByteFile becomes one entry, named by its Name, in array order, at SharpZipLib's
            /// highest level 9; a null Data writes an empty entry. Finish writes the central
            /// directory before ms.ToArray copies the buffer out, so the bytes form a complete
            /// archive.
            /// </summary>
            public static byte[] Compress(ByteFile[] files)
            {
                if (files == null)
                {
                    return null;
                }

                using (MemoryStream ms = new MemoryStream())
                {

                    ZipOutputStream zos = new ZipOutputStream(ms);
                    zos.SetLevel(9);

                    for (int i = 0; i < files.Length; i++)
                    {
                        ZipEntry zipEntry = new ZipEntry(files[i].Name);
                        zos.PutNextEntry(zipEntry);
                        zos.Write(files[i].Data, 0, Convert.ToInt32(files[i].Data != null ? files[i].Data.Length : 0));
                    }
                    zos.Finish();
                    zos.Close();
                    zos.Dispose();

                    return (ms.ToArray());
                }
            }
        }

        public class Unrar
        {
            /// <summary>
            /// Cached path of unrar.exe. It is null until first read, then the path beside the host
            /// executable, or empty when the lookup threw.
            /// </summary>
            private static string _CmdLine = null;

            public static string CmdLine
            {
                get
                {
                    if (_CmdLine == null)
                    {
                        try
                        {
                            Process currentProc = Process.GetCurrentProcess();
                            if (currentProc.MainModule != null)
                            {
                                FileInfo currentFI = new FileInfo(currentProc.MainModule.FileName);
                                if (currentFI.Directory != null)
                                {
                                    _CmdLine = Path.Combine(currentFI.Directory.FullName, "unrar.exe");
                                }
                            }
                        }
                        catch
                        {
                            _CmdLine = string.Empty;
                        }
                    }

                    return _CmdLine;
                }
            }

            /// <summary>
            /// Arguments are wrapped in double quotes on the command line, so a value containing a
            /// quote is rejected; null passes.
            /// </summary>
            private static bool IsSafeArgument(string value)
            {
                return value == null || value.IndexOf('"') < 0;
            }

            /// <summary>
            /// unrar's output as text, or copied as it is into output when one is given.
            /// </summary>
            protected static string Exec(string args, Stream output = null)
            {
                try
                {
                    string stdout;

                    // When the CmdLine lookup failed, the path is empty; Process.Start then throws
                    // and the catch turns that into null.
                    ProcessStartInfo psi = new ProcessStartInfo(CmdLine, args);

                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;

                    Process p = Process.Start(psi);
                    if (p != null)
                    {
                        if (output != null)
                        {
                            // The empty-string return marks a copy that was made, which lets
                            // callers tell it apart from null for a start that failed or threw.
                            p.StandardOutput.BaseStream.CopyTo(output);
                            return string.Empty;
                        }

                        stdout = p.StandardOutput.ReadToEnd();
                        return stdout;
                    }
                }
                catch
                {
                }

                return null;
            }

            /// <summary>
            /// Each trimmed, non-blank line of unrar's output is taken as one entry name. A double
            /// quote in the path gives null; no output, including a failed start of unrar, gives an
            /// empty array.
            /// </summary>
            public static string[] GetFiles(string archive)
            {
                try
                {
                    if (!IsSafeArgument(archive))
                    {
                        return null;
                    }

                    string stdout = Exec(string.Format(@"vb ""{0}""", archive));
                    if (string.IsNullOrEmpty(stdout))
                    {
                        return new string[0];
                    }

                    List<string> files = new List<string>();

                    using (StringReader sr = new StringReader(stdout))
                    {
                        string line;

                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (!string.IsNullOrEmpty(line))
                            {
                                files.Add(line);
                            }
                        }
                    }

                    return files.ToArray();
                }
                catch
                {
                }

                return null;
            }

            public static byte[] Decompress(string archive, string file)
            {
                try
                {
                    if (!IsSafeArgument(archive) || !IsSafeArgument(file))
                    {
                        return null;
                    }

                    // The file's own bytes: a subtitle keeps its code page, a binary file stays whole.
                    using (MemoryStream data = new MemoryStream())
                    {
                        // Exec returns null only when unrar could not be started or threw, so any
                        // run that started yields the stream's bytes, possibly none.
                        return Exec(string.Format(@"p -inul ""{0}"" ""{1}""", archive, file), data) == null ? null : data.ToArray();
                    }
                }
                catch
                {
                }

                return null;
            }
        }
    }
}
