// Short example of the Daldelia.Lib (008) calls no program of the suite makes: the subtitle readers and the SAMI
// writer, the IMDb pages (NFO, title, synopsis) and FindImdb, and an embedding host's use of JaltaNo's IJaltaNo.
// The SOAP service address is the setting of LibTour.exe.config; imdb.com is reached through http_proxy.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Daldelia.Lib.IMDB;
using Daldelia.Lib.Interfaces;
using Daldelia.Lib.Subtitle;
using SubtitleType = Daldelia.Lib.Types.SubtitleType;

namespace LibTour
{
    class Program
    {
        const string Usage = "usage: LibTour sami <Srt|Sub|SubViewer2> <subtitle file> <out.smi> [fps]\n" +
                             "       LibTour imdb <IMDb id or title page address>\n" +
                             "       LibTour findimdb <title> [year]\n" +
                             "       LibTour jaltano <username> <password> <video> <language>...";

        static int Main(string[] args)
        {
            try
            {
                switch (args.Length > 0 ? args[0] : null)
                {
                    case "sami" when args.Length == 4 || args.Length == 5:
                        return Sami((SubtitleType)Enum.Parse(typeof(SubtitleType), args[1], true), args[2], args[3], args.Length > 4 ? double.Parse(args[4]) : 0);
                    case "imdb" when args.Length == 2:
                        return Imdb(args[1]);
                    case "findimdb" when args.Length == 2 || args.Length == 3:
                        return FindImdb(args[1], args.Length > 2 ? int.Parse(args[2]) : (int?)null);
                    case "jaltano" when args.Length >= 5:
                        return JaltaNoDownload(args[1], args[2], args[3], args.Skip(4).ToArray());
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The reader BaseSubtitle gives for the type; fps turns MicroDVD's frames into times.
        static int Sami(SubtitleType type, string file, string output, double fps)
        {
            SubtitleDialog[] dialogs;
            using (StreamReader reader = File.OpenText(file))
                dialogs = BaseSubtitle.Create(type).Read(reader, fps);
            using (StreamWriter writer = File.CreateText(output))
                new FormatSAMI().Write(dialogs, fps, writer);
            Console.WriteLine("{0} dialogs written to {1}", dialogs.Length, output);
            return 0;
        }

        // An id goes through IMDB.Util.GetNfo, a page address straight to Nfo; the title wants the page address.
        static int Imdb(string idOrAddress)
        {
            bool isAddress = idOrAddress.StartsWith("http://");
            string address = isAddress ? idOrAddress : "http://www.imdb.com/title/" + idOrAddress + "/";
            Print("NFO", isAddress ? new Nfo(address).GetInfo() : Daldelia.Lib.IMDB.Util.GetNfo(idOrAddress));
            Print("Title", Nfo.GetTitle(address));
            Print("Synopsis", Synopsis.Get(idOrAddress.TrimEnd('/')));
            return 0;
        }

        static void Print(string name, string text)
        {
            Console.WriteLine("{0}: {1}", name, text ?? "(none)");
        }

        static int FindImdb(string title, int? year)
        {
            Console.WriteLine("{0}: {{{1}}}", title, string.Join(", ", Daldelia.Lib.IMDB.Util.FindImdb(title, year)));
            return 0;
        }

        // An embedding host's part: its own session, JaltaNo.exe loaded beside this program, the log lines handed back.
        static int JaltaNoDownload(string username, string password, string video, string[] languages)
        {
            Guid session = Daldelia.Lib.Session.Util.LogIn(username, password);
            try
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaltaNo.exe");
                var jaltaNo = (IJaltaNo)Activator.CreateInstance(Assembly.LoadFrom(exe).GetType("JaltaNo.Program"), true);
                int written = jaltaNo.Download(session, Path.GetFullPath(video), languages, Encoding.UTF8, (sender, message) => Console.WriteLine("log: " + message));
                Console.WriteLine("{0} subtitle files written", written);
                return 0;
            }
            finally
            {
                Daldelia.Lib.Session.Util.LogOut(session);
            }
        }
    }
}
