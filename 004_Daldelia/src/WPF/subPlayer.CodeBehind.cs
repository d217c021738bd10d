/*
 * Shows subtitle text in a topmost window stretched across the work area. Loaded captures the work
 * area and scales the font and outline to it. Each later text size change moves the window so the
 * text sits on the work area's bottom edge.
 */
namespace Daldelia.WPF
{
    using System;
    using System.Windows;

    using Daldelia.Controls;


    public partial class SubPlayer : Window
    {
        /// <summary>
        /// Stays null until Loaded, so size changes before that are ignored.
        /// </summary>
        private Rect? _workArea;

        public SubPlayer()
        {
            InitializeComponent();

            this.Topmost = true;
            this.ShowInTaskbar = true;

            tbText.TextSizeChanged += new EventHandler(TbText_TextSizeChanged);

            this.Loaded += new RoutedEventHandler(SubPlayer_Loaded);
        }

        private void SubPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            _workArea = SystemParameters.WorkArea;

            this.Left = 0;
            this.Width = _workArea.Value.Right;

            // For example, a work area 1040 pixels high gives font size 52 and stroke 3.25. Below
            // 320 pixels the stroke is clamped to 1.
            tbText.FontSize = _workArea.Value.Height / 20;
            double weight = tbText.FontSize / 16;
            if (weight < 1)
            {
                weight = 1;
            }
            tbText.StrokeThickness = weight;
            tbText.Text = "Here goes subtitle";
        }

        private void TbText_TextSizeChanged(object sender, EventArgs e)
        {
            if (_workArea != null)
            {
                double height = tbText.TextSize.Height;
                // A font change through SubFontSize also resizes the text, so this keeps the
                // window bottom-aligned.
                this.Top = _workArea.Value.Bottom - height;
            }
        }


        public double SubFontSize
        {
            get
            {
                return tbText.FontSize;
            }
            set
            {
                tbText.FontSize = value;
            }
        }
    }
}
