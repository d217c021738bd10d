using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Daldelia.MyUtility
{
    /// <summary>
    /// An image shown in grey while it is disabled (a trophy not yet earned).
    /// </summary>
    public class AutoGreyableImage : Image
    {
        private ImageSource _colorSource;

        public AutoGreyableImage()
        {
            IsEnabledChanged += (sender, e) => UpdateSource();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == SourceProperty && !ReferenceEquals(e.NewValue, GreySource))
            {
                _colorSource = e.NewValue as ImageSource;
                UpdateSource();
            }
        }

        private ImageSource GreySource { get; set; }

        private void UpdateSource()
        {
            var bitmap = _colorSource as BitmapSource;
            if (IsEnabled || bitmap == null)
            {
                if (!ReferenceEquals(Source, _colorSource))
                    Source = _colorSource;
                OpacityMask = null;
                return;
            }
            // The grey copy loses the alpha channel; the colour image as opacity mask keeps the transparent parts.
            GreySource = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
            Source = GreySource;
            OpacityMask = new ImageBrush(bitmap);
        }
    }
}
