/*
 * Has the user pick a video player in the videoPlayer control. OK checks that a player is
 * selected, closes the dialogs, saves the control's settings and then the settings store, and
 * raises the settings-changed event and VideoPlayerSet. Cancel only closes. HideNotSelected is
 * copied to the control when the dialog is shown, so it must be set before that.
 */
using System;
using System.Windows;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for DialogVideoApp.xaml
	/// </summary>
	public partial class DialogVideoApp : BaseInlineWindow
	{
		public event EventHandler VideoPlayerSet;

		public DialogVideoApp()
		{
			InitializeComponent();
		}

		public bool HideNotSelected
		{
			get;
			set;
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			this.SetTitle("please set your preferred video player", null, true);
			SetupButtonsOkCancel();

			videoPlayer.HideNotSelected = HideNotSelected;
			videoPlayer.OnFirstTimeDisplayed(true);
		}

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();

			WpfUtility.SetVisibility(tbError, Visibility.Hidden);
			if (!videoPlayer.IsVideoPlayerSelected)
			{
				WpfUtility.SetText(tbError, "Please select your video player");
				WpfUtility.SetVisibility(tbError, Visibility.Visible);
				return;
			}

			// The dialog closes before saving, so a save failure appears in a separate error
			// dialog, not in tbError.
			CloseAll();

			string error;
			if (!videoPlayer.SaveSettings(false, out error))
			{
				DialogMessage.ShowErrorWithList("error while saving settings", string.Format("Details: {0}", error));
				return;
			}

			try
			{
				MyUtility.SettingsProvider.Save();
				Globals.Instance.Events.OnSettingsChanged(false);

				// Raised only after both saves succeed, with null event arguments.
				if (VideoPlayerSet != null) VideoPlayerSet(this, null);
			}
			catch (Exception ex)
			{
				DialogMessage.ShowErrorWithList("error while saving settings", ex.Message);
			}
		}

		internal override void OnBtn2Click()
		{
			base.OnBtn2Click();
			CloseAll();
		}
	}
}
