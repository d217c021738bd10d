/*
 * Data for the translation editor. TransDetails holds one translatable entry and raises change
 * events, so bound UI refreshes its display text and colour when Translation changes. The other
 * public members carry JsonIgnore, leaving Key and Translation for JSON. TransUserDetails and
 * UiTranslation are small holders, the latter with a key fixed at construction.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Windows.Media;

namespace Daldelia.MyTypes
{
    public class TransDetails : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(String name)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Fields
        private String _translation;
        #endregion

        #region Constructors
        #endregion
    
        #region Methods
        #endregion

        #region Properties
        [JsonIgnore]
        public int Id { get; set; }

        public String Key { get; set; }

        [JsonIgnore]
        public String Username { get; set; }
        
        public String Translation
        {
            get { return _translation; }
            set
            {
                _translation = value;
                // Only the dependent properties are announced; no event is raised for
                // "Translation" itself, so a binding on it is not refreshed by this setter.
                OnPropertyChanged("TranslationEditorDisplay");
                OnPropertyChanged("BackgroundColor");
            }
        }

        [JsonIgnore]
        public String TranslationEditorDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_translation))
                {
                    return "untranslated (please click here and then edit text in editor below)";
                }

                return _translation;
            }
        }

        [JsonIgnore]
        public String TranslationOriginal { get; set; }

        [JsonIgnore]
        public String TranslationEn { get; set; }
        
        [JsonIgnore]
        public DateTime? Submitted { get; set; }

        [JsonIgnore]
        public Brush BackgroundColor 
        { 
            get
            {
                if (String.IsNullOrWhiteSpace(Translation))
                    return Brushes.LightCoral;

                if (Translation != TranslationOriginal)
                    return Brushes.LightBlue;

                return Brushes.LightGreen;
            } 
        }
        
        [JsonIgnore]
        internal string LanguageCode { get; set; }

        #endregion
    }


    public class TransUserDetails
    {
        public string ContactEmail { get; set; }
    }

    public class UiTranslation
    {
        public UiTranslation(string key, string text)
        {
            Key = key;
            Text = text;
        }

        public string Key { get; private set; }
        
        public string Text { get; set; }
    }
}
