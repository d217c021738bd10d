/*
 * Hosts inline dialogs (BaseInlineWindow children of the container panel) over an overlay, fades
 * them in, sizes them against the main form, and forwards key messages and three shared button
 * clicks to them. The usual entry is ShowControl(BaseInlineWindow), which disables the titlebar
 * buttons, shows OverlayElement, runs DoTransition and then LoadControl with clearing, so the new
 * dialog replaces every other one. LoadControl then calls OnDialogShown and AdjustSize on it.
 * CloseAll re-enables the titlebar buttons and queues removal of all dialogs. Many steps are
 * queued with Dispatcher.BeginInvoke and run after the caller returns, while ShowMessage,
 * HideMessage and EnableDialog use Invoke and block until done.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using Daldelia.MyTypes;
using Application = System.Windows.Application;
using DialogResult = System.Windows.Forms.DialogResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;


namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for InlineWindowTemplate.xaml
    /// </summary>
    public partial class InlineWindowTemplate
    {
        /// <summary>
        /// Messages passed by SendMessage to every hosted dialog through OnMessageReceive.
        /// </summary>
        internal enum DialogMessage : int
        {
            KeyEscape,
            KeyEnter
        }
        #region Transition
        
        /// <summary>
        /// Picks children whose exact runtime type equals type (a subclass does not match) and
        /// queues making them visible, calling SetupCommon instead of OnDialogShown when
        /// cancelOnDialogShownCall is true. Every other BaseInlineWindow child is queued to
        /// collapse, and non-dialog children are left alone. No control is added, so with no match
        /// all dialogs end up collapsed.
        /// </summary>
        internal void ShowControl(Type type, bool cancelOnDialogShownCall)
        {
            // run thru all diag wind
            foreach (UIElement uiElement in container.Children)
            {
                var diagWind = uiElement as BaseInlineWindow;
                if (diagWind != null)
                {
                    // A fresh local per iteration, so each queued action targets its own dialog
                    // rather than whichever one the loop reached last.
                    var dw = diagWind;
                    if (diagWind.GetType() == type)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                                                            {
                                                                if (cancelOnDialogShownCall)
                                                                {
                                                                    dw.SetupCommon();
                                                                }
                                                                else
                                                                {
                                                                    dw.OnDialogShown();
                                                                }
                                                                
                                                                dw.Visibility = Visibility.Visible;
                                                            }));
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => dw.Visibility = Visibility.Collapsed));
                    }

                }
            }

        }

        /// <summary>
        /// The titlebar buttons are re-enabled at once on the calling thread, while the clearing
        /// below is queued. Children are removed here without calling IDialogClose.Closing, unlike
        /// LoadControl with clearExistingControls.
        /// </summary>
        internal void CloseAll()
        {
            if (Globals.MainForm != null) Globals.MainForm.EnableDisableCustomTitlebarButtons(true);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                container.Children.Clear();
                lblMessageContainer.Content = null;
                if (OverlayElement != null) OverlayElement.Visibility = Visibility.Collapsed;
                // Hidden rather than Collapsed keeps the progress indicator's layout space
                // reserved.
                progress.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Runs on the calling thread and returns false straight away when no dialog is hosted.
        /// Otherwise it returns true if at least one dialog handled the message.
        /// </summary>
        internal bool SendMessage(DialogMessage msg)
        {
            if (container.Children.Count == 0)
            {
                return false;
            }

            // Works on a copy so a dialog that adds or removes children while handling the message
            // does not disturb the loop.
            var array = new UIElement[container.Children.Count];
            container.Children.CopyTo(array, 0);
            bool retVal = false;
            // Every dialog receives the message; one returning true does not stop delivery to the
            // rest.
            foreach (var uiElement in array)
            {
                var inlineWindow = uiElement as BaseInlineWindow;
                if (inlineWindow != null && inlineWindow.OnMessageReceive(msg))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Set from outside; while it is null, ShowControl(BaseInlineWindow) stops after disabling
        /// the titlebar and hiding progress, without transitioning or loading the dialog.
        /// </summary>
        internal UIElement OverlayElement { get; set; }
        /// <summary>
        /// Content control whose Transition DoTransition switches; when null that step is skipped.
        /// </summary>
        internal TransitioningContentControl TransitionElement { get; set; }

        #endregion


        /// <summary>
        /// Everything runs in one queued action. The later order matters: progress is hidden, this
        /// template is enabled, the overlay is shown, and then the transition is set before
        /// LoadControl adds the dialog.
        /// </summary>
        internal void ShowControl(BaseInlineWindow newControlType)
        {

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // An expired version stays behind its dialog until the user signs out.
                if (Globals.MainForm != null && Globals.MainForm.IsVersionExpired && !(newControlType is DialogLicenseExpired))
                    return;
                progress.Visibility = Visibility.Hidden;
                if (Globals.MainForm != null) Globals.MainForm.EnableDisableCustomTitlebarButtons(false);
                EnableDialogNonDispatch(true);
                if (OverlayElement != null)
                {
                    OverlayElement.Visibility = Visibility.Visible;
                    
                    // dispatch is false because this code already runs on the dispatcher, so the
                    // transition is in place before LoadControl runs on the next line.
                    DoTransition(TransitionType.LeftReplace, newControlType, false);
                    // clearExistingControls is true, so the existing-control lookup in LoadControl
                    // always finds nothing and the passed instance is always added.
                    LoadControl(newControlType, false, true);
                }
            }));
            
        }

        /// <summary>
        /// Fades this whole template's Opacity from 0 to 1 over 500 ms, then optionally re-applies
        /// a transition on TransitionElement. When ctrl is given, the dialog's UiReadyDispatcher is
        /// queued once the fade completes.
        /// </summary>
        private void DoTransition(TransitionType transition, BaseInlineWindow ctrl,bool dispatch = true)
        {
            var story = new Storyboard();
            if (ctrl != null)
            {
                // Declared as null first so the lambda can refer to itself and unsubscribe after
                // its single run.
                EventHandler storyboardComplete = null;
               storyboardComplete = (sender, e) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (storyboardComplete != null) story.Completed -= storyboardComplete;
                        ctrl.UiReadyDispatcher();
                    }));
                };

               story.Completed += storyboardComplete;
            }
    
           

            var duration = new TimeSpan(0, 0, 0, 0, 500);

            // 3. Opacity animation
            var opacityAnimation = new DoubleAnimation
                                       {
                                           From = 0,
                                           To = 1.0,
                                           Duration = new Duration(duration),
                                           AutoReverse = false
                                       };
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
            story.Children.Add(opacityAnimation);


            // Begin(this) makes this template the animation target, so OpacityProperty here means
            // the template's own opacity.
            story.Begin(this);

            if (TransitionElement != null)
            {
                // true queues the swap on the transition element's dispatcher; false runs it
                // inline and so needs the caller to be on that element's thread.
                if (dispatch)
                {
                    TransitionElement.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var currentContent = TransitionElement.Content;
                        // must default the content before changing the transition
                        TransitionElement.Content = null;
                        TransitionElement.Transition = transition;
                        TransitionElement.Content = currentContent;
                    }));
                }
                else
                {
                    var currentContent = TransitionElement.Content;
                    // must default the content before changing the transition
                    TransitionElement.Content = null;
                    TransitionElement.Transition = transition;
                    TransitionElement.Content = currentContent;
                }
                
            }
        }

        

        /// <summary>
        /// Returns quietly on a null control. With clearExistingControls, each child implementing
        /// IDialogClose gets Closing before all children are removed. A same-typed child is reused
        /// only when loadOnlyFirstTime is set; otherwise the passed instance is added, even beside
        /// one of the same type.
        /// </summary>
        internal void LoadControl(BaseInlineWindow newControlType, bool loadOnlyFirstTime = false, bool clearExistingControls = false)
        {
            if (newControlType == null)
            {
                return;
            }

            if (clearExistingControls)
            {
                // This loop enumerates the live collection, unlike SendMessage and the button
                // handlers, which work on copies.
                foreach (var o in container.Children)
                {
                    var dClose = o as IDialogClose;
                    if (dClose != null)
                    {
                        dClose.Closing();
                    }
                }
                container.Children.Clear();
            }

            //EXISTING CNTL
            BaseInlineWindow existingControl = null;
            foreach (UIElement uiElement in container.Children)
            {
                var diagWind = uiElement as BaseInlineWindow;
                if (diagWind != null)
                {
                    if (diagWind.GetType() == newControlType.GetType())
                    {
                        // If several children share the type, the last one found is kept.
                        existingControl = diagWind;
                    }
                    else
                    {
                        diagWind.Visibility = Visibility.Collapsed;
                    }
                }
            }

            // Reuse path: the passed instance is discarded and the existing one is shown and
            // resized, but the template's Width is not reset.
            if (loadOnlyFirstTime && existingControl != null)
            {
                existingControl.OnDialogShown();
                existingControl.Visibility = Visibility.Visible;
                AdjustSize(existingControl);
                return;
            }

            // otherwise load contrl
            container.Children.Add(newControlType);

            // NaN means the dialog sizes itself; it is mapped to 0 so the template gets a numeric
            // width.
            var newWidth = newControlType.Width;
            if (double.IsNaN(newWidth))
            {
                newWidth = 0;
            }
            Width = newWidth;
            // OnDialogShown
            newControlType.OnDialogShown();
            
             AdjustSize(newControlType);
        }

        /// <summary>
        /// Caps the dialog's MaxHeight at the main form's height minus 275, never below 350, and
        /// sets this template's MinWidth from the dialog. For example, a form 900 high gives 625,
        /// and 500 gives 225, raised to 350. Does nothing without a dialog or main form.
        /// </summary>
        internal void AdjustSize(BaseInlineWindow ctrl, bool dispatch = true)
        {
            if (ctrl == null) return;
            if (Globals.MainForm == null) return;

            Action sz = new Action(() =>
            {

                double formHeight;
                // A NaN height fails this comparison and falls to the NaN branch, where 0 - 275 is
                // then raised to 350.
                if (Globals.MainForm.Height < Globals.MainForm.MinHeight)
                {
                    formHeight = Globals.MainForm.MinHeight;
                }
                else if (double.IsNaN(Globals.MainForm.Height))
                {
                    formHeight = 0;
                }
                else
                {
                    formHeight = Globals.MainForm.Height;
                }


                formHeight -= 275;
                if (formHeight < 350)
                {
                    formHeight = 350;
                }
                ctrl.MaxHeight = formHeight;


                // A dialog MinWidth of 400 gives the template 450; a zero MinWidth falls back to
                // 500.
                if (!double.IsNaN(ctrl.MinWidth) && ctrl.MinWidth > 0)
                {
                    double mainWidth = ctrl.MinWidth + 50;
                    MinWidth = mainWidth;
                }
                else
                {
                    MinWidth = 500;
                }

            });

            // Callers already on the dispatcher pass false to resize immediately, as the
            // parameterless overload does.
            if (dispatch)
            {
                Dispatcher.BeginInvoke(sz);
            }
            else
            {
                sz.Invoke();
            }
            
        }

        /// <summary>
        /// Queued; resizes only dialogs that are Visible at the time the action runs, and skips
        /// hidden or collapsed ones.
        /// </summary>
        internal void AdjustSize()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                
                foreach (UIElement uiElement in container.Children)
                {
                    var diagWind = uiElement as BaseInlineWindow;
                    if (diagWind != null)
                    {
                        if (diagWind.Visibility == Visibility.Visible)
                        {

                            AdjustSize(diagWind, false);
                        }
                    }
                
                }
             
            }));
          }

        /// <summary>
        /// Shows a fixed waiting text through ShowMessage; it stays until HideMessage, another
        /// ShowMessage or CloseAll.
        /// </summary>
        internal void ShowMessageWait()
        {
            ShowMessage("please wait...");
            
        }
        /// <summary>
        /// Invoke blocks the caller until the label is cleared on its own thread.
        /// </summary>
        internal void HideMessage()
        {
            lblMessageContainer.Dispatcher.Invoke(new Action(() => { lblMessageContainer.Content = null; }));
        }

        /// <summary>
        /// Replaces any current message with a gray, 16-point, left-aligned TextBlock. Invoke
        /// blocks until the label is updated, so this can be called from a worker thread.
        /// </summary>
        internal void ShowMessage(string message)
        {
            lblMessageContainer.Dispatcher.Invoke(new Action(() =>
                                                                 {
                                                                     lblMessageContainer.Content = new TextBlock
                                                                                                       {
                                                                                                           Text =
                                                                                                               message,
                                                                                                           FontSize = 16,
                                                                                                           TextAlignment
                                                                                                               =
                                                                                                               TextAlignment
                                                                                                               .Left,
                                                                                                           Foreground
                                                                                                               =
                                                                                                               SystemColors
                                                                                                               .
                                                                                                               GrayTextBrush
                                                                                                           ,
                                                                                                           VerticalAlignment
                                                                                                               =
                                                                                                               VerticalAlignment
                                                                                                               .Center,
                                                                                                           Margin
                                                                                                               =
                                                                                                               new
                                                                                                               Thickness
                                                                                                               (10,
                                                                                                                0,
                                                                                                                10,
                                                                                                                0)
                                                                                                       };
                                                                 }));
        }

        /// <summary>
        /// Forwards the first shared button to hosted dialogs by queuing OnBtn1Click on each one.
        /// Visibility is checked when the queued action runs, not at the click, so a dialog hidden
        /// in the meantime is skipped.
        /// </summary>
        private void btn1_Click(object sender, RoutedEventArgs e)
        {
            // Copied first so a handler that changes the children cannot disturb this loop.
            var array = Array.CreateInstance(typeof (UIElement), container.Children.Count);
            container.Children.CopyTo(array, 0);
            foreach (object obj in array)
            {
                var ctrl = obj as BaseInlineWindow;
                if (ctrl != null)
                {
                    var bc = ctrl as BaseInlineWindow;
                    if (bc != null)
                        bc.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (bc.Visibility == Visibility.Visible)
                            {
                                bc.OnBtn1Click();
                            }
                        }), null).Completed += (s1, e1) =>
                        {
                        };
                }
            }
        }

        /// <summary>
        /// Disables or enables the template and all its content through Invoke, and shows the
        /// progress indicator while disabled. The call blocks until both changes are made.
        /// </summary>
        internal void EnableDialog(bool isEnabled)
        {
            
            // Enable all controls
            EnableElement(this, isEnabled);

            SetVisibility(progress, isEnabled ? Visibility.Hidden : Visibility.Visible);
        }
        /// <summary>
        /// Same effect as EnableDialog but set directly, so it must be called on the dispatcher
        /// thread, as ShowControl(BaseInlineWindow) does from its queued action.
        /// </summary>
        internal void EnableDialogNonDispatch(bool isEnabled)
        {
            IsEnabled = isEnabled;

            progress.Visibility = isEnabled ? Visibility.Hidden : Visibility.Visible;
        }
     /// <summary>
     /// Marshals the change onto the element's own thread and waits for it.
     /// </summary>
     private void SetVisibility(UIElement el, Visibility visibility)
        {
            el.Dispatcher.Invoke(new Action(() => el.Visibility = visibility));
        }
     /// <summary>
     /// Like SetVisibility, but for IsEnabled, which WPF passes down to child elements.
     /// </summary>
     private void EnableElement(UIElement el, bool enabled)
        {
            el.Dispatcher.Invoke(new Action(() => el.IsEnabled = enabled));
        }

     /// <summary>
     /// Same forwarding as btn1_Click, calling OnBtn2Click on dialogs visible when the queued
     /// action runs.
     /// </summary>
     private void btn2_Click(object sender, RoutedEventArgs e)
     {
         var array = Array.CreateInstance(typeof(UIElement), container.Children.Count);
         container.Children.CopyTo(array, 0);
         foreach (object obj in array)
         {
             var ctrl = obj as BaseInlineWindow;
             if (ctrl != null)
             {
                 var bc = ctrl as BaseInlineWindow;
                 if (bc != null)
                     bc.Dispatcher.BeginInvoke(new Action(() =>
                     {
                         if (bc.Visibility == Visibility.Visible)
                         {
                             bc.OnBtn2Click();
                         }
                     }), null).Completed += (s1, e1) => { };
             }
         }
     }

     /// <summary>
     /// Same forwarding as btn1_Click, calling OnBtn3Click on dialogs visible when the queued
     /// action runs.
     /// </summary>
     private void btn3_Click(object sender, RoutedEventArgs e)
     {
         var array = Array.CreateInstance(typeof(UIElement), container.Children.Count);
         container.Children.CopyTo(array, 0);
         foreach (object obj in array)
         {
             var ctrl = obj as BaseInlineWindow;
             if (ctrl != null)
             {
                 var bc = ctrl as BaseInlineWindow;
                 if (bc != null)
                     bc.Dispatcher.BeginInvoke(new Action(() =>
                     {
                         if (bc.Visibility == Visibility.Visible)
                         {
                             bc.OnBtn3Click();
                         }
                     }), null).Completed += (s1, e1) => { };
             }
         }
     }

     /// <summary>
     /// InitializeComponent must run before any method here touches container, progress or
     /// lblMessageContainer.
     /// </summary>
     public InlineWindowTemplate()
     {
         InitializeComponent();
     }
    }
}
