using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace Daldelia.WPF
{
    public class BaseTab : UserControl
    {
        private Grid _appbar = null;

        // Height of appbar.
        private const int APP_BAR_HEIGHT_SHOWN = 92;

        // Height of appbar if it's collapsed.
        private const int APP_BAR_HEIGHT_COLLAPSED = 60;

        public BaseTab()
        {
            // The main window clears this flag after the first OnDisplayed call, which applies
            // the appbar height.
            this.IsFirstTimeDisplayed = true;

            // If settings gets changed by cloud sync, check if appbar should be collapsed.
            Globals.Instance.Events.UserCloudSettingsLoaded += Events_UserCloudSettingsLoaded;
        }

        private void Events_UserCloudSettingsLoaded(object sender, EventArgs e)
        {
            // Dispatched so the appbar is touched only on its own thread, whichever thread raises
            // the event.
            this.Dispatcher.BeginInvoke(new Action(() => { this.InitAppBar(this.AppBar); }));
        }

        // Called on tab item selection change (Implementing tabs can call this in OnSelected).
        internal virtual void OnDisplayed()
        {
            if (this.IsFirstTimeDisplayed)
                this.InitAppBar(this.AppBar);
        }

        // Seems to be the only way to check tab selection change :-/.
        internal Boolean IsFirstTimeDisplayed
        {
            get;
            set;
        }

        // Get appbar element in current control.
        protected Grid AppBar
        {
            get
            {
                // A successful lookup is cached. A null result is looked up again on each access.
                if (this._appbar == null)
                    this._appbar = (this.FindName("appbar") as Grid);

                return this._appbar;
            }
        }

        private void InitAppBar(Grid appBar)
        {
            if (appBar == null)
                return;

            var height = 0;
            if (Daldelia.MyUtility.SettingsProvider.Properties.CollapsedAppBar)
                height = APP_BAR_HEIGHT_COLLAPSED;
            else
                height = APP_BAR_HEIGHT_SHOWN;

            // The height is applied asynchronously, after this method returns.
            this.Dispatcher.BeginInvoke(new Action(() => { appBar.Height = height; }));
        }

        // Called when appbar background is clicked (used for collapsing appbar).
        protected void appbar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (this.AppBar == null)
                return;

            var newHeight = 0.0d;
            Boolean collapsed;

            // NaN (no height set) counts as shown, so the first click collapses the bar. Rounding
            // makes 91.6 count as 92. Any other height, such as 60 or a value mid-animation,
            // expands the bar.
            if (Double.IsNaN(this.AppBar.Height) || Convert.ToInt32(this.AppBar.Height) == APP_BAR_HEIGHT_SHOWN)
            {
                newHeight = APP_BAR_HEIGHT_COLLAPSED;
                collapsed = true;
            }
            else
            {
                newHeight = APP_BAR_HEIGHT_SHOWN;
                collapsed = false;
            }

            // Saves to the cloud only when the stored value actually changes.
            if (Daldelia.MyUtility.SettingsProvider.Properties.CollapsedAppBar != collapsed)
            {
                Daldelia.MyUtility.SettingsProvider.Properties.CollapsedAppBar = collapsed;
                Daldelia.MyUtility.SettingsProvider.SaveCloudAsync("BaseTab.appbar_MouseDown");
            }

            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation()
            {
                To = newHeight,
                Duration = TimeSpan.FromMilliseconds(100)
            };

            System.Windows.Media.Animation.Storyboard.SetTarget(animation, this.AppBar);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath(FrameworkElement.HeightProperty));

            var storyBoard = new System.Windows.Media.Animation.Storyboard();
            storyBoard.Children.Add(animation);
            storyBoard.Begin();
        }
    }
}
