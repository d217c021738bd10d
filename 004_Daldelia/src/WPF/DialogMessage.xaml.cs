/*
 * Builds message dialogs of several kinds. The static Show helpers chain a no-op task to a
 * continuation on the main form's UI scheduler, and that continuation creates a DialogMessage and
 * shows it in the global template, so the helpers can be called from any thread and return before
 * the dialog appears. OnDialogShown picks the title, runs CustomOnShown, labels the buttons by
 * type and records which actions Enter and Escape trigger. Each button click closes all dialogs
 * before invoking its custom handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MahApps.Metro.Controls;

namespace Daldelia.WPF
{
    // Helper class to view message dialogs.
    public partial class DialogMessage : BaseInlineWindow
    {
        /// <summary>
        /// Raw title; the Title getter lowercases it on every read.
        /// </summary>
        private String _title = null;
        /// <summary>
        /// Set in OnDialogShown and used by OnMessageReceive for Enter and Escape; both are null
        /// until the dialog is shown.
        /// </summary>
        private Action defaultButtonAction = null;
        private Action cancelButtonAction = null;

        public DialogMessage()
        {
            this.InitializeComponent();
        }

        public enum MessageType
        {
            Info,
            Warning,
            Error,
            Question,
            /// <summary>
            /// Unlike the other kinds, this one has no default title in OnDialogShown.
            /// </summary>
            QuestionCustom1
        }

        public MessageType Type
        {
            get;
            set;
        }

        public String Message
        {
            get
            {
                return this.tbMessage.Text;
            }
            // A null value collapses the text block and keeps the old text; a non-null value sets
            // the text but does not make the block visible again.
            set
            {
                if (value == null)
                    Daldelia.MyUtility.WpfUtility.SetVisibility(this.tbMessage, System.Windows.Visibility.Collapsed);
                else
                    this.tbMessage.Text = value;
            }
        }

        internal Action CustomOkHandler
        {
            get;
            set;
        }

        internal Action CustomCancelHandler
        {
            get;
            set;
        }

        /// <summary>
        /// The static Show helpers never set this; it must be assigned on the instance.
        /// </summary>
        internal Action CustomButton3Handler
        {
            get;
            set;
        }

        internal Action<DialogMessage> CustomOnShown
        {
            get;
            set;
        }

        public String Title
        {
            // A null title reads as empty; "Error Loading" reads as "error loading".
            get
            {
                if (this._title == null)
                    return String.Empty;
                return this._title.ToLower();
            }
            set
            {
                this._title = value;
            }
        }

        // If this is set to true, DialogQuestion will get Cancel button.
        internal Boolean ShowQuestionCancel
        {
            get;
            set;
        }

        public static void ShowError(String title, String msg, params object[] args)
        {
            // The no-op task exists only so the continuation can run on the UI scheduler. msg is a
            // format string, so literal braces must be doubled; a FormatException lands in the
            // discarded continuation task, not with the caller.
            System.Threading.Tasks.Task.Factory.StartNew(() => { return; }).ContinueWith(t =>
                {
                    Globals.InlineWindowTemplate.ShowControl(new DialogMessage()
                    {
                        Type = MessageType.Error,
                        Message = String.Format(msg, args),
                        Title = title
                    });
                }, Globals.MainForm.UIScheduler);
        }

        public static void ShowErrorWithHandler(String title, String msg, Action handler, params object[] args)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => { return; }).ContinueWith(t =>
                {
                    Globals.InlineWindowTemplate.ShowControl(new DialogMessage()
                    {
                        Type = MessageType.Error,
                        Message = String.Format(msg, args),
                        Title = title,
                        CustomOkHandler = handler
                    });
                }, Globals.MainForm.UIScheduler);
        }

        /// <summary>
        /// Blank list items are filtered out only to decide whether a Details section is added. For
        /// example, ("t", "Failed", "a", "b") yields "Failed", a blank line, "Details:", then "
        /// -&gt; a" and "   -&gt; b" on separate lines.
        /// </summary>
        public static void ShowErrorWithList(String title, String msg, params String[] listItems)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(msg);

            // Add optional details
            List<String> lstItems = null;
            if (listItems != null)
                lstItems = listItems.Where(i => !String.IsNullOrWhiteSpace(i)).ToList();

            if (lstItems != null && lstItems.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.Append("Details:");
                sb.AppendLine();

                for (int i = 0; i < listItems.Length; i++)
                {
                    sb.AppendFormat("   -> {0}", listItems[i]);
                    if (i < listItems.Length - 1)
                        sb.AppendLine();
                }
            }

            // The built text is passed as the argument to "{0}", so braces in the message or the
            // items are not read as placeholders.
            DialogMessage.ShowError(title, "{0}", sb.ToString());
        }

        /// <summary>
        /// args follows optional parameters, so format arguments can be passed only after every
        /// optional argument is given positionally.
        /// </summary>
        public static void ShowInfo(String msg, Action<DialogMessage> customOnShown = null, String title = null, Action okHandler = null, params object[] args)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => { return; }).ContinueWith(t =>
                {
                    Globals.InlineWindowTemplate.ShowControl(new DialogMessage()
                    {
                        Type = MessageType.Info,
                        Message = String.Format(msg, args),
                        CustomOnShown = customOnShown,
                        Title = title,
                        CustomOkHandler = okHandler
                    });
                }, Globals.MainForm.UIScheduler);
        }

        public static void ShowQuestion(String msg, Action okHandler, params object[] args)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => { return; }).ContinueWith(t =>
                {
                    Globals.InlineWindowTemplate.ShowControl(new DialogMessage()
                    {
                        Type = MessageType.Question,
                        Message = String.Format(msg, args),
                        CustomOkHandler = okHandler
                    });
                }, Globals.MainForm.UIScheduler);
        }

        /// <summary>
        /// A null msg skips formatting, and the Message setter then collapses the text block.
        /// </summary>
        public static void ShowQuestion(String title, String msg, Action<DialogMessage> customOnShown, Action okHandler, Action cancelHandler = null, Boolean showCancel = false, params object[] args)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => { return; }).ContinueWith(t =>
                {
                    Globals.InlineWindowTemplate.ShowControl(new DialogMessage()
                    {
                        Title = title,
                        Type = MessageType.Question,
                        Message = (msg != null) ? String.Format(msg, args) : null,
                        CustomOkHandler = okHandler,
                        CustomCancelHandler = cancelHandler,
                        CustomOnShown = customOnShown,
                        ShowQuestionCancel = showCancel
                    });
                }, Globals.MainForm.UIScheduler);
        }

        #region Events

        internal override void OnDialogShown()
        {
            base.OnDialogShown();

            String title = null;

            // An explicit Title wins. QuestionCustom1 without a Title reaches the throw.
            if (!String.IsNullOrWhiteSpace(this.Title))
                title = this.Title;
            else if (this.Type == MessageType.Info)
                title = Globals.Instance.TranslationManager.GetText("Dialog_MessageBoxInformation_Title", "Information").ToLower();
            else if (this.Type == MessageType.Warning)
                title = Globals.Instance.TranslationManager.GetText("Dialog_MessageBoxWarning_Title", "Warning").ToLower();
            else if (this.Type == MessageType.Error)
                title = Globals.Instance.TranslationManager.GetText("Dialog_MessageBoxError_Title", "Error").ToLower();
            else if (this.Type == MessageType.Question)
                title = Globals.Instance.TranslationManager.GetText("Dialog_MessageBoxQuestion_Title", "Question").ToLower();
            else
                throw new Exception("Unsupported message type.");

            this.SetTitle(title);

            // The callback runs after the title is set but before the buttons are labelled, so
            // button changes it makes are overwritten below.
            if (this.CustomOnShown != null)
                this.CustomOnShown(this);

            // Yes and No map to buttons 1 and 2, so Enter answers Yes and Escape answers No.
            // Button 3, which the base collapsed, is shown as Cancel only on request.
            if (this.Type == MessageType.Question)
            {
                this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_Yes", "Yes").ToLower(), Globals.Instance.TranslationManager.GetText("Common_Button_No", "No").ToLower());
                this.defaultButtonAction = OnBtn1Click;
                this.cancelButtonAction = OnBtn2Click;

                if (this.ShowQuestionCancel)
                    this.SetupButton3(Globals.Instance.TranslationManager.GetText("Common_Button_Cancel", "Cancel").ToLower());
            }
            else if (this.Type == MessageType.QuestionCustom1)
            {
                // This kind always shows a third button in addition to Yes and the first skip
                // option.
                this.SetupButtons(Globals.Instance.TranslationManager.GetText("Common_Button_Yes", "Yes").ToLower(), Globals.Instance.TranslationManager.GetText("Dialog_OptimizeDaldelia_Button_SkipForThisVersion", "Skip for this version").ToLower());
                this.defaultButtonAction = OnBtn1Click;
                this.cancelButtonAction = OnBtn2Click;
                this.SetupButton3(Globals.Instance.TranslationManager.GetText("Dialog_OptimizeDaldelia_Button_SkipAlways", "Skip always").ToLower());
            }
            else
            {
                this.SetupButtonsOk();
                this.defaultButtonAction = OnBtn1Click;
                // With no cancel action, Escape just closes the dialog and no handler runs.
                this.cancelButtonAction = null;
            }
        }

        internal override void OnBtn1Click()
        {
            base.OnBtn1Click();

            // The dialogs are closed first, and only then does the custom handler run.
            this.CloseAll();

            if (this.CustomOkHandler != null)
                this.CustomOkHandler();
        }

        internal override void OnBtn2Click()
        {
            base.OnBtn1Click();

            this.CloseAll();

            if (this.CustomCancelHandler != null)
                this.CustomCancelHandler();
        }

        internal override void OnBtn3Click()
        {
            // Reached only for Question dialogs with ShowQuestionCancel or QuestionCustom1, since
            // the third button is collapsed otherwise.
            base.OnBtn3Click();

            this.CloseAll();

            if (this.CustomButton3Handler != null)
                this.CustomButton3Handler();
        }

        /// <summary>
        /// Both keys return true even when nothing runs, for example Enter before OnDialogShown has
        /// set defaultButtonAction.
        /// </summary>
        internal override Boolean OnMessageReceive(InlineWindowTemplate.DialogMessage message)
        {
            if (message == InlineWindowTemplate.DialogMessage.KeyEscape)
            {
                if (this.cancelButtonAction != null)
                    this.cancelButtonAction();
                else
                    this.CloseAll();

                return true;
            }
            else if (message == InlineWindowTemplate.DialogMessage.KeyEnter)
            {
                if (this.defaultButtonAction != null)
                    this.defaultButtonAction();

                return true;
            }
            return false;
        }
        #endregion
    }
}
