// Short example host of the subtitle editor form (003): one subtitle file per disc on the command line.
// Publishing writes each disc back to its file and prints the comment.
using System;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Daldelia.SubtitleEditor;

namespace SubtitleEditor
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: SubtitleEditor.exe <disc 1 file> [<disc 2 file> ...]");
                return 1;
            }
            string[] discs = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                discs[i] = File.ReadAllText(args[i]);
            }
            Application.EnableVisualStyles();
            FrmMain frm = new FrmMain(new ResourceManager("SubtitleEditor.Strings", typeof(Program).Assembly));
            frm.LoadSubtitle(Guid.NewGuid(), Path.GetFileNameWithoutExtension(args[0]), discs);
            frm.PublishSubtitle += (sender, e) =>
            {
                for (int i = 0; i < args.Length; i++)
                {
                    File.WriteAllText(args[i], e.Subtitles[i]);
                }
                Console.WriteLine("Published: " + e.Comment);
                frm.AcceptChanges();
            };
            Application.Run(frm);
            return 0;
        }
    }
}
