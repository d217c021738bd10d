/*
 * Provides the shared behaviour for dialogs shown inside the one InlineWindowTemplate reached
 * through Globals. When OnDialogShown runs, the base looks up the template's three buttons by
 * name, styles and enables them, and collapses the third. Derived dialogs then call SetTitle and a
 * SetupButtons helper to fill the shared title bar and buttons, and override the OnBtnNClick and
 * OnMessageReceive hooks to react. Each helper does nothing when no template is available. UI
 * changes go through Dispatcher.Invoke or BeginInvoke.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace Daldelia.WPF
{
    // Baseclass for all DialogXXX controls.
    public class BaseInlineWindow : UserControl
    {
        /// <summary>
        /// Cached template buttons; they stay null until OnDialogShown finds them, and every setup
        /// helper skips a null button.
        /// </summary>
        private Button _btn1 = null;
        private Button _btn2 = null;
        private Button _btn3 = null;

        public BaseInlineWindow()
        {
        }

        #region Events

        /// <summary>
        /// Derived overrides call this first, so the button fields are filled before they call
        /// SetTitle or SetupButtons.
        /// </summary>
        internal virtual void OnDialogShown()
        {
            if (Wnd != null)
            {
                _btn1 = (Wnd.FindName("btn1") as Button);
                _btn2 = (Wnd.FindName("btn2") as Button);
                _btn3 = (Wnd.FindName("btn3") as Button);

                TrySetDefaultStyleAndEnable(_btn1, "AccentedDialogSquareButton");
                TrySetDefaultStyleAndEnable(_btn2, "SquareButtonStyle");
                TrySetDefaultStyleAndEnable(_btn3, "SquareButtonStyle");
                // The third button starts collapsed; dialogs that need it call SetupButton3 with
                // text after calling base.
                SetupButton3(null);
            }
        }

        /// <summary>
        /// If no Style is found under the given key, the element is only enabled. Either way the
        /// change is queued with BeginInvoke, so it takes effect after the caller returns, on the
        /// element's dispatcher thread.
        /// </summary>
        internal static void TrySetDefaultStyleAndEnable(FrameworkElement el, string name)
        {
            if (el == null)
                return;

            var style = el.TryFindResource(name) as Style;
            if (style == null)
                el.Dispatcher.BeginInvoke(new Action(() => { el.IsEnabled = true; }));
            else
            {
                // This only catches failures while queuing the work; an exception thrown inside
                // the queued action is not caught here.
                try
                {
                    el.Dispatcher.BeginInvoke(new Action(() => { el.IsEnabled = true; el.Style = style; }));
                }
                catch { }
            }
        }

        internal virtual void SetupCommon()
        {
        }

        internal virtual void UiReadyDispatcher()
        {
        }

        #endregion

        #region Properties

        internal Button Btn1
        {
            get { return _btn1; }
        }

        internal Button Btn2
        {
            get { return _btn2; }
        }

        internal Button Btn3
        {
            get { return _btn3; }
        }

        // Finds current parent InlineWindowTemplate control.
        internal InlineWindowTemplate Wnd
        {
            // Reads the global template on every access rather than this control's visual parent,
            // so all dialogs share one template and its buttons.
            get { return Globals.InlineWindowTemplate; }
        }

        #endregion

        // Shows control inside InlineWindowTemplate .
        internal void ShowControl(Type ctrl, bool cancelOnDialogShownCall = false)
        {
            if (Wnd != null)
                Wnd.ShowControl(ctrl, cancelOnDialogShownCall);
        }

        // Closes all dialogs in InlineWindowTemplate .
        protected void CloseAll()
        {
            if (Wnd != null)
                Wnd.CloseAll();
        }

        // Loads control inside InlineWindowTemplate .
        protected void LoadControl(BaseInlineWindow newControlType, bool loadOnlyFirstTime = false, bool clearExistingControls = false)
        {
            if (Wnd != null)
                Wnd.LoadControl(newControlType, loadOnlyFirstTime, clearExistingControls);
        }

        internal virtual void OnBtn1Click()
        {
        }

        internal virtual void OnBtn2Click()
        {
        }

        internal virtual void OnBtn3Click()
        {
        }

        // Setup buttons with standard OK and Cancel semantic.
        protected void SetupButtonsOkCancel()
        {
            // Texts are translated and then lowercased; for example, the fallback "Cancel" becomes
            // "cancel".
            this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_OK", "ok").ToLower(), Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "Cancel").ToLower());
        }

        // Setup buttons with standard Close semantic.
        protected void SetupButtonsClose()
        {
            // A null second label collapses button 2, leaving only one button.
            this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_Close", "close").ToLower(), null);
        }

        // Setup buttons with standard OK semantic.
        protected void SetupButtonsOk()
        {
            this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_OK", "ok").ToLower(), null);
        }

        // Setup buttons with standard Cancel semantic.
        protected void SetupButtonsCancel()
        {
            this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "Cancel").ToLower(), null);
        }

        // Setup buttons in InlineWindowTemplate , with custom content.
        // Pass null to button<no> param if you want to hide certain button.
        protected void SetupButtons(string button1, string button2)
        {
            if (Wnd == null)
                return;

            // Invoke is synchronous, so both buttons are updated when this method returns. A null
            // or whitespace label collapses the button. For example, SetupButtons("ok", "  ")
            // shows "ok" on button 1 and hides button 2.
            if (_btn1 != null)
                _btn1.Dispatcher.Invoke(new Action(() =>
                {
                    if (String.IsNullOrWhiteSpace(button1))
                        _btn1.Visibility = System.Windows.Visibility.Collapsed;
                    else
                    {
                        _btn1.Visibility = System.Windows.Visibility.Visible;
                        _btn1.Content = button1;
                    }
                }));

            if (_btn2 != null)
                _btn2.Dispatcher.Invoke(new Action(() =>
                {
                    if (String.IsNullOrWhiteSpace(button2))
                        _btn2.Visibility = System.Windows.Visibility.Collapsed;
                    else
                    {
                        _btn2.Visibility = System.Windows.Visibility.Visible;
                        _btn2.Content = button2;
                    }
                }));
        }

        // Setup button3 in InlineWindowTemplate , with custom content.
        // Pass null to hide button.
        protected void SetupButton3(string text)
        {
            if (Wnd == null)
                return;

            // Same rule as SetupButtons: blank text hides button 3, and any other text shows it
            // with that content.
            if (_btn3 != null)
                _btn3.Dispatcher.Invoke(new Action(() =>
                {
                    if (String.IsNullOrWhiteSpace(text))
                        _btn3.Visibility = System.Windows.Visibility.Collapsed;
                    else
                    {
                        _btn3.Visibility = System.Windows.Visibility.Visible;
                        _btn3.Content = text;
                    }
                }));
        }

        /// <summary>
        /// Returning true tells the caller that the key message was handled; the base handles none.
        /// </summary>
        internal virtual Boolean OnMessageReceive(InlineWindowTemplate.DialogMessage message)
        {
            return false;
        }

        // Dialog title container.
        protected DockPanel RightTitleContainer
        {
            get
            {
                if (Wnd == null)
                    return null;

                // Looked up by name in the template on every read, so it is null when the template
                // has no such element.
                return Wnd.FindName("rightTitleContainer") as DockPanel;
            }
        }

        // Add custom controls in dialog title.
        //   'dispatch' param - set to false if you are already on the UI thread.
        protected void AddRightTitleControls(UIElement child, bool dispatch)
        {
            // The action uses Wnd without a null check, so the template must exist when the action
            // runs. With dispatch true, the child is added later through BeginInvoke; with false,
            // it is added at once on the current thread.
            var dispatchAction = new Action(() =>
            {
                var rightTitleContainer = Wnd.FindName("rightTitleContainer") as DockPanel;
                if (rightTitleContainer != null)
                {
                    rightTitleContainer.Children.Add(child);
                    rightTitleContainer.Visibility = System.Windows.Visibility.Visible;
                }
            });

            if (dispatch)
                this.Dispatcher.BeginInvoke(dispatchAction);
            else
                dispatchAction();
        }

        // Hides right title controls (auto called in SetTitle method).
        //   'dispatch' param - set to false if you are already on the UI thread.
        protected void HideRightTitleControls(bool dispatch)
        {
            // Removes every child in the container, including controls added by any earlier
            // dialog.
            var dispatchAction = new Action(() =>
            {
                var rightTitleContainer = Wnd.FindName("rightTitleContainer") as DockPanel;
                if (rightTitleContainer != null)
                {
                    rightTitleContainer.Children.Clear();
                    rightTitleContainer.Visibility = System.Windows.Visibility.Collapsed;
                }
            });

            if (dispatch)
                this.Dispatcher.BeginInvoke(dispatchAction);
            else
                dispatchAction();
        }

        // Sets dialog title text and optional right title controls; eFont and eCenter set the title's font and
        // centre it, and the message under the dialog is cleared unless preserveLabelContent.
        protected void SetTitle(string title, UIElement rightTitleControls = null, Boolean autoHideRightControls = true,
            System.Windows.Media.FontFamily eFont = null, bool eCenter = false, bool preserveLabelContent = false)
        {
            if (Wnd == null)
                return;

            // The message is cleared at once, outside the dispatcher call that changes the title.
            if (!preserveLabelContent)
                Wnd.HideMessage();

            // This runs synchronously on the UI thread, so the nested helpers are called with
            // dispatch false. Passing true would queue their work behind this call.
            this.Dispatcher.Invoke(new Action(() =>
            {
                var el = Wnd.FindName("DialogTitle") as TextBlock;
                if (el != null)
                {
                    el.Text = title;
                    if (eFont != null)
                        el.FontFamily = eFont;
                    // Alignment is reset to Left whenever eCenter is false, so centring from an
                    // earlier dialog does not carry over.
                    el.TextAlignment = eCenter ? TextAlignment.Center : TextAlignment.Left;
                }

                // Clearing comes before adding, so new controls replace the old ones. With
                // autoHideRightControls false, they are appended to what is already there.
                if (autoHideRightControls)
                    HideRightTitleControls(false);

                if (rightTitleControls != null)
                    AddRightTitleControls(rightTitleControls, false);
            }));
        }
    }
}
