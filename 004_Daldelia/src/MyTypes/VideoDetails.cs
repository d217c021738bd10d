/*
 * Plain holders for video lookups. VideoDetails keeps a file's name, a directory-context array, a
 * size and a hash string. VideoSearchContext keeps one filename, with AlternativeFilenames null
 * until SetAlternativeFilenames supplies them.
 */
using System;
using static Daldelia.Controls.SuperListItem;
using Daldelia.Plugins.SubtitleProvider.Types;
using Daldelia.Types;

namespace Daldelia.MyTypes
{
    public class VideoDetails
    {
        public String Filename { get; set; }

        public String[] DirContext { get; set; }

        public Int64 Size { get; set; }

        public String Hash { get; set; }
    }

    internal class VideoSearchContext
    {
        public VideoSearchContext(string filename)
        {
            Filename = filename;
            AlternativeFilenames = null;
        }

        public void SetAlternativeFilenames(string[] alternativeFilenames)
        {
            AlternativeFilenames = alternativeFilenames;
        }

        public string Filename { get; private set; }

        public string[] AlternativeFilenames { get; private set; }
    }
}
