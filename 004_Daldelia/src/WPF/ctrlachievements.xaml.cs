/*
 * Achievement panel showing birthday trophies by account age plus publisher and donator trophies.
 * Callers set UserAge, IsPublisher and IsDonator, then call UpdateUi, which recomputes every
 * birthday trophy's visibility and enabled state from those properties; Reset zeroes them and
 * redraws. Clicking the donator trophy opens the premium purchase page, and clicking the publisher
 * trophy switches the main form to the publish view.
 */
namespace Daldelia.WPF
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Daldelia.MyUtility;

    /// <summary>
    /// Interaction logic for CtrlAchievements.xaml
    /// </summary>
    public partial class CtrlAchievements : UserControl
    {
        public CtrlAchievements()
        {
            InitializeComponent();
        }

        public void Reset()
        {
            this.UserAge = 0;
            this.IsPublisher = false;
            this.IsDonator = false;
            this.UpdateUi();
        }

        public void UpdateUi()
        {
            // Array position is the age: entries 0 to 5 are yearly trophies and entry 6 is the
            // veteran trophy.
            var birthdayTrophies = new FrameworkElement[] 
                {
                    this.trophyBirthday0,
                    this.trophyBirthday1,
                    this.trophyBirthday2,
                    this.trophyBirthday3,
                    this.trophyBirthday4,
                    this.trophyBirthday5,
                    this.trophyVeteran
                };

            // Everything is hidden and re-enabled first so state from a previous UpdateUi call
            // does not remain.
            foreach (var uiElement in birthdayTrophies)
            {
                uiElement.Visibility = Visibility.Collapsed;
                uiElement.IsEnabled = true;
            }

            var index = this.UserAge;
            const int veteranIndex = 6;
            // Negative ages clamp to 0, and ages of 7 or more clamp to 6, so any age of 6 or more
            // shows the veteran trophies.
            if (index < 0) index = 0;
            if (index >= birthdayTrophies.Length) index = veteranIndex;

            var achieved = birthdayTrophies[index];
            birthdayTrophies[index].Visibility = Visibility.Visible;

            // next trophy
            if (index < veteranIndex) {
                // For age 2, trophy 2 is shown and trophy 3 appears greyed; for age 5, the veteran
                // trophy appears but stays enabled, since greying applies only below index 5.
                birthdayTrophies[index + 1].Visibility = Visibility.Visible;
                // grey it because user can't achieved it yet
                if (index < veteranIndex - 1)
                {
                    birthdayTrophies[index + 1].IsEnabled = false;
                    TrySetDisabledColorOfTextBlock(birthdayTrophies[index + 1]);
                }
            }
            // put last 2 veteran trophies if user is veteran
            else if (index == veteranIndex) {
                // For a veteran, trophies 5 and 6 are both shown, and trophy 5 becomes the one
                // whose margin is zeroed.
                birthdayTrophies[index - 1].Visibility = Visibility.Visible;
                achieved = birthdayTrophies[index - 1]; // use the last available birthday trophy in case of veteran
            }

            if (achieved != null) 
                achieved.Margin = new Thickness(0);

            if (!this.IsPublisher)
                TrySetDisabledColorOfTextBlock(this.trophyPublisher);

            // The publisher image's enabled state follows the flag directly, independent of the
            // text greying above.
            this.imgPublisher.IsEnabled = this.IsPublisher;

            if (!this.IsDonator)
                TrySetDisabledColorOfTextBlock(this.trophyDonator);

            this.imgDonator.IsEnabled = this.IsDonator;
        }

        private static void TrySetDisabledColorOfTextBlock(FrameworkElement sp)
        {
        }

        public int UserAge { get; set; }

        public bool IsPublisher { get; set; }

        public bool IsDonator { get; set; }

        private void trophyDonator_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The purchase link is built from the premium page's relative URL and the current
            // username.
            Browser.OpenUrl(Main.GetPurchaseLink(Globals.GetDaldeliaRelativeUrl("premium"), Globals.Username));
        }

        private void trophyPublisher_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Globals.MainForm.ShowPublish();
        }
    }
}
