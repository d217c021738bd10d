/*
 * Lets the user pick which subtitle languages to show. On show it sets the caller's Title or a
 * translated default, the header text and OK/Cancel buttons, then binds the languages control. OK
 * validates the selection, stores it in settings, starts a cloud save, raises the
 * languages-changed event, closes the dialogs and then runs OnOkClick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Daldelia.MyUtility;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;

namespace Daldelia.WPF
{
    public partial class DialogFilter : BaseInlineWindow
    {
        /// <summary>
        /// Optional callback; it runs only after the selection is saved and the dialogs are closed.
        /// </summary>
        internal Action OnOkClick = null;
        internal string Title { get; set; }

        public DialogFilter()
        {
            this.InitializeComponent();
        }

        #region Events

        internal override void OnDialogShown()
        {
            base.OnDialogShown();

            if (String.IsNullOrWhiteSpace(this.Title))
                this.SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_SubtitleLanguages_Title", "filter languages"));
            else
                this.SetTitle(this.Title);

            Globals.Instance.TranslationManager.SetText(this.Dialog_SubtitleLanguages_Header, "Select which subtitle languages should Daldelia show you:");
            this.SetupButtonsOkCancel();

            languages.Bind();
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            // Check if languages are OK (not empty).
            SubtitleLanguage[] languages;
            String msg;
            // When validation fails, the method returns without closing, so the dialog stays open.
            if (!this.languages.CanContinue(out languages, out msg))
                return;

            // Save settings.
            SettingsProvider.Properties.UserSubtitleLanguages = languages;
            SettingsProvider.SaveCloudAsync("DialogFilter.OnBtn1Click");
            Globals.Instance.Events.OnUserSubtitleLanguagesChanged();
            this.CloseAll();

            if (this.OnOkClick != null)
                this.OnOkClick();
        }

        internal override void OnBtn2Click()
        {
            base.OnBtn2Click();

            this.CloseAll();
        }

        #endregion
    }
}
