/*
 * Shows the sign-up form in the inline window host. It translates its labels when shown, checks
 * the fields locally when the first button is pressed, then calls the server proxy's RegisterUser
 * with four callbacks: success, server error code, exception and completion. On success, or when
 * the server answers "UsernameRegisteredProceedWithLogin", it closes the dialogs and opens a
 * DialogLogin filled with the same username, password and remember-me choice, with auto-login on.
 * Other error codes become translated messages in tbError. The wait message and disabled state set
 * before the call are undone in the fourth callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Threading;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using System.Windows;
using System.Threading.Tasks;
using MahApps.Metro.Controls;

namespace Daldelia.WPF
{
	/// <summary>
	/// Interaction logic for DialogNewUser.xaml
	/// </summary>
	public partial class DialogNewUser : BaseInlineWindow
	{
		public DialogNewUser()
		{
			InitializeComponent();
			// Focus is set in Loaded, once the window is in the visual tree and its controls can
			// take keyboard focus.
			Loaded += DialogNewUser_Loaded;
		}

		void DialogNewUser_Loaded(object sender, RoutedEventArgs e)
		{
			// The window gets focus first and then the username box, so typing starts in that
			// field.
			this.Dispatcher.Invoke(new Action(() =>
			{
				this.Focus();
				tbUsername.Dispatcher.Invoke(new Action(() =>
				{
					this.tbUsername.Focus();
				}));
			}));
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			// The title is lowercased after translation, so a translated title is also shown in
			// lower case.
			this.SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Title", "Sign up for Daldelia").ToLower(), null, true);
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Header, "Please choose your username and password.");

			this.cbRememberMe.Content = Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Field_RememberMeOnThisComputer", "remember me on this computer");
			// The key "Terms" matches the id of the anchor in the markup passed to
			// SetDynamicTextBlock, which ties that link to Hyperlink_TOS.
			var links = new Dictionary<string, RoutedEventHandler>();
			links.Add("Terms", new RoutedEventHandler(Hyperlink_TOS));
			DialogLogin.SetDynamicTextBlock(this.tbAgreeWithTerms, Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Field_AgreeWithDaldeliaTerms", "<span>I agree to the </span><a id='Terms'>Daldelia Terms of Service</a>"), links);

			SetupButtons(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Button_SignUp", "sign up"),
				Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "Cancel").ToLower());

			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Field_Username, "username:");
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Field_Password, "password:");
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Field_ConfirmPassword, "confirm password:");
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Field_Email, "email:");
			TextBoxHelper.SetWatermark(this.tbEmail, Globals.Instance.TranslationManager.GetText("Common_Watermark_Optional", "optional"));
			// These hints are only text. The same limits of 3, 15 and 6 are hard-coded in the
			// server error messages below, so a change to the limits has to touch both places.
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Hint_Username, "3-15 characters");
			Globals.Instance.TranslationManager.SetText(this.Dialog_RegisterUser_Hint_Password, "6 characters minimum");
			this.Dialog_RegisterUser_Tooltip_Email.ToolTip = Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Tooltip_Email", "Forgotten password can be restored if you enter email address. We won't sell or share your email address to third parties.");
			// RememberMe is copied into the checkbox only here, so it must be set before the
			// dialog is shown.
			this.cbRememberMe.IsChecked = RememberMe;
		}

		internal bool RememberMe { get; set; }

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();

			// Hides the message from any earlier attempt before the fields are checked again.
			WpfUtility.SetVisibility(tbError, Visibility.Hidden);

			// The checks stop at the first failure, so only one message shows. A username of only
			// spaces counts as missing. The passwords are compared exactly, so "abc " and "abc" do
			// not match. Email is not checked here and is left to the server.
			if (string.IsNullOrWhiteSpace(tbUsername.Text))
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingUsername", "Please enter username"));
				return;
			}
			if (string.IsNullOrWhiteSpace(tbPassword.Password))
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingPassword", "Please enter password"));
				return;
			}
			if (tbPassword.Password != tbPasswordRepeat.Password)
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_RepeatedPasswordMismatch", "Passwords don't match"));
				return;
			}
			// IsChecked is a nullable bool, and both null and false count as not agreed.
			if (cbTOS.IsChecked != true)
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_AgreeWithDaldeliaTerms", "In order to use our services, you must agree to Daldelia's Terms of Service"));
				return;
			}

			// Disabling the dialog keeps the user from submitting again while the request runs.
			// The completion callback turns it back on.
			Wnd.ShowMessageWait();
			Wnd.EnableDialog(false);

			// The text boxes are read when this runs on the UI scheduler, not when the button was
			// clicked.
			var taskProceedWithLogin = new Action<Task>((Task a) =>
			{
				CloseAll();
				Globals.InlineWindowTemplate.ShowControl(new DialogLogin()
				{
					Username = tbUsername.Text,
					Password = tbPassword.Password,
					RememberMe = cbRememberMe.IsChecked == true,
					TryAutoLogin = true,
				});
			});

			// Callback order is success, error code, exception and completion. The fourth string
			// argument is passed empty.
			Globals.DaldeliaServerProxyInstance.RegisterUser(tbUsername.Text, tbPassword.Password, tbEmail.Text, string.Empty,
				() =>
				{
					// An empty task is started only so that its continuation runs
					// taskProceedWithLogin on Globals.MainForm.UIScheduler. This moves the switch
					// to the login dialog onto the UI thread whatever thread calls back.
					Task.Factory.StartNew(() =>
					{
					}).ContinueWith(taskProceedWithLogin, Globals.MainForm.UIScheduler);
				},
				error =>
				{
					// Codes are matched exactly, and a non-empty code that matches no branch is
					// shown as it is. Example: "ShortPassword" becomes "Password must be at least
					// 6 characters long."
					if (error == "ShortPassword")
					{
						error = string.Format(Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_ShortPassword", "Password must be at least {0} characters long."), 6);
					}
					else if (error == "InvalidPassword")
					{
						error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_InvalidPassword", "Password contains invalid characters.");
					}
					else if (error == "ShortUsername" || error == "LongUsername")
					{
						error = string.Format(Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameTooShortOrTooLong", "Username must be between {0} and {1} characters long."), 3, 15);
					}
					else if (error == "EmailNotValid")
					{
						error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_EmailNotValid", "Email is not valid. If you wish you can leave it blank.");
					}
					else if (error != null && error.StartsWith("UsernameNotValid"))
					{
						// The IllegalChar code keeps whatever follows the prefix.
						// "UsernameNotValid_IllegalChar: #" becomes "Username contains invalid
						// character: #". A UsernameNotValid_ variant not listed here is shown
						// unchanged.
						if (error.StartsWith("UsernameNotValid_IllegalChar"))
						{
							error = error.Replace("UsernameNotValid_IllegalChar", Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameContainsInvalidCharacter", "Username contains invalid character"));
						}
						else if (error == "UsernameNotValid_ConsecutiveWhitespaces")
						{
							error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameConsecutiveWhitespaces", "Username must not contain consecutive whitespaces. Please choose different username.");
						}
						else if (error == "UsernameNotValid_MustNotBeginOrEndWithWhitespace")
						{
							error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameMustNotBeginOrEndWithWhitespace", "Username must not begin or end with whitespace. Please choose different username.");
						}
						else if (error == "UsernameNotValid")
						{
							error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameNotValid", "Username contains some reserved characters or words. Please choose different username.");
						}
					}
					else if (error == "UsernameAlreadyExists")
					{
						error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameAlreadyExists", "This username is taken. Please choose different username.");
						// Focusing and selecting the username lets the user type a new name over
						// it. It goes through the Dispatcher so it runs on the UI thread.
						this.Dispatcher.Invoke(new Action(() =>
						{
							this.tbUsername.Focus();
							this.tbUsername.SelectAll();
						}));
					}
					else if (error == "UsernameRegisteredProceedWithLogin")
					{
						// The login hand-off is the same as on success. The return skips
						// ShowError, so no message appears.
						Task.Factory.StartNew(() =>
						{
						}).ContinueWith(taskProceedWithLogin, Globals.MainForm.UIScheduler);
						return;
					}
					else if (string.IsNullOrWhiteSpace(error))
					{
						// A null, empty or whitespace code gets this fixed English text, which is
						// not translated.
						error = "Something went wrong. Click 'sign up' button again. If error continues then please contact us at: contact@subtitle-app.example";
					}
					ShowError(error);
				},
				ex =>
				{
					string str;
					if (ex == null)
					{
						str = "exception ocurred";
					}
					else
					{
						if (ex is System.Net.WebException)
						{
							var wex = ex as System.Net.WebException;
							// The status name is appended, for example "The remote name could not
							// be resolved (NameResolutionFailure)".
							str = string.Format("{0} ({1})", ex.Message, Enum.GetName(typeof(System.Net.WebExceptionStatus), wex.Status));
						}
						else
						{
							str = ex.Message;
						}

						// Connection problems are reported only when an exception object is
						// present.
						Debugger.ShowConnProblem("DialogNewUser", ex);
					}

					// The wording depends on whether a separate connectivity check succeeds. Both
					// texts put the details into {0}.
					if (DialogLogin.TryCheckInternetConnection())
					{
						str = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetSeemsWorking", "Please check your network connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), str);
					}
					else
					{
						str = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetDoesNotSeemToWork", "Please check if you have working internet connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), str);
					}
					ShowError(str);
				},
				() =>
				{
					// Undoes the disabling and the wait message from the start of the submit.
					Wnd.EnableDialog(true);
					Wnd.HideMessage();
				});
		}

		private void ShowError(string error)
		{
			WpfUtility.SetText(tbError, error);
			WpfUtility.SetVisibility(tbError, Visibility.Visible);
		}

		internal override void OnBtn2Click()
		{
			base.OnBtn2Click();
			// The second button returns to the login dialog.
			ShowControl(typeof(DialogLogin), false);
		}

		private void Hyperlink_TOS(object sender, RoutedEventArgs e)
		{
			if (!(sender is Hyperlink)) return;

			// The link opens the "UrlHome" resource plus "/TOS". Trailing slashes and spaces are
			// trimmed first, so "home/ " becomes "home/TOS". If the value is blank or not a
			// string, nothing opens.
			string url = this.FindResource("UrlHome") as string;
			if (string.IsNullOrWhiteSpace(url)) return;
			url = url.TrimEnd(new char[] { '/', ' ' });
			url = string.Format("{0}/TOS", url);

			Browser.OpenUrl(url);
		}
	}
}
