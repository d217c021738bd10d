using System;
using System.IO;
using System.Linq;
using Daldelia.MyTypes;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.Controls
{
    /// <summary>
    /// One search result of the subtitle list: the subtitle, its releases and the provider that found it.
    /// </summary>
    public class SuperListItem
    {
        /// <summary>
        /// Null when the release has no name, so nothing is shown for it.
        /// </summary>
        internal static UIReleaseInfo ReleaseToUIReleaseInfo2(Release release)
        {
            if (release == null || string.IsNullOrWhiteSpace(release.Name))
                return null;
            return new UIReleaseInfo(release.Name.Trim());
        }

        public class UIReleaseInfo
        {
            public UIReleaseInfo(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            /// <summary>True when the release is the searched video's own name.</summary>
            public bool FlagReleaseMatch { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        public class Data
        {
            /// <param name="subtitleProvider">The plug-in that found the subtitle; null for the Daldelia service.</param>
            internal Data(Subtitle subtitle, UIReleaseInfo[] releases, ISubtitleProvider subtitleProvider, VideoSearchContext searchContext)
            {
                Subtitle = subtitle;
                Releases = releases;
                SubtitleProvider = subtitleProvider;
                SearchContext = searchContext;
                // The service's own rate counts once someone voted; a plug-in's rate comes with the subtitle scores.
                if (subtitleProvider == null && subtitle != null && subtitle.Votes > 0)
                    Rate = subtitle.Rate;
                MarkReleaseMatches();
            }

            public Subtitle Subtitle { get; private set; }

            public UIReleaseInfo[] Releases { get; private set; }

            public ISubtitleProvider SubtitleProvider { get; private set; }

            internal VideoSearchContext SearchContext { get; private set; }

            /// <summary>Rate on a 0 to 5 scale, null when unknown.</summary>
            public double? Rate { get; set; }

            /// <summary>Downloads counted by the service for a plug-in's subtitle, added to the subtitle's own.</summary>
            public int? Downloads { get; set; }

            /// <summary>
            /// A release matches when it is the video's file name or one of its other known names, without extension.
            /// </summary>
            private void MarkReleaseMatches()
            {
                if (Releases == null || SearchContext == null)
                    return;
                var names = new[] { SearchContext.Filename }.Concat(SearchContext.AlternativeFilenames ?? new string[0])
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => Path.GetFileNameWithoutExtension(n.Trim()))
                    .ToArray();
                foreach (var release in Releases.Where(r => r != null && r.Name != null))
                    release.FlagReleaseMatch = names.Any(n => string.Equals(n, release.Name, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>Lets go of the subtitle, its releases and the provider once the list drops the item.</summary>
            public void Free()
            {
                Subtitle = null;
                Releases = null;
                SubtitleProvider = null;
                SearchContext = null;
            }
        }
    }
}
