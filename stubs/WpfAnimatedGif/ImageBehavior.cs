// Stand-in for WpfAnimatedGif (not served here): only ImageBehavior.SetAnimatedSource, which the WPF program (004)
// calls for GIF adverts. It decodes the GIF's frames and plays them on the Image with each frame's own delay.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static void SetAnimatedSource(Image image, ImageSource value)
        {
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = value;
            var decoder = CreateDecoder(value as BitmapImage);
            if (decoder == null || decoder.Frames.Count < 2)
                return;

            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var time = TimeSpan.Zero;
            foreach (var frame in decoder.Frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                time += GetDelay(frame);
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        private static GifBitmapDecoder CreateDecoder(BitmapImage bitmap)
        {
            if (bitmap == null)
                return null;
            if (bitmap.StreamSource != null)
            {
                bitmap.StreamSource.Position = 0;
                return new GifBitmapDecoder(bitmap.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }
            return bitmap.UriSource == null ? null
                : new GifBitmapDecoder(bitmap.UriSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        /// <summary>The frame's delay from its graphic control extension (in 1/100 s), 100 ms when it has none.</summary>
        private static TimeSpan GetDelay(BitmapFrame frame)
        {
            var metadata = frame.Metadata as BitmapMetadata;
            var delay = metadata == null ? null : metadata.GetQuery("/grctlext/Delay") as ushort?;
            return TimeSpan.FromMilliseconds(delay.HasValue && delay.Value > 0 ? delay.Value * 10 : 100);
        }
    }
}
