/*
 * Runs the one-time-password sign-in with Google in three steps: it opens an authentication page
 * in the web browser, takes the Guid the user pastes back, and either logs in with it or links it
 * to the account given by UserId. When the server answers "UserNotLinked", the dialog swaps to a
 * username panel, and TryRegister creates the account and then logs in with the same session.
 * Which panel is visible decides what button 1 does. Every server call locks the dialog and shows
 * a wait message first. A final callback unlocks it, unless an error branch has already unlocked
 * it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Daldelia.MyUtility;
using Daldelia.Types;

namespace Daldelia.WPF
{
	/// <summary>
	///     Interaction logic for DialogGoogleAuthenticator.xaml
	/// </summary>
	public partial class DialogGoogleAuthenticator : BaseInlineWindow
	{
		/// <summary>
		/// The same page is opened when the dialog is shown and copied to the clipboard by the
		/// fallback link.
		/// </summary>
		private const string AUTH_URL = "http://www.auth-portal.example/Auth2.aspx";

		/// <summary>
		/// Holds the one-time password last passed to TryAuthenticate. TryRegister reuses it
		/// because the password box is hidden once the username panel is shown.
		/// </summary>
		private Guid _authSession;

		public DialogGoogleAuthenticator()
		{
			InitializeComponent();
		}

		internal override void OnDialogShown()
		{
			base.OnDialogShown();

			// The dialog always starts on the one-time-password panel, whatever stage it was last
			// left in.
			gAuthenticate.Visibility = Visibility.Visible;
			ctrlNewUser.Visibility = Visibility.Collapsed;
			tbInstruction.Text = Globals.Instance.TranslationManager.GetText("Dialog_GoogleLogin2_Header", "Google log in should be opened in your web browser. Please authenticate with your Google username/password. At the end you should be presented with one-time password. Please copy/paste it here and click \"google log in\" button.");

			Globals.Instance.TranslationManager.SetText(Dialog_GoogleRegister2_Field_Username, "username:");
			Globals.Instance.TranslationManager.SetText(Dialog_GoogleRegister2_Hint_Username, "3-15 characters");

			Globals.Instance.TranslationManager.SetText(Dialog_RegisterUser_Field_PromoCode, "promo code:");
			var d = new System.Collections.Generic.Dictionary<string, RoutedEventHandler>();
			d.Add("Terms", Hyperlink_TOS);
			DialogLogin.SetDynamicTextBlock(tbAgreeWithTerms, Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Field_AgreeWithDaldeliaTerms", "<span>I agree to the </span><a id='Terms'>Daldelia Terms of Service</a>"), d);

			// The checkbox starts from the saved setting, and OnBtn1Click saves it again only if
			// the user changed it.
			cbRememberMe.IsChecked = SettingsProvider.Properties.RememberMeOnThisComputer;

			// An empty UserId means a plain login. A set UserId means linking Google to that
			// account. The same test picks the second button's action in OnBtn2Click.
			if(UserId == Guid.Empty)
			{
				SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_GoogleLogin2_Title", "log in with google"), null, true);
				SetupButtons("google log in", Globals.Instance.TranslationManager.GetText("Dialog_GoogleLogin2_Button_BackToLogin", "back to standard log in"));
			} else
			{
				SetTitle(Globals.Instance.TranslationManager.GetText("Dialog_GoogleRegister2_Title", "link with google account"), null, true);
				SetupButtons("google log in", Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "cancel"));
			}

			Browser.OpenUrl(AUTH_URL);
		}

		public Guid UserId { get; set; }

		/// <summary>
		/// Passed through to the server proxy by AddGoogleLinkAsync as the success callback for
		/// linking, and not used anywhere else here.
		/// </summary>
		public Action ManageThirdPartyProviderSuccessHandler { get; set; }

		internal override void OnBtn1Click()
		{
			base.OnBtn1Click();

			if(gAuthenticate.Visibility == Visibility.Visible)
			{
				Guid session;

				// Any format Guid.TryParse accepts is allowed, such as 32 hex digits with or
				// without hyphens. Text that does not parse, and the all-zero Guid, both fall
				// through to the error.
				if(Guid.TryParse(tbOneTimePassword.Text, out session) && (session != Guid.Empty))
				{
					// A change to the checkbox is saved before authenticating. Turning it off also
					// runs ClearLocalSettings(false) before the save.
					if((cbRememberMe.IsChecked == true) != SettingsProvider.Properties.RememberMeOnThisComputer)
					{
						SettingsProvider.Properties.RememberMeOnThisComputer = (cbRememberMe.IsChecked == true);
						if(!SettingsProvider.Properties.RememberMeOnThisComputer)
							DialogLogin.ClearLocalSettings(false);

						SettingsProvider.SaveLocalAsync();
					}

					TryAuthenticate(session);
				} else
				{
					ShowError("Please enter 32 character one-time password");
					return;
				}
			} else if(ctrlNewUser.Visibility == Visibility.Visible)
			{
				// This branch runs only after LoginAsync received "UserNotLinked" and switched
				// panels, so _authSession holds the session that was just tried.
				TryRegister(_authSession);
			}
		}

		internal override void OnBtn2Click()
		{
			if(UserId == Guid.Empty)
				NavigateBackToLogin(); else
				CloseAll();
		}

		private void TryRegister(Guid session)
		{
			// Set by the error branch that re-enables the dialog itself, so that the last
			// callback's EnableDialogAsync returns without doing it again.
			var doNotRunFinalizer = false;

			WpfUtility.SetVisibility(tbMessage, Visibility.Hidden);

			// Validation happens before the dialog is locked, so each failed check returns with
			// the dialog still usable.
			if(string.IsNullOrWhiteSpace(tbUsername.Text))
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_MissingUsername", "Please enter username"));
				tbUsername.Focus();
				return;
			}

			if(cbTOS.IsChecked != true)
			{
				ShowError(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Error_AgreeWithDaldeliaTerms", "In order to use our services, you must agree to Daldelia's Terms of Service"));
				return;
			}

			// Invoke waits until the UI thread has shown the wait message and disabled the dialog,
			// so the lock is in place before the request starts.
			Dispatcher.Invoke(() =>
			{
				WpfUtility.SetVisibility(tbMessage, Visibility.Hidden);
				Wnd.ShowMessageWait();
				Wnd.EnableDialog(false);
			});

			Globals.DaldeliaServerProxyInstance.RegisterThirdPartyUser(
				session, tbUsername.Text, tbPromoCode.Text,
				async () =>
				{
					await LoginAsync(session);
				}, async (string error) =>
				{
					// An error that contains "ProceedWithLogin" is treated as a go-ahead, and the
					// handler logs in with the same session instead of showing it.
					if((error != null) && (error.IndexOf("ProceedWithLogin", StringComparison.Ordinal) >= 0))
					{
						await LoginAsync(session);
						return;
					}

					// A taken username re-enables the dialog here and selects the name so it can
					// be retyped. The flag is set before the await.
					if(error == "UsernameAlreadyExists")
					{
						doNotRunFinalizer = true;
						error = Globals.Instance.TranslationManager.GetText("Dialog_Login_Error_UsernameAlreadyExists", "This username is taken. Please choose different username.");
						await Dispatcher.BeginInvoke(new Action(() =>
						{
							EnableDialog();

							tbUsername.Focus();
							tbUsername.SelectAll();
						}));
					}

					ShowError(error);
				}, (Exception ex) =>
				{
					string error;
					if(ex == null)
					{
						error = "exception ocurred";
					} else if(ex is System.Net.WebException)
					{
						var wex = ex as System.Net.WebException;
						// Network errors get their status name appended. For example, a
						// NameResolutionFailure status gives the message followed by
						// "(NameResolutionFailure)".
						error = string.Format("{0} ({1})", ex.Message, Enum.GetName(typeof(System.Net.WebExceptionStatus), wex.Status));
					} else
					{
						error = ex.Message;
					}

					// The result of the connectivity check chooses which of two translated texts
					// wraps the error detail.
					if(DialogLogin.TryCheckInternetConnection())
						error = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetSeemsWorking", "Please check your network connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), error);
					else
						error = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetDoesNotSeemToWork", "Please check if you have working internet connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), error);

					Debugger.ShowConnProblem("DialogGoogleAuthenticatorRegister", ex);
					ShowError(error);
				}, () =>
				{
					EnableDialogAsync(doNotRunFinalizer);
				});
		}

		/// <summary>
		/// Returns the task of LogInGoogleAsync and passes it three callbacks: one for the server's
		/// answer, one for a failed call, and one final callback that unlocks the dialog.
		/// </summary>
		private Task LoginAsync(Guid session)
		{
			var doNotRunFinalizer = false;
			Dispatcher.Invoke(() =>
			{
				WpfUtility.SetVisibility(tbMessage, Visibility.Hidden);
				Wnd.ShowMessageWait();
				Wnd.EnableDialog(false);
			});

			return Globals.DaldeliaServerProxyInstance.LogInGoogleAsync(session, new DaldeliaServerProxy.CompletedHandler<DaldeliaServerProxy.LogInCompletedEventArgs>(args =>
				{
					try
					{
						if(args.Success)
						{
							// The session is stored as "GoogleSession=" followed by the Guid in N
							// format, which is 32 hex digits with no hyphens. The saved password
							// is cleared, and all dialogs are closed before the shared success
							// logic runs.
							SettingsProvider.Properties.ThirdPartySessionId = string.Format("GoogleSession={0}", session.ToString("N"));
							SettingsProvider.Properties.Password = string.Empty;

							CloseAll();
							DialogLogin.HandleSuccessfulLoginLogic(args, false);
						} else
						{
							string error;
							if(string.IsNullOrWhiteSpace(args.Error))
							{
								error = "Unknown error";
							} else
							{
								// "UserNotLinked" is not shown as an error. The queued action sets
								// the flag, re-enables the dialog and moves it to the username
								// panel.
								if(args.Error == "UserNotLinked")
								{
									Dispatcher.BeginInvoke(new Action(() =>
									{
										doNotRunFinalizer = true;
										EnableDialog();

										EnterDaldeliaUsername();
									}));

									return;
								}

								error = args.Error;
							}

							WpfUtility.SetTextAsync(tbMessage, error);
							WpfUtility.SetVisibilityAsync(tbMessage, Visibility.Visible);
						}
					} catch(Exception ex)
					{
						// Failures while handling the answer are shown as message text. The inner
						// empty catch drops any failure of that reporting itself.
						try
						{
							WpfUtility.SetTextAsync(tbMessage, ex.Message);
							WpfUtility.SetVisibilityAsync(tbMessage, Visibility.Visible);
						} catch { }
					}
				}), async delegate(Exception ex)
				{
					try
					{
						string error;
						if(ex == null)
						{
							error = "exception ocurred";
						} else if(ex is System.Net.WebException)
						{
							var wex = ex as System.Net.WebException;
							error = string.Format("{0} ({1})", ex.Message, Enum.GetName(typeof(System.Net.WebExceptionStatus), wex.Status));
						} else
						{
							error = ex.Message;
						}

						// The connectivity check runs on the thread pool. Because of
						// ConfigureAwait(false), the rest of this handler need not resume on the
						// UI thread.
						if(await Task.Run(() => DialogLogin.TryCheckInternetConnection()).ConfigureAwait(false))
							error = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetSeemsWorking", "Please check your network connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), error);
						else
							error = string.Format(Globals.Instance.TranslationManager.GetText("Common_Error_DaldeliaConnectionFailedInternetDoesNotSeemToWork", "Please check if you have working internet connection. If you are still having problems please contact us and we will try to help.\n\nError details: {0}"), error);

						Debugger.ShowConnProblem("DialogGoogleAuthenticatorLogin", ex);
						WpfUtility.SetTextAsync(tbMessage, error);
						WpfUtility.SetVisibilityAsync(tbMessage, Visibility.Visible);
					} catch(Exception innerEx)
					{
						try
						{
							Debugger.ShowConnProblem("DialogGoogleAuthenticatorLogin2", innerEx);
							WpfUtility.SetTextAsync(tbMessage, innerEx.Message);
							WpfUtility.SetVisibilityAsync(tbMessage, Visibility.Visible);
						} catch { }
					}
				}, delegate
				{
					EnableDialogAsync(doNotRunFinalizer);
				});
		}

		private void EnableDialog()
		{
			Wnd.EnableDialog(true);
			Wnd.HideMessage();
		}

		/// <summary>
		/// When cancel is true, some earlier branch has already re-enabled the dialog, so nothing
		/// is queued.
		/// </summary>
		private void EnableDialogAsync(bool cancel)
		{
			if(cancel)
				return;

			Dispatcher.BeginInvoke(new Action(() => EnableDialog()));
		}

		/// <summary>
		/// Queued with BeginInvoke, so callers on any thread can use it. Errors are red, while
		/// ShowMsg uses green for information.
		/// </summary>
		private void ShowError(string error)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				tbMessage.Foreground = Brushes.Red;
				tbMessage.Text = error;
				tbMessage.Visibility = Visibility.Visible;
			}));
		}

		private void ShowMsg(string msg)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				tbMessage.Foreground = Brushes.Green;
				tbMessage.Text = msg;
				tbMessage.Visibility = Visibility.Visible;
			}));
		}

		private void NavigateBackToLogin()
		{
			// The template's minimum width is set before switching back to the login control.
			Globals.InlineWindowTemplate.MinWidth = 535;
			ShowControl(typeof(DialogLogin), false);
		}

		/// <summary>
		/// Stores the session for a later TryRegister, then logs in when there is no UserId or
		/// links to the existing user when there is one.
		/// </summary>
		private void TryAuthenticate(Guid session)
		{
			_authSession = session;
			if(UserId == Guid.Empty)
			{
				LoginAsync(session);
			} else
			{
				AddGoogleLinkAsync(session);
			}
		}

		private void AddGoogleLinkAsync(Guid thirdPartySession)
		{
			Dispatcher.Invoke(() =>
			{
				WpfUtility.SetVisibility(tbMessage, Visibility.Hidden);
				Wnd.ShowMessageWait();
				Wnd.EnableDialog(false);
			});

			// The link request is started on the thread pool. Its error text goes to tbMessage,
			// and its final callback unlocks the dialog on the UI thread.
			Task.Run(() =>
			{
				Globals.DaldeliaServerProxyInstance.ManageThirdPartyProvider(AuthProviderAction.Link, AuthProvider.Google, thirdPartySession, ManageThirdPartyProviderSuccessHandler, (string error) =>
				{
					WpfUtility.SetTextAsync(tbMessage, error);
					WpfUtility.SetVisibilityAsync(tbMessage, Visibility.Visible);
				}, () =>
				{
					Dispatcher.BeginInvoke(new Action(() =>
					{
						Wnd.EnableDialog(true);
						Wnd.HideMessage();
					}));
				});
			});
		}

		private void EnterDaldeliaUsername()
		{
			// Hiding the password panel and showing the username panel makes the next button-1
			// click call TryRegister.
			tbInstruction.Text = Globals.Instance.TranslationManager.GetText("Dialog_GoogleRegister2_Header", "Almost done! Please choose your Daldelia username.");
			gAuthenticate.Visibility = Visibility.Collapsed;
			ctrlNewUser.Visibility = Visibility.Visible;
			MinWidth = 0;
			Globals.InlineWindowTemplate.MinWidth = 535;

			// Focus first empty field
			Dispatcher.BeginInvoke(new Action(() =>
			{
				tbUsername.Focus();
			}));

			// Button 1 now reads "sign up", and button 2 keeps its action from OnBtn2Click.
			SetupButtons(Globals.Instance.TranslationManager.GetText("Dialog_RegisterUser_Button_SignUp", "sign up"), Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "cancel"));
		}

		private void Hyperlink_TOS(object sender, RoutedEventArgs e)
		{
			// Only clicks that come from a Hyperlink open the terms page.
			if(!(sender is System.Windows.Documents.Hyperlink))
				return;

			var url = FindResource("UrlHome") as string;
			if(string.IsNullOrWhiteSpace(url))
				return;

			// Trailing slashes and spaces are trimmed so that exactly one slash comes before
			// "TOS". If the "UrlHome" resource is missing or blank, nothing happens.
			url = url.TrimEnd('/', ' ');
			url = string.Format("{0}/TOS", url);

			Browser.OpenUrl(url);
		}

		private void Hyperlink_BrowserNotOpened(object sender, RoutedEventArgs e)
		{
			// Fallback for when the browser did not open: the same page address goes to the
			// clipboard, with a green hint.
			Clipboard.SetText(AUTH_URL);
			ShowMsg("Authentication link copied, now please open your prefered web browser and paste URL");
		}

		private void Hyperlink_GoogleAuthHelp(object sender, RoutedEventArgs e)
		{
			DialogLogin.NavigateGoogleAuthHelp();
		}
	}
}
