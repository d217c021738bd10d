/*
 * Describes one language by code, native name and English name, and derives UI text from them.
 * Both display strings start with the English name and add the native name only when it differs.
 * They are built on first read and then cached. The editor variant also appends CompletionRate as
 * a percentage, and FontWeight turns bold once that rate is above zero. CreateDefault gives
 * English, whose two names match, so its display names are just "English".
 */
using System;
using System.Text;
using System.Windows;
using Daldelia.MyUtility;

namespace Daldelia.MyTypes
{
    public class LanguageDetails
    {
        #region Nested Types
        #endregion

        #region Fields

        /// <summary>
        /// Internal so other code in the assembly can compare against the default code; the two
        /// name fields stay private to CreateDefault.
        /// </summary>
        internal static string DEFAULT_LANGUAGE_CODE = "en";
        private static string DEFAULT_LANGUAGE_NATIVE_NAME = "English";
        private static string DEFAULT_LANGUAGE_ENGLISH_NAME = "English";

        private string _myDisplayName;
        private string _editorDisplayName;

        #endregion

        #region Constructors

        public LanguageDetails(string code, string nativeName, string englishName)
        {
            Code = code;
            NativeName = nativeName;
            EnglishName = englishName;

            // Every instance starts supported; the setter is private, so only code in this class
            // could change that.
            IsSupported = true;
        }

        internal static LanguageDetails CreateDefault()
        {
            return new LanguageDetails(DEFAULT_LANGUAGE_CODE, DEFAULT_LANGUAGE_NATIVE_NAME, DEFAULT_LANGUAGE_ENGLISH_NAME);
        }

        #endregion
    
        #region Methods
        #endregion

        #region Properties

        public Boolean IsSupported { get; private set; }

        public String Code { get; private set; }

        public String NativeName { get; private set; }

        public String EnglishName { get; private set; }

        public String MyDisplayName
        {
            get
            {
                if (_myDisplayName == null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(EnglishName);
                    if (EnglishName != NativeName)
                    {
                        sb.AppendFormat(" / {0}", NativeName);
                    }

                    _myDisplayName = sb.ToString();
                }

                return _myDisplayName;
            }
        }

        public String EditorDisplayName
        {
            get
            {
                if (_editorDisplayName == null)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(EnglishName);
                    if (EnglishName != NativeName)
                    {
                        sb.AppendFormat(" / {0}", NativeName);
                    }

                    // The text is cached on first read, so a CompletionRate set afterwards does
                    // not appear. Example: German / Deutsch with rate 87.5 gives "German / Deutsch
                    // (87.50% completed)". The value is printed as it is, so it must already be a
                    // percentage; a null or negative rate adds nothing.
                    if (CompletionRate.HasValue && CompletionRate.Value >= 0)
                    {
                        sb.AppendFormat(" ({0:0.00}% completed)", CompletionRate.Value);
                    }

                    _editorDisplayName = sb.ToString();
                }

                return _editorDisplayName;
            }
        }

        public Double? CompletionRate { get; set; }

        public FontWeight FontWeight
        {
            get
            {
                // Null, zero or negative rates all give Regular; any positive rate, even 0.01,
                // gives Bold.
                if (CompletionRate != null && CompletionRate.Value > 0)
                {
                    return FontWeights.Bold;
                }

                return FontWeights.Regular;
            }
        }

        #endregion
    }
}
