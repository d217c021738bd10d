/*
 * Shows a dialog titled "subtitle actions" whose single close button is button 1, so pressing it
 * calls CloseAll.
 */
namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for DialogSubtitleActions.xaml
	/// </summary>
	public partial class DialogSubtitleActions : BaseInlineWindow
	{
		public DialogSubtitleActions()
		{
			InitializeComponent();
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			this.SetTitle("subtitle actions", null, true);
			SetupButtonsClose();
		}

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();
			CloseAll();
		}
	}
}
