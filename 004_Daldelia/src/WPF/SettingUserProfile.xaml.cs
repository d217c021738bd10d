/*
 * Edits the signed-in user's profile: email, password change, Google account linking, phone
 * registration and account deactivation. On first display it requests the user's details through
 * the server proxy; the result is kept in _userInfo and decides the Google button's label and
 * enabled state and the initial email text. SaveSettings runs the email update and the password
 * change synchronously and stops at the first failure, returning its error message. The
 * _initialized flag and temporary handler detachment keep programmatic text changes from being
 * reported as user edits.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Daldelia.MyTypes;
using Daldelia.MyUtility;
using Daldelia.Types;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for SettingUserProfile.xaml
    /// </summary>
    public partial class SettingUserProfile : BaseSettings
    {
        private bool _initialized;
        /// <summary>
        /// Null until the details arrive, while a new request runs, and after a failed one; email
        /// comparison and the Google button depend on it.
        /// </summary>
        private UserInfo _userInfo;

        public SettingUserProfile()
        {
            InitializeComponent();

            // The three password boxes and the email box share one handler that only marks the
            // page changed.
            tbPassword.PasswordChanged += tbProfileTextBoxChanged;
            tbNewPassword.PasswordChanged += tbProfileTextBoxChanged;
            tbNewPasswordRepeat.PasswordChanged += tbProfileTextBoxChanged;
            tbEmail.TextChanged += tbProfileTextBoxChanged;
        }

        private void tbProfileTextBoxChanged(object sender, RoutedEventArgs e)
        {
            if (!this._initialized)
            {
                return;
            }

            OnSettingsChangedByUser();
        }

        public override void OnFirstTimeDisplayed()
        {
            base.OnFirstTimeDisplayed();

            try
            {
                if (!_initialized)
                {
                    InitContent();
                }
            }
            finally
            {
                _initialized = true;
            }
        }

        private void InitContent()
        {
            GetUserDetailsAsync(true);
        }

        private void InitBtnManageGoogleAuth()
        {
            // Queued to the UI thread because it is also called from the server callbacks; with no
            // details the button shows the link label and is disabled.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_userInfo == null || !_userInfo.LinkedWithGoogle)
                    {
                        btnManageGoogleAuth.Content = "link with google account";
                        lblCurrentPasswordTip.Content = "leave blank if you do not want to change password";
                    }
                    else
                    {
                        btnManageGoogleAuth.Content = "unlink google account";
                        lblCurrentPasswordTip.Content = "leave blank if you currently do not have Daldelia password";
                    }

                    btnManageGoogleAuth.IsEnabled = _userInfo != null;
                }));
        }

        private void GetUserDetailsAsync(bool bindEmail)
        {
            // Cleared first so the Google button is disabled while the request is running.
            _userInfo = null;

            InitBtnManageGoogleAuth();

            Globals.DaldeliaServerProxyInstance.GetUserDetails(
                userInfo =>
                    {
                        _userInfo = userInfo;

                        // Callers pass false after saves or linking, so the email box is refilled
                        // only on first load.
                        if (bindEmail && _userInfo != null && _userInfo.Email != null)
                        {
                            // Invoke runs this synchronously on the UI thread; the handler is
                            // detached so filling the box is not counted as an edit, any failure
                            // is swallowed, and finally always reattaches it.
                            this.Dispatcher.Invoke(new Action(() =>
                                {
                                    try
                                    {
                                        tbEmail.TextChanged -= tbProfileTextBoxChanged;

                                        tbEmail.Text = _userInfo.Email;
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        tbEmail.TextChanged += tbProfileTextBoxChanged;
                                    }
                                }));
                        }

                        InitBtnManageGoogleAuth();
                    },
                error =>
                    {
                        // InitBtnManageGoogleAuth is not called again here, so the button stays
                        // disabled as set before the request.
                        _userInfo = null;
                    },
                () =>
                    {
                        lblLoading.SetText("forgotten password can be restored if email address is available");
                    });
        }

        public override bool SaveSettings(bool quietMode, out string error)
        {
            error = null;

            var emailChanged = false;

            // Non-blank text with no loaded details counts as a change. Blank text counts only
            // when loaded details hold an email that differs from the exact text, so clearing
            // the box is submitted.
            if (!string.IsNullOrWhiteSpace(tbEmail.Text))
            {
                if (_userInfo == null)
                {
                    emailChanged = true;
                }
                else
                {
                    emailChanged = _userInfo.Email != tbEmail.Text;
                }
            }
            else
            {
                if (_userInfo != null && !string.IsNullOrEmpty(_userInfo.Email) && _userInfo.Email != tbEmail.Text)
                {
                    emailChanged = true;
                }
            }

            if (emailChanged)
            {
                // After a successful update the details are fetched again without rebinding the
                // email, so _userInfo holds the new address for the next comparison.
                if (!Globals.DaldeliaServerProxyInstance.TryUpdateEmailSync(tbEmail.Text, out error))
                {
                    return false;
                }

                GetUserDetailsAsync(false);
            }

            // Either a current or a new password starts a change; the current one may be blank,
            // while the new one is required and must match the repeat exactly.
            if (!string.IsNullOrWhiteSpace(tbPassword.Password) || !string.IsNullOrWhiteSpace(tbNewPassword.Password))
            {
                if (string.IsNullOrWhiteSpace(tbNewPassword.Password))
                {
                    error = "please enter new password";
                    return false;
                }

                if (tbNewPassword.Password != tbNewPasswordRepeat.Password)
                {
                    error = "repeated password does not match new password";
                    return false;
                }

                var newPasswordString = tbNewPassword.Password;

                if (!Globals.DaldeliaServerProxyInstance.TryChangePasswordSync(tbPassword.Password, newPasswordString, out error))
                {
                    return false;
                }

                // After the server accepts, the in-memory SecureString is refilled character by
                // character with the new password and the stored Password setting is cleared.
                if (Globals.Password != null)
                {
                    Globals.Password.Clear();
                }
                else
                {
                    Globals.Password = new System.Security.SecureString();
                }

                foreach (var ch in newPasswordString)
                {
                    Globals.Password.AppendChar(ch);
                }

                SettingsProvider.Properties.Password = null;

                // Emptying the boxes keeps a later save from submitting the same change again.
                tbPassword.Password = String.Empty;
                tbNewPassword.Password = String.Empty;
                tbNewPasswordRepeat.Password = String.Empty;
            }

            return true;
        }

        private void btnDeactivateAccount_Click(object sender, RoutedEventArgs e)
        {
            // The deactivate request is sent only from the confirmation callback; after success,
            // once the info dialog is acknowledged, the stored credentials are cleared and saved
            // locally and the user is logged out with a new login prompt.
            DialogMessage.ShowQuestion(
                "account deactivation",
                "Do you really want to continue with account deactivation?\n\nYou will not be able to login with this username anymore.", 
                dlg =>
                    {
                        BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn1, "SquareButtonStyle");
                        BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn2, "AccentedDialogSquareButton");
                    },
                () =>
                    {
                        Globals.DaldeliaServerProxyInstance.DeactivateAccount(
                            () =>
                                {
                                    DialogMessage.ShowInfo("Account was deactivated. We will miss you :(", null, "goodbye", () =>
                                        {
                                            SettingsProvider.Properties.Username = null;
                                            SettingsProvider.Properties.Password = null;

                                            SettingsProvider.SaveLocalSafe();

                                            Globals.MainForm.DoLogout(loginAgain: true);
                                        });
                                },
                            error =>
                                {
                                    DialogMessage.ShowErrorWithList("error",
                                    "Error while trying to deactivate account.", new[] { error });
                                });
                    });
        }

        private void btnRegisterPhone_Click(object sender, RoutedEventArgs e)
        {
            OpenAutoSignRegistration(this);
        }

        /// <summary>
        /// Also callable from other controls; with a missing or blank "UrlHome" resource nothing is
        /// opened.
        /// </summary>
        internal static void OpenAutoSignRegistration(FrameworkElement ctrl)
        {
            var url = ctrl.FindResource("UrlHome") as string;

            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            url = url.TrimEnd('/', ' ');
            
            url = string.Format("{0}/download?register-phone={1}", url, Globals.Session);

            Browser.OpenUrl(url);
        }

        private void btnManageGoogleAuth_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens until details have loaded; the button is also disabled during that
            // time.
            if (_userInfo == null)
            {
                return;
            }

            if (_userInfo.LinkedWithGoogle)
            {
                DialogMessage.ShowQuestion(
                    "google authentication", 
                    "If your Daldelia password is not set you will no be able to login to your Daldelia account.\n\nDo you really want to unlink your Google account?", 
                    dlg =>
                    {
                        BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn1, "SquareButtonStyle");
                        BaseInlineWindow.TrySetDefaultStyleAndEnable(dlg.Btn2, "AccentedDialogSquareButton");
                    }, 
                    () =>
                    {
                        // Disabled for the request; the proxy's third callback re-enables it on
                        // the UI thread.
                        btnManageGoogleAuth.IsEnabled = false;

                        // The proxy call runs on a thread-pool thread instead of the UI thread.
                        Task.Run(() =>
                        {
                            Globals.DaldeliaServerProxyInstance.ManageThirdPartyProvider(
                                AuthProviderAction.Unlink, AuthProvider.Google, Guid.Empty,
                                () =>
                                {
                                    GetUserDetailsAsync(false);
                                    DialogMessage.ShowInfo("Your Google account was successfully unlinked.", null, "success", null);
                                },
                                error =>
                                {
                                    DialogMessage.ShowErrorWithList("error", "Error while trying to unlink account.", new[] { error });
                                },
                                () =>
                                {
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            btnManageGoogleAuth.IsEnabled = true;
                                        }));
                                });
                        });
                    });
            }
            else
            {
                // Linking opens an inline dialog; on success all inline windows close and the
                // details are fetched again, so the button switches to the unlink label.
                Globals.InlineWindowTemplate.ShowControl(new DialogGoogleAuthenticator
                    {
                        UserId = Globals.UserId,
                        ManageThirdPartyProviderSuccessHandler = () =>
                            {
                                Globals.InlineWindowTemplate.CloseAll();

                                GetUserDetailsAsync(false);
                                DialogMessage.ShowInfo("Your Google account was successfully linked.", null, "success", null);
                            }
                    });
            }
        }
    }
}
