/*
 * Runs a four-page first-run wizard inside an inline dialog. OnDialogShown builds the pages into
 * container. From then on, the shared 1-based _currentStep and _allSteps decide which page is
 * visible, the title, the button captions and the "step x of y" message. Btn3 advances the wizard;
 * past the last page it closes the dialog, calls Apply on the languages, explorer and theme pages
 * in container order, then calls Finalizer. Btn2 steps back, and Btn1 closes without applying but
 * still calls Finalizer. The translation event re-renders the texts, and Dispose unhooks it and
 * disposes the pages.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Daldelia.MyUtility;
using Daldelia.Types;
using System.Windows.Controls;

namespace Daldelia.WPF {
    /// <summary>
    /// Interaction logic for DialogInitialWizard.xaml
    /// </summary>
    public partial  class DialogInitialWizard : BaseInlineWindow, IDisposable {

        #region constructor

        /// <summary>
        /// The subscription made here is undone only in Dispose, so a wizard that is never disposed
        /// stays hooked to the global event.
        /// </summary>
        public DialogInitialWizard() {
            InitializeComponent();

            Globals.Instance.Events.TranslationRequested += Events_TranslationRequested;
        }

        #endregion

        #region properties

        /// <summary>
        /// Number of wizard pages. It is zero until OnDialogShown fills container, then it equals
        /// the child count, which is 4.
        /// </summary>
        int _allSteps = 0;

        #endregion

        #region fields

        /// <summary>
        /// 1-based index of the visible page. The Btn2 and Btn3 handlers keep it between 1 and
        /// _allSteps, and ShowCurrentStep subtracts one to index container.Children.
        /// </summary>
        int _currentStep = 1;

        #endregion

        #region event translation

        /// <summary>
        /// Re-renders every translated text for the current step when a translation is requested;
        /// the page controls themselves are not touched here.
        /// </summary>
        void Events_TranslationRequested(object sender, EventArgs e) {
            SetupTitle();
            SetButtonNames();
            WriteCurrentStepNumber();
        }

        #endregion

        #region events

        #region events initialWizard

        /// <summary>
        /// Called with this dialog once the wizard closes, either on finish (through the finally,
        /// even if an Apply throws) or via Btn1. A null value is skipped, and Btn2 never calls it.
        /// </summary>
        internal Action<IDisposable> Finalizer { get; set; }

        #endregion

        #endregion

        #region overrides

        #region overrides onDialogShown

        /// <summary>
        /// The pages are rebuilt on every show, and clearing first keeps a second show from
        /// doubling the steps. They are added collapsed in the order welcome, languages, explorer,
        /// theme, which fixes the step numbers 1 to 4 that SetupTitle relies on.
        /// </summary>
        internal override void OnDialogShown() {
            base.OnDialogShown();

            SetupTitle();

            container.Children.Clear();
            container.Children.Add(new InitialWizardWelcome() { Visibility = Visibility.Collapsed, Height = 425, MinWidth = 500, });
            container.Children.Add(new InitialWizardLanguages() { Visibility = Visibility.Collapsed, Height = 425, MinWidth = 500, });
            container.Children.Add(new InitialWizardExplorer() { Visibility = Visibility.Collapsed, Height = 425, MinWidth = 500, });
            container.Children.Add(new InitialWizardTheme() { Visibility = Visibility.Collapsed, Height = 425, MinWidth = 500, });

            // This must be set before SetButtonNames and ShowCurrentStep, since both compare
            // against it. If it were still 0, step 1 would count as the last step and show the
            // finish caption.
            _allSteps = container.Children.Count;
            SetButtonNames();

            TrySetDefaultStyleAndEnable(Btn1, "SquareButtonStyle");
            TrySetDefaultStyleAndEnable(Btn2, "SquareButtonStyle");
            TrySetDefaultStyleAndEnable(Btn3, "AccentedDialogSquareButton");
            ShowCurrentStep();
        }

        /// <summary>
        /// Picks the title by step number. Steps 2, 3 and 4 have their own keys, and any other
        /// value, including 1, falls back to the welcome title. Every title is lower-cased.
        /// </summary>
        void SetupTitle() {
            if(_currentStep == 2) {
                base.SetTitle(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_SubtitleLanguages_Title, "Please select your subtitle languages").ToLower(), preserveLabelContent: true);
                return;
            }
            if(_currentStep == 3) {
                base.SetTitle(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_ExplorerIntegration_Title, "Windows Explorer integration (optional)").ToLower(), preserveLabelContent: true);
                return;
            }
            if(_currentStep == 4) {
                base.SetTitle(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_SelectTheme_Title, "Select your theme").ToLower(), preserveLabelContent: true);
                return;
            }
            base.SetTitle(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Welcome_Title, "Welcome to Daldelia 5").ToLower(), preserveLabelContent: true);
        }

        #endregion


        #region overrides onBtn3Click
        /// <summary>
        /// Acts as next or finish. The loop stops at the first visible page. CanContinue is
        /// consulted only when that page is the languages page, and a false result leaves the
        /// wizard on it without any change.
        /// </summary>
        internal override void OnBtn3Click() {
            base.OnBtn3Click();

            foreach(var obj in container.Children) {
                var control = obj as UserControl;
                if(control == null) continue;

                if(control.Visibility == System.Windows.Visibility.Visible) {
                    var ctrl = control as InitialWizardLanguages;

                    if(ctrl == null) break;
                    if(ctrl.CanContinue() == false) return;

                    break;
                }
            }

            // Example: on step 3 of 4 this moves to step 4 and returns. Pressing again on step 4
            // falls through to closing and applying.
            if(_currentStep < _allSteps) {

                _currentStep++;
                WriteCurrentStepNumber();

                ShowCurrentStep();

                SetupTitle();
                SetButtonNames();
                return;
            }



            // The dialog closes before the pages apply their settings. Apply is chosen by page
            // type in container order; the welcome page matches none of the casts and is passed
            // over.
            CloseAll();
            try {
                foreach(var obj in container.Children) {
                    var control = obj as UserControl;
                    if(control == null) continue;

                    var ctrl = control as InitialWizardLanguages;
                    if(ctrl != null) {
                        ctrl.Apply();
                        continue;
                    }

                    var ctrl2 = control as InitialWizardExplorer;
                    if(ctrl2 != null) {
                        ctrl2.Apply();
                        continue;
                    }

                    var ctrl3 = control as InitialWizardTheme;
                    if(ctrl3 != null) {
                        ctrl3.Apply();
                    }

                }
            } finally {

                // Placing this in the finally notifies the caller even if an Apply throws; the
                // exception still propagates afterwards.
                if(Finalizer != null) Finalizer(this);

            }


        }

        #endregion

        #region overrides onBtn2Click

        /// <summary>
        /// Back: on step 1 the step stays at 1, and the title and captions are refreshed either
        /// way.
        /// </summary>
        internal override void OnBtn2Click() {
            base.OnBtn2Click();

            if(_currentStep > 1) {
                _currentStep--;
                WriteCurrentStepNumber();

                ShowCurrentStep();
            }

            SetupTitle();
            SetButtonNames();
        }

        #endregion

        #region overrides onBtn1Click

        /// <summary>
        /// Skip: closes without calling Apply on any page, but Finalizer still runs.
        /// </summary>
        internal override void OnBtn1Click() {
            base.OnBtn1Click();

            CloseAll();


            if(Finalizer != null) Finalizer(this);

        }

        #endregion


        /// <summary>
        /// The first SetupButtons caption is skip (handled by OnBtn1Click), the second is back
        /// (OnBtn2Click), and Btn3 shows next or finish. Step 1 passes null for back, and the last
        /// step shows finish. With 4 steps, step 4 gets skip/back/finish and step 2 gets
        /// skip/back/next.
        /// </summary>
        private void SetButtonNames() {
            if(_currentStep >= _allSteps) {
                SetupButtons(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Skip, "skip").ToLower(), Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Back, "< back").ToLower());
                SetupButton3(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Finish, "finish").ToLower());
                return;
            }


            if(_currentStep <= 1) {
                SetupButtons(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Skip, "skip").ToLower(), null);
                SetupButton3(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Next, "next >").ToLower());
                return;
            }

            SetupButtons(
                Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Skip, "skip").ToLower(),
                Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Back, "< back").ToLower()
                );
            SetupButton3(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Button_Next, "next >").ToLower());
        }

        /// <summary>
        /// Starts the welcome page's animation once the UI is ready, but only while step 1 is
        /// current. The count check guards against indexing into an empty container.
        /// </summary>
        internal override void UiReadyDispatcher() {
            if(_currentStep == 1 && container.Children.Count >= _currentStep) {
                var ctrl = container.Children[_currentStep - 1] as InitialWizardWelcome;
                if(ctrl != null) ctrl.DispatchAnimation();
            }

        }

        #endregion

        #region methods


        /// <summary>
        /// Clamps the step into 1.._allSteps before indexing; for example, _currentStep 5 with 4
        /// pages would show index 3. Every other page is collapsed. The chosen page gets
        /// OnDisplayed (explorer, languages or theme only), has its MinWidth applied to the dialog,
        /// and is made visible.
        /// </summary>
        private void ShowCurrentStep() {
            container.Dispatcher.Invoke(new Action(delegate {
                var current = _currentStep;
                if(current < 1)
                    current = 1;
                else if(current > _allSteps)
                    current = _allSteps;

                var currentIndex = current - 1;

                // The bound is _allSteps rather than Children.Count; both are 4 after
                // OnDialogShown.
                for(var i = 0; i < _allSteps; i++) {
                    if(i != currentIndex)
                        WpfUtility.SetVisibility(container.Children[i], Visibility.Collapsed);
                    else {
                        if(container.Children[i] is InitialWizardExplorer) {
                            var ctrl = container.Children[i] as InitialWizardExplorer;
                            if(ctrl != null) ctrl.OnDisplayed();
                        } else if(container.Children[i] is InitialWizardLanguages) {
                            var ctrl = container.Children[i] as InitialWizardLanguages;
                            if(ctrl != null) ctrl.OnDisplayed();
                        } else if(container.Children[i] is InitialWizardTheme) {
                            var ctrl = container.Children[i] as InitialWizardTheme;
                            if(ctrl != null) ctrl.OnDisplayed();
                        }

                        // The dialog is resized before the page turns visible.
                        this.SetMinWidth(container.Children[i]);

                        WpfUtility.SetVisibility(container.Children[i], Visibility.Visible);
                    }
                }
            }));
        }

        /// <summary>
        /// Copies a page's MinWidth onto the dialog (OnDialogShown gives every page 500), or sets 0
        /// when the value is NaN or not positive. It then asks the host window to re-fit. Nothing
        /// happens for a non-Control element or when Wnd is null.
        /// </summary>
        private void SetMinWidth(UIElement el) {
            var ctrl = el as Control;
            if(ctrl == null) return;
            if(Wnd == null) return;

            ctrl.Dispatcher.Invoke(new Action(delegate {
                var minWidth = ctrl.MinWidth;
                if(double.IsNaN(minWidth) == false && minWidth > 0) {
                    this.Dispatcher.Invoke(new Action(delegate {
                        this.MinWidth = minWidth;
                        AdjustSize();
                    }));
                } else {
                    this.Dispatcher.Invoke(new Action(delegate {
                        this.MinWidth = 0;
                        AdjustSize();
                    }));
                }
            }));
        }

        private void AdjustSize() {
            if(Wnd == null) return;
            Wnd.AdjustSize(this, true);
        }

        /// <summary>
        /// Reports progress through the host window's message area, for example "step 2 of 4".
        /// </summary>
        private void WriteCurrentStepNumber() {
            Wnd.ShowMessage(String.Format(Globals.Instance.TranslationManager.GetText(Daldelia.Types.Translation.TranslationKeys.Dialog_InitialWizard_Field_CurrentStep, "step {0} of {1}"), _currentStep, _allSteps));
        }



        #endregion

        #region IDisposable Members

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        bool _isDisposed = false;
        public void Dispose() {
            if(_isDisposed) return;
            _isDisposed = true;

            Globals.Instance.Events.TranslationRequested -= Events_TranslationRequested;

            // Disposes each page that implements IDisposable, then clears container so the pages
            // are dropped.
            foreach(var obj in container.Children) {
                var disposable = obj as IDisposable;
                if(disposable == null) continue;

                disposable.Dispose();
            }

            container.Children.Clear();
        }

        #endregion

    }

}
