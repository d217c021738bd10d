/*
 * Draws an animated snowflake from four stroked shapes (v, h, bltr and tlbr), whose brush and
 * thickness are set together through Color and Thickness. On Loaded the control copies its Width
 * and Height to its inner elements and starts the "sb" storyboard after BeginTime1. The control
 * becomes visible when that storyboard's clock turns active.
 */
namespace Daldelia.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;


    public partial class Snowflake : UserControl
    {
        public Snowflake()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(Snowflake_Loaded);
        }


        /// <summary>
        /// Delay before the storyboard starts. It is read once in the Loaded handler, so it must be
        /// set before the control loads.
        /// </summary>
        public TimeSpan BeginTime1
        {
            get;
            set;
        }

        public Brush Color
        {
            get
            {
                // Reads only v; the setter keeps all four shapes in step.
                return v.Stroke;
            }
            set
            {
                v.Stroke = value;
                h.Stroke = value;
                bltr.Stroke = value;
                tlbr.Stroke = value;
            }
        }

        public double Thickness
        {
            get
            {
                return v.StrokeThickness;
            }
            set
            {
                v.StrokeThickness = value;
                h.StrokeThickness = value;
                bltr.StrokeThickness = value;
                tlbr.StrokeThickness = value;
            }
        }


        private void Snowflake_Loaded(object sender, RoutedEventArgs e)
        {
            // The inner elements take the explicitly set Width and Height, not the rendered size.
            cSnowflake.Width = Width;
            cSnowflake.Height = Height;

            snowflake.Width = Width;
            snowflake.Height = Height;

            Storyboard storyboard = FindResource("sb") as Storyboard;
            if (storyboard != null)
            {
                storyboard.BeginTime = BeginTime1;
                storyboard.Begin();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // For example, Width 40 gives side 10 and dia = sqrt(100 + 100) ≈ 14.14, so bltr and
            // tlbr become squares of about 28.28.
            double side = this.Width / 4.0;
            double squareSide = side * side;
            double dia = Math.Sqrt(squareSide + squareSide);

            bltr.Width = dia * 2;
            bltr.Height = bltr.Width;

            tlbr.Width = bltr.Width;
            tlbr.Height = tlbr.Width;
        }

        private void sb_CurrentStateInvalidated(object sender, EventArgs e)
        {
            var clock = sender as Clock;
            if (clock != null && clock.CurrentState == ClockState.Active)
            {
                Visibility = Visibility.Visible;
            }
        }
    }
}
