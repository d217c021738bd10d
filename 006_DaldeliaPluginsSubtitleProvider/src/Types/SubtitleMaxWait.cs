/*
 * Search filter carrying a maximum wait time in milliseconds rather than a search term.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class SubtitleMaxWait : SearchFilter
    {
        /// Max wait amount in miliseconds
        public SubtitleMaxWait(int miliseconds)
        {
            Miliseconds = miliseconds;
        }

        public int Miliseconds { get; private set; }

        /// <summary>
        /// Any format yields an empty string, so this filter contributes no text when formatted.
        /// </summary>
        public override string ToString(string format)
        {
            return string.Empty;
        }
    }
}
