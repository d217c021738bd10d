/*
 * Displays an icon, a title and a description. Each property reads and writes the named child
 * element directly, so nothing is stored twice. Under the dark theme the text is white, and
 * IsDefault switches the title between bold and normal weight.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace Daldelia.WPF
{
    public partial class ContextItem : UserControl
    {
        #region Fields

        private bool _isDefault;

        #endregion

        #region Constructors

        public ContextItem()
        {
            InitializeComponent();

            if (Globals.IsDarkTheme)
            {
                Foreground = Brushes.White;
            }
        }

        #endregion

        #region Public Properties

        public string Text
        {
            get { return tbText.Text; }
            set { tbText.Text = value; }
        }

        public string Desc
        {
            get { return tbDesc.Text; }
            set { tbDesc.Text = value; }
        }

        public ImageSource Image
        {
            get { return imgIcon.Source; }
            set { imgIcon.Source = value; }
        }

        /// <summary>
        /// The flag is kept in _isDefault and the font weight is reapplied on every set. The getter
        /// returns the stored flag and does not read it back from the font.
        /// </summary>
        public bool IsDefault
        { 
            get { return _isDefault; }
            set 
            { 
                _isDefault = value;
                if (_isDefault)
                {
                    tbText.FontWeight = FontWeights.Bold;
                }
                else
                {
                    tbText.FontWeight = FontWeights.Normal;
                }
            }
        }
        #endregion
    }
}
