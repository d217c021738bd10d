using System.Windows.Forms;

namespace Daldelia.Plugins.Core
{
    /// <summary>
    /// Plugin user control.
    /// </summary>
    public class PluginControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the PluginControl class.
        /// </summary>
        public PluginControl()
        {
        }

        /// <summary>
        /// Loads the plugin; this is called once per plugin when it is displayed; this method must not
        /// be called by the user.
        /// </summary>
        public virtual void LoadPlugin()
        { 
        }

        /// <summary>
        /// Shows the form in a loading state.
        /// </summary>
        protected void ShowLoader()
        {
            if (ParentForm != null)
            {
                ParentForm.Cursor = Cursors.WaitCursor;
            }
            // Disabling the control blocks input until HideLoader runs; each ShowLoader needs a
            // matching HideLoader, even when the work throws.
            this.Enabled = false;
        }

        /// <summary>
        /// Hides the loading state.
        /// </summary>
        protected void HideLoader()
        {
            this.Enabled = true;
            if (ParentForm != null)
            {
                // Resets to the default cursor, not to whatever cursor the form had before
                // ShowLoader.
                ParentForm.Cursor = Cursors.Default;
            }
        }
    }
}
