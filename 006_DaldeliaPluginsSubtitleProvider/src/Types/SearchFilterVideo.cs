/*
 * Search filter wrapping a video file path; every string conversion returns that path unchanged,
 * with no normalisation or validation.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class SearchFilterVideo : SearchFilter
    {
        public SearchFilterVideo(string videoPath)
        {
            VideoPath = videoPath;
        }

        public string VideoPath { get; private set; }

        public override string ToString()
        {
            return VideoPath;
        }

        /// <summary>
        /// The format argument is not used; the result always equals what the parameterless
        /// ToString returns.
        /// </summary>
        public override string ToString(string format)
        {
            return VideoPath;
        }
    }
}
