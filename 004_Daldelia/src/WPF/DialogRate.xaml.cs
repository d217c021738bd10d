/*
 * Lets the user score a subtitle from 1 to 5. Each of the five buttons passes its number to Rate,
 * which sends it with SubtitleDetails and VideoPath through the server proxy, closes the dialogs
 * and shows a thank-you message in the main window. The only dialog button is cancel, and it
 * closes without rating. VideoPath and SubtitleDetails must be set before a score button is
 * pressed.
 */
using System;
using System.Windows;
using Daldelia.MyTypes;

namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for DialogRate.xaml
	/// </summary>
	public partial class DialogRate : BaseInlineWindow
	{
		public DialogRate()
		{
			InitializeComponent();
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			this.SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Title", "Rate subtitle").ToLower(), null, true);
			this.lblRate5.Content = Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Rate_5", "excellent");
			this.lblRate4.Content = Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Rate_4", "above average");
			this.lblRate3.Content = Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Rate_3", "average");
			this.lblRate2.Content = Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Rate_2", "below average");
			this.lblRate1.Content = Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Rate_1", "poor");

			// The cancel button is button 1, so OnBtn1Click is the cancel path and sends no
			// rating.
			SetupButtonsCancel();
		}

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();
			CloseAll();
		}

		internal string VideoPath { get; set; }
		internal SubtitleDetails SubtitleDetails { get; set; }

		/// <summary>
		/// Escape is handled as the cancel button (button 1) and reported as consumed. Other messages return
		/// false so they are passed on.
		/// </summary>
		internal override bool OnMessageReceive(InlineWindowTemplate.DialogMessage message)
		{
			switch (message)
			{
				case InlineWindowTemplate.DialogMessage.KeyEscape:
					OnBtn1Click();
					return true;
				default:
					return false;
			}
		}

		private void btnRate5_Click(object sender, RoutedEventArgs e)
		{
			Rate(5);
		}

		private void btnRate4_Click(object sender, RoutedEventArgs e)
		{
			Rate(4);
		}

		private void btnRate3_Click(object sender, RoutedEventArgs e)
		{
			Rate(3);
		}

		private void btnRate2_Click(object sender, RoutedEventArgs e)
		{
			Rate(2);
		}

		private void btnRate1_Click(object sender, RoutedEventArgs e)
		{
			Rate(1);
		}

		/// <summary>
		/// rate is 1 for "poor" up to 5 for "excellent", matching the labels above.
		/// </summary>
		private void Rate(int rate)
		{
			// No result of the proxy call is read here. The thank-you message is shown after the
			// call returns.
			Globals.DaldeliaServerProxyInstance.RateSubtitle(SubtitleDetails, rate, VideoPath);
			// The dialogs are closed first, so the message appears in the main window rather than
			// over this dialog.
			CloseAll();
			//Show message box in main window
			Globals.MainForm.ShowMessageInfo(Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_Title", "subtitle rating"), Globals.Instance.TranslationManager.GetText("Dialog_RateSubtitle_MsgBox_RatingSuccessful", "Thank you for your vote."));
		}
	}
}
