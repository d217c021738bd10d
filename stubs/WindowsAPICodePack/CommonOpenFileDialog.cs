// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (the Vista-style file and folder picker): not served here.
// Only the members the WPF program (004) calls; the picking is done by the Windows Forms dialogs.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public abstract class CommonFileDialog : IDisposable
    {
        /// <summary>The Vista-style dialogs exist from Windows Vista (NT 6) on.</summary>
        public static bool IsPlatformSupported
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        /// <summary>The chosen file or folder.</summary>
        public string FileName { get; protected set; }

        public abstract CommonFileDialogResult ShowDialog();

        public virtual void Dispose()
        {
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() != DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = dlg.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }

            using (var dlg = new OpenFileDialog { Multiselect = Multiselect })
            {
                if (dlg.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = dlg.FileName;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
