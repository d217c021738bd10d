/*
 * Shows a "change language" dialog with OK and Cancel buttons; either button, Enter or Escape
 * simply closes all dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.WPF
{
    public partial class DialogChangeLanguage : BaseInlineWindow
    {
        public DialogChangeLanguage()
        {
            this.InitializeComponent();
        }

        #region Events

        internal override void OnDialogShown()
        {
            // Base runs first so the buttons are found before SetupButtonsOkCancel labels them.
            base.OnDialogShown();

            this.SetTitle("change language");
            this.SetupButtonsOkCancel();
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            this.CloseAll();
        }

        internal override void OnBtn2Click()
        {
            base.OnBtn2Click();

            this.CloseAll();
        }

        /// <summary>
        /// Escape maps to Cancel and Enter maps to OK; returning true marks the key as handled.
        /// </summary>
        internal override Boolean OnMessageReceive(InlineWindowTemplate.DialogMessage message)
        {
            if (message == InlineWindowTemplate.DialogMessage.KeyEscape)
            {
                this.OnBtn2Click();
                return true;
            }
            else if (message == InlineWindowTemplate.DialogMessage.KeyEnter)
            {
                this.OnBtn1Click();
                return true;
            }

            return false;
        }

        #endregion
    }
}
