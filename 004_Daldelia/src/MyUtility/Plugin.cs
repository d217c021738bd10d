using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Daldelia.MyTypes;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Plugins.SubtitleProvider.Types;
using Daldelia.Types;
using Daldelia.WPF;
using static Daldelia.Controls.SuperListItem;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// Searches and downloads through the subtitle-provider plug-ins.
    /// </summary>
    internal static class Plugin
    {
        internal enum DownloadResult { Success, EmptyDownloadId }

        /// <summary>Thrown when the user stops a plug-in's action.</summary>
        internal class ActionCanceledByUser : Exception
        {
        }

        /// <summary>The file the provider holds under the subtitle's external id; EmptyDownloadId and null without an id.</summary>
        internal static byte[] DownloadSubtitleById(SubtitleDownloaderBase.Action action, ISubtitleProvider provider, Subtitle subtitle, out DownloadResult result)
        {
            if (subtitle == null || string.IsNullOrWhiteSpace(subtitle.ExternalId))
            {
                result = DownloadResult.EmptyDownloadId;
                return null;
            }
            result = DownloadResult.Success;
            return provider.DownloadById(subtitle.ExternalId);
        }

        /// <summary>Tells the user that the provider needs an account that is missing or refused.</summary>
        internal static void HandleInvalidOrNoCredentials(ISubtitleProvider provider, SubtitleDownloaderBase.Action action)
        {
            DialogMessage.ShowError(provider.ShortName,
                Globals.Instance.TranslationManager.GetText("Plugin_MsgBox_CredentialsRequired", "{0} refused the {1}: it needs a valid account."),
                provider.ShortName, action == SubtitleDownloaderBase.Action.Play ? "play" : "download");
        }
    

        /// <summary>The providers' language of the same name (the two enums share their names); Invalid when there is none.</summary>
        internal static Language ToProviderLanguage(SubtitleLanguage language)
        {
            Language result;
            return Enum.TryParse(language.ToString(), out result) && Enum.IsDefined(typeof(Language), result) ? result : Language.Invalid;
        }

        /// <summary>The subtitle language of the same name; Unknown for a provider's Invalid.</summary>
        internal static SubtitleLanguage ToSubtitleLanguage(Language language)
        {
            SubtitleLanguage result;
            return Enum.TryParse(language.ToString(), out result) && Enum.IsDefined(typeof(SubtitleLanguage), result) ? result : SubtitleLanguage.Unknown;
        }

        /// <summary>
        /// The filters of a third-party search: the user's languages, the year, season and episode the form holds as
        /// numbers, the IMDb id, the video and the wait (ms).
        /// </summary>
        internal static SearchFilter[] GetSearchFilter(SubtitleLanguage[] languages, string year, string season, string episode, string imdb, string videoPath, int timeout)
        {
            var filter = languages.Select(language => (SearchFilter)new SearchFilterLanguage(ToProviderLanguage(language))).ToList();
            int number;
            short shortNumber;
            if (int.TryParse(year, out number))
                filter.Add(new SearchFilterYear(number));
            if (short.TryParse(season, out shortNumber))
                filter.Add(new SearchFilterSeason(shortNumber));
            if (int.TryParse(episode, out number))
                filter.Add(new SearchFilterEpisode(number));
            if (!string.IsNullOrWhiteSpace(imdb))
                filter.Add(new SearchFilterImdb(imdb));
            if (!string.IsNullOrWhiteSpace(videoPath))
                filter.Add(new SearchFilterVideo(videoPath));
            filter.Add(new SubtitleMaxWait(timeout));
            return filter.ToArray();
        }

        /// <summary>
        /// Searches the plug-ins at once, each on its own instance, which is the one that later downloads what it found.
        /// The results come in the plug-ins' order; a plug-in not done within the timeout or before the cancel adds none.
        /// </summary>
        internal static async Task<List<Data>> SearchAsync(Type[] plugins, string title, SearchFilter[] filter, VideoSearchContext context, int timeout, CancellationToken token)
        {
            var searches = plugins.Select(type => Task.Run(() => Search(type, title, filter, context))).ToArray();
            await Task.WhenAny(Task.WhenAll(searches), Task.Delay(timeout, token)).ConfigureAwait(false);
            return searches.Where(search => search.Status == TaskStatus.RanToCompletion).SelectMany(search => search.Result).ToList();
        }

        private static Data[] Search(Type type, string title, SearchFilter[] filter, VideoSearchContext context)
        {
            try
            {
                var provider = (ISubtitleProvider)type.Assembly.CreateInstance(type.FullName);
                string error;
                var found = provider.Search(title, filter, out error) ?? new SubtitleBasicInfo[0];
                if (error != null)
                    Globals.Log.WriteDebug("Plugin {0}: {1}", type.Name, error);
                return found.Where(subtitle => subtitle != null && subtitle.IsIdSet).Select(subtitle => ToListItem(provider, subtitle, context)).ToArray();
            }
            catch (Exception ex)
            {
                Globals.Log.WriteException(string.Format("Plugin.Search ({0})", type.Name), ex);
                return new Data[0];
            }
        }

        /// <summary>A provider's subtitle as a result of the search page, ExternalId being the provider's id.</summary>
        internal static Data ToListItem(ISubtitleProvider provider, SubtitleBasicInfo found, VideoSearchContext context)
        {
            var info = found as SubtitleInfo ?? new SubtitleInfo { Id = found.Id, Title = found.Title, Language = found.Language };
            var subtitle = new Subtitle
            {
                ExternalId = info.Id,
                Title = info.Title,
                Language = ToSubtitleLanguage(info.Language),
                IMDB = info.Imdb,
                Year = info.IsYearSet ? info.Year : (int?)null,
                Season = info.IsSeasonSet ? (byte?)info.Season : null,
                Episode = info.IsSeasonSet && info.IsEpisodeSet ? info.Episode : (int?)null,
                NumberOfDiscs = info.MediaCount,
                Publisher = info.Publisher,
                Created = info.IsPublishDateSet ? info.PublishDate : DateTime.MinValue,
                Downloads = info.Downloads ?? 0,
                Rate = info.Rating ?? 0,
                Releases = (info.Releases ?? (info.IsReleaseSet ? new[] { info.Release } : new string[0])).Select(name => new Release { Name = name }).ToArray()
            };
            var releases = subtitle.Releases.Select(ReleaseToUIReleaseInfo2).Where(release => release != null).ToArray();
            if (releases.Length == 0)
                releases = new[] { new UIReleaseInfo(Globals.Instance.TranslationManager.GetTextNoReleaseInfo()) };
            return new Data(subtitle, releases, provider, context) { Rate = info.Rating };
        }

        /// <summary>The service's scores of the video's third-party subtitles (GetSubtitleScores): rate, downloads, linked.</summary>
        internal static void ApplyScores(IEnumerable<Data> results, Dictionary<string, SubScore> scores)
        {
            if (scores == null)
                return;
            foreach (var data in results)
            {
                SubScore score;
                if (!scores.TryGetValue(SubScore.Key(data.SubtitleProvider.Provider, data.Subtitle.ExternalId), out score))
                    continue;
                data.Rate = score.Rate ?? data.Rate;
                data.Downloads = score.Downloads;
                data.Subtitle.IsLinked = score.IsSync;
            }
        }
    }
}
