/*
 * Minimum description of a found subtitle. Language starts as Language.Unknown, so IsLanguageSet
 * stays false until a language is assigned. AreMandatoryFieldsSet needs a non-empty Id and Title
 * and a known language.
 */
namespace Daldelia.Plugins.SubtitleProvider.Types
{
    public class SubtitleBasicInfo
    {
        public SubtitleBasicInfo()
        {
            Language = Language.Unknown;
        }

        public string Id
        {
            get;
            set;
        }

        public bool IsIdSet
        {
            get
            {
                return !string.IsNullOrEmpty(Id);
            }
        }

        public string Title
        {
            get;
            set;
        }

        public bool IsTitleSet
        {
            get
            {
                return !string.IsNullOrEmpty(Title);
            }
        }

        public Language Language
        {
            get;
            set;
        }

        public bool IsLanguageSet
        {
            get
            {
                return Language != Language.Unknown;
            }
        }

        /// <summary>
        /// A null or empty string counts as unset for both Id and Title.
        /// </summary>
        public bool AreMandatoryFieldsSet
        {
            get
            {
                return IsIdSet && IsTitleSet && IsLanguageSet;
            }
        }
    }
}
