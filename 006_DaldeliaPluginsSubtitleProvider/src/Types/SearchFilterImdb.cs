/*
 * Search filter carrying an IMDb identifier; both string conversions return the stored ID exactly
 * as passed to the constructor.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class SearchFilterImdb : SearchFilter
    {
        public SearchFilterImdb(string imdbId)
        {
            Id = imdbId;
        }

        public string Id { get; private set; }

        public override string ToString()
        {
            return Id;
        }

        /// <summary>
        /// The format argument is ignored, so every format yields the same ID text.
        /// </summary>
        public override string ToString(string format)
        {
            return Id;
        }
    }
}
