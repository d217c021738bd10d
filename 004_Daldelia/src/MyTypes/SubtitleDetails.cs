/*
 * Maps subtitles from any source into one provider-neutral record, SubtitleDetails, and defines
 * SubScore for per-subtitle score figures. Every factory path ends in Create(provider, subtitle).
 * List-item data passes its own provider and native subtitles pass null, which is resolved to the
 * built-in Daldelia source. That resolved provider then decides where the external id comes from.
 */
using static Daldelia.Controls.SuperListItem;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using Daldelia.Types;

namespace Daldelia.MyTypes
{
    public class SubScore
    {
        public SubtitleProvider Provider { get; set; }

        public string ExternalId { get; set; }

        public bool IsSync { get; set; }

        public int Score { get; set; }

        public double? Rate { get; set; }

        public int Downloads { get; set; }

        /// <summary>The key of a third-party subtitle's score, as GetSubtitleScores files it.</summary>
        internal static string Key(SubtitleProvider provider, string externalId)
        {
            // The provider's numeric enum value and the id are joined with an underscore; for
            // example enum value 2 and id "abc" give "2_abc".
            return string.Format("{0}_{1}", (int)provider, externalId);
        }
    }

    public class SubtitleDetails
    {
        #region Fields
        #endregion

        #region Constructors
        #endregion
    
        #region Methods

        /// <summary>
        /// A null provider stands for the built-in Daldelia source.
        /// </summary>
        internal static SubtitleProvider GetFromSubtitleProvider(ISubtitleProvider subtitleProvider)
        {
            return subtitleProvider == null ? SubtitleProvider.Daldelia : subtitleProvider.Provider;
        }

        internal static SubtitleDetails Create(Data subtitleListItem)
        {
            if (subtitleListItem == null)
            {
                return null;
            }

            return Create(subtitleListItem.SubtitleProvider, subtitleListItem.Subtitle);
        }

        internal static SubtitleDetails CreateFromNative(Subtitle subtitle)
        {
            if (subtitle == null)
            {
                return null;
            }

            // Passing a null provider is what marks the subtitle as coming from the built-in
            // source.
            return Create(null, subtitle);
        }

        internal static SubtitleDetails Create(ISubtitleProvider subtitleProvider, Subtitle subtitle)
        {
            // Expects a non-null subtitle, since unlike the other two factories it has no null
            // check. Built-in subtitles take their id from SubtitleID formatted with "N";
            // third-party ones keep the provider's own ExternalId.
            var sd = new SubtitleDetails();
            sd.Provider = GetFromSubtitleProvider(subtitleProvider);

            if (sd.Provider == SubtitleProvider.Daldelia)
            {
                sd.ExternalId = subtitle.SubtitleID.ToString("N");
            }
            else
            {
                sd.ExternalId = subtitle.ExternalId;
            }

            sd.Title = subtitle.Title;
            sd.IMDb = Globals.TryGetImdbId(subtitle.IMDB);
            sd.Season = subtitle.Season;
            sd.Episode = subtitle.Episode;

            return sd;
        }

        #endregion

        #region Properties

        public string ExternalId { get; set; }

        public SubtitleProvider Provider { get; set; }

        public string Title { get; set; }

        public string IMDb { get; set; }

        public int? Season { get; set; }

        public int? Episode { get; set; }

        #endregion
    }
}
