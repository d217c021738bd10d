// Stand-in for the MahApps.Metro controls that the WPF program (004) uses: the package is not served here.
// Only the members the program calls, each doing its work with plain WPF.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>A thin progress bar.</summary>
    public class MetroProgressBar : ProgressBar
    {
    }

    /// <summary>
    /// This stub has only two transitions, while MahApps's TransitionType offers more, such as
    /// Left, Right, Up and Down.
    /// </summary>
    public enum TransitionType { Default, LeftReplace }

    /// <summary>A content control that animates the content it is given.</summary>
    public class TransitioningContentControl : ContentControl
    {
        public static readonly DependencyProperty TransitionProperty = DependencyProperty.Register(
            "Transition", typeof(TransitionType), typeof(TransitioningContentControl), new PropertyMetadata(TransitionType.Default));

        public TransitionType Transition
        {
            get { return (TransitionType)GetValue(TransitionProperty); }
            set { SetValue(TransitionProperty, value); }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent == null)
                return;
            var translate = new TranslateTransform();
            RenderTransform = translate;
            var duration = new Duration(TimeSpan.FromMilliseconds(300));
            // LeftReplace slides the new content in from the right edge; Default fades it in.
            if (Transition == TransitionType.LeftReplace)
                translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(ActualWidth, 0, duration));
            else
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration));
        }
    }

    /// <summary>A busy indicator: visible and spinning while IsActive.</summary>
    public class ProgressRing : ProgressBar
    {
        /// <summary>
        /// IsActive defaults to false here, so a ring that is never set starts collapsed. MahApps's
        /// ProgressRing defaults IsActive to true.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing), new PropertyMetadata(false, (d, e) => ((ProgressRing)d).Update()));

        /// <summary>
        /// It is drawn as an indeterminate horizontal bar, not the ring of dots that MahApps draws.
        /// </summary>
        public ProgressRing()
        {
            IsIndeterminate = true;
            Width = 60;
            Height = 8;
            Update();
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private void Update()
        {
            Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The attached watermark: a grey hint drawn in an empty text box.</summary>
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(string), typeof(TextBoxHelper), new PropertyMetadata(null, OnWatermarkChanged));

        public static string GetWatermark(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, string value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            if (textBox == null)
                return;
            textBox.TextChanged -= TextBox_TextChanged;
            textBox.TextChanged += TextBox_TextChanged;
            ShowWatermark(textBox);
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowWatermark((TextBox)sender);
        }

        private static void ShowWatermark(TextBox textBox)
        {
            var text = GetWatermark(textBox);
            if (string.IsNullOrEmpty(textBox.Text) && !string.IsNullOrEmpty(text))
            {
                var hint = new TextBlock { Text = text, Foreground = Brushes.Gray, Margin = new Thickness(2, 0, 0, 0) };
                textBox.Background = new VisualBrush(hint) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left };
            }
            else
            {
                textBox.ClearValue(Control.BackgroundProperty);
            }
        }
    }
}
