using System;
using System.Windows;
using System.Windows.Controls;

namespace Daldelia.WPF
{
    public class BaseSettings : UserControl
    {
        /// <summary>
        /// Both base implementations reset IsChanged. The setter is private, so an override that
        /// skips base leaves the flag as it was.
        /// </summary>
        public virtual Boolean LoadSettings(out String error)
        {
            error = null;
            this.IsChanged = false;
            return true;
        }

        public virtual Boolean SaveSettings(Boolean quietMode, out String error)
        {
            error = null;
            this.IsChanged = false;
            return true;
        }

        // Retrieves if settings were changed by the user.
        public Boolean IsChanged
        {
            get;
            private set;
        }

        // Raised when settings are changed by user.
        public event EventHandler<EventArgs> SettingsChangedByUser;

        public virtual void OnSettingsChangedByUser()
        {
            this.IsChanged = true;
            // The event is raised with null EventArgs, so handlers must not read e.
            if (this.SettingsChangedByUser != null)
                this.SettingsChangedByUser(this, null);
        }

        // Called when settings page is displayed first time.
        // Default implementation does nothing.
        public virtual void OnFirstTimeDisplayed()
        {
        }
    }
}
