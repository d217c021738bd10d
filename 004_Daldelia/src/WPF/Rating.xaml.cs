/*
 * Draws a star rating from the Rate, Votes and ExternalId dependency properties each time the
 * control renders. DrawStars sets the images held in container. The control starts hidden and
 * becomes visible only once a Rate is present. It collapses when there is no external id and the
 * vote count is zero or less. The "rated by" label appears only when ExternalId is empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Daldelia.MyTypes;
using MyUtil   = Daldelia.MyUtility;


namespace Daldelia.WPF
{
    /// <summary>
    /// Rating control.
    /// </summary>
    public partial class Rating : UserControl
    {
        /// <summary>
        /// Rate.
        /// </summary>
        public static readonly DependencyProperty RateProperty = DependencyProperty.Register("Rate", typeof(object), typeof(Rating));
        /// <summary>
        /// Rate.
        /// </summary>
        public object Rate
        {
            get { return GetValue(RateProperty); }
            set { SetValue(RateProperty, value); }
        }

        /// <summary>
        /// Number of votes.
        /// </summary>
        public static readonly DependencyProperty VotesProperty = DependencyProperty.Register("Votes", typeof(object), typeof(Rating));
        /// <summary>
        /// Number of votes.
        /// </summary>
        public object Votes
        {
            get { return GetValue(VotesProperty); }
            set { SetValue(VotesProperty, value); }
        }

        /// <summary>
        /// External ID.
        /// </summary>
        public static readonly DependencyProperty ExternalIdProperty = DependencyProperty.Register("ExternalId", typeof(object), typeof(Rating));
        /// <summary>
        /// External ID.
        /// </summary>
        public object ExternalId
        {
            get { return GetValue(ExternalIdProperty); }
            set { SetValue(ExternalIdProperty, value); }
        }

        /// <summary>
        /// Default ctor.
        /// </summary>
        public Rating()
        {
            InitializeComponent();
            // Stays hidden until DrawStars finds a Rate to show.
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// On render.
        /// </summary>
        /// <param name="drawingContext">Drawing context.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            DrawStars();
        }

        /// <summary>
        /// Draws stars.
        /// </summary>
        private void DrawStars()
        {
            var id = ExternalId as string;
            if (string.IsNullOrWhiteSpace(id))
            {
                var votes = Votes;
                if (votes == null)
                    return;
                // Votes must hold a boxed int; any other boxed type makes this cast throw.
                int nVotes = (int)votes;
                if (nVotes <= 0)
                {
                    this.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                // For example, 1 gives "subtitle rated by 1 user" and 3 gives "subtitle rated by 3
                // users".
                lbl.Text = string.Format("subtitle rated by {0} user{1}", nVotes, nVotes == 1 ? string.Empty : "s");
                lbl.Visibility = System.Windows.Visibility.Visible;
            }
            else lbl.Visibility = System.Windows.Visibility.Collapsed;

            object oRate = Rate;
            if (oRate == null)
                return;
            this.Visibility = System.Windows.Visibility.Visible;
            // Rate must hold a boxed float; a boxed double or int makes this unboxing throw.
            float fRate = (float)oRate;
            // For example, 3.6 gives int_rate 3 and partial_rate 0.6; the increment makes int_rate
            // 4, so the loop fills children 1 to 3.
            int int_rate = Convert.ToInt32(Math.Floor(fRate));
            float partial_rate = fRate - int_rate;
            int_rate++;

            int i = 1;
            // Counting starts at index 1, so child 0 of container is never changed by this method.
            for (; i < int_rate; i++)
            {
                var img = container.Children[i] as Image;
                if (img != null)
                    img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ResourcesMetro/StarFull12.png"));
            }
            // A fraction of at least 0.5 fills one more slot: 0.5 to under 0.75 shows a half star,
            // and 0.75 or more shows a full star. Below 0.5 the slot is left for the empty-star
            // loop. For example, 3.6 puts a half star at index 4.
            if (partial_rate >= 0.5f)
            {
                var img = container.Children[i] as Image;
                if (img != null)
                {
                    i++;
                    if (partial_rate >= 0.75)
                        img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ResourcesMetro/StarFull12.png"));
                    else img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ResourcesMetro/StarHalf12.png"));
                }
            }
            // Every remaining slot is set to an empty star, stopping at the first child that is
            // not an Image.
            while (i < container.Children.Count)
            {
                var img = container.Children[i++] as Image;
                if (img == null)
                    break;
                img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/ResourcesMetro/StarEmpty12.png"));
            }            
        }
    }
}
