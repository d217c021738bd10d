/*
 * Plain holder pairing a language value with its local language name; no logic.
 */
namespace Daldelia.MyTypes
{
    internal class LanguageResources
    {
        #region Properties

        public string Language { get; set; }

        public string LocalLanguageName { get; set; }

        #endregion
    }
}
