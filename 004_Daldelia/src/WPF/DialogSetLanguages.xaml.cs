/*
 * Has the user choose preferred subtitle languages in the languages control, stores the choice in
 * the settings and starts a cloud save before closing.
 */
using System.Windows;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for DialogSetLanguages.xaml
	/// </summary>
	public partial class DialogSetLanguages : BaseInlineWindow
	{
		public DialogSetLanguages()
		{
			InitializeComponent();
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			this.SetTitle("please select your preferred subtitle languages", null, true);
			SetupButtonsOk();
			languages.Bind();
		}

		internal override void OnBtn1Click()
		{
			Daldelia.Types.SubtitleLanguage[] lang;
			string error;
			// If the control refuses, the dialog stays open and the settings are not changed.
			if (!languages.CanContinue(out lang, out error)) return;
			SettingsProvider.Properties.UserSubtitleLanguages = lang;
			// The dialog closes without waiting for this save.
			SettingsProvider.SaveCloudAsync("DialogSetLanguages.OnBtn2Click");
			CloseAll();
		}
	}
}
