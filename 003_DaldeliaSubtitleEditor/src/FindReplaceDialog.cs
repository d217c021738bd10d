#region Using

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion

namespace Daldelia.SubtitleEditor
{
    /// <summary>
    /// Find dialog of the editor. Find Next raises <see cref="FindNext"/> while the dialog stays
    /// open; Cancel or Esc hides it, so the owner can show it again with the same text and options.
    /// </summary>
    public sealed class FindReplaceDialog : Form
    {
        #region Private fields

        private IContainer components;
        private Label lblFindWhat;
        private TextBox txtFindWhat;
        private CheckBox chkMatchCase;
        private CheckBox chkMatchWholeWord;
        private GroupBox grpDirection;
        private RadioButton rbUp;
        private RadioButton rbDown;
        private Button btnFindNext;
        private Button btnCancel;

        #endregion Private fields

        #region Ctor

        /// <summary>
        /// Ctor.
        /// </summary>
        public FindReplaceDialog()
        {
            InitializeComponent();
        }

        #endregion Ctor

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Dispose

        #region Designer

        private void InitializeComponent()
        {
            this.lblFindWhat = new Label();
            this.txtFindWhat = new TextBox();
            this.chkMatchCase = new CheckBox();
            this.chkMatchWholeWord = new CheckBox();
            this.grpDirection = new GroupBox();
            this.rbUp = new RadioButton();
            this.rbDown = new RadioButton();
            this.btnFindNext = new Button();
            this.btnCancel = new Button();
            this.grpDirection.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblFindWhat
            // 
            this.lblFindWhat.AutoSize = true;
            this.lblFindWhat.Location = new Point(9, 15);
            this.lblFindWhat.Name = "lblFindWhat";
            this.lblFindWhat.Text = "Fi&nd what:";
            // 
            // txtFindWhat
            // 
            this.txtFindWhat.Location = new Point(75, 12);
            this.txtFindWhat.Name = "txtFindWhat";
            this.txtFindWhat.Size = new Size(200, 20);
            this.txtFindWhat.TabIndex = 0;
            // 
            // chkMatchCase
            // 
            this.chkMatchCase.AutoSize = true;
            this.chkMatchCase.Location = new Point(12, 45);
            this.chkMatchCase.Name = "chkMatchCase";
            this.chkMatchCase.TabIndex = 1;
            this.chkMatchCase.Text = "Match &case";
            // 
            // chkMatchWholeWord
            // 
            this.chkMatchWholeWord.AutoSize = true;
            this.chkMatchWholeWord.Location = new Point(12, 68);
            this.chkMatchWholeWord.Name = "chkMatchWholeWord";
            this.chkMatchWholeWord.TabIndex = 2;
            this.chkMatchWholeWord.Text = "Match &whole word only";
            // 
            // grpDirection
            // 
            this.grpDirection.Controls.Add(this.rbUp);
            this.grpDirection.Controls.Add(this.rbDown);
            this.grpDirection.Location = new Point(160, 38);
            this.grpDirection.Name = "grpDirection";
            this.grpDirection.Size = new Size(115, 48);
            this.grpDirection.TabIndex = 3;
            this.grpDirection.TabStop = false;
            this.grpDirection.Text = "Direction";
            // 
            // rbUp
            // 
            this.rbUp.AutoSize = true;
            this.rbUp.Location = new Point(8, 20);
            this.rbUp.Name = "rbUp";
            this.rbUp.Text = "&Up";
            // 
            // rbDown
            // 
            this.rbDown.AutoSize = true;
            this.rbDown.Checked = true;
            this.rbDown.Location = new Point(55, 20);
            this.rbDown.Name = "rbDown";
            this.rbDown.Text = "&Down";
            // 
            // btnFindNext
            // 
            this.btnFindNext.Location = new Point(290, 10);
            this.btnFindNext.Name = "btnFindNext";
            this.btnFindNext.Size = new Size(75, 23);
            this.btnFindNext.TabIndex = 4;
            this.btnFindNext.Text = "&Find Next";
            this.btnFindNext.Click += new EventHandler(this.btnFindNext_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(290, 39);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            // 
            // FindReplaceDialog
            // 
            this.AcceptButton = this.btnFindNext;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(377, 96);
            this.Controls.Add(this.lblFindWhat);
            this.Controls.Add(this.txtFindWhat);
            this.Controls.Add(this.chkMatchCase);
            this.Controls.Add(this.chkMatchWholeWord);
            this.Controls.Add(this.grpDirection);
            this.Controls.Add(this.btnFindNext);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FindReplaceDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Find";
            this.grpDirection.ResumeLayout(false);
            this.grpDirection.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer

        #region Public properties

        /// <summary>
        /// Text to find.
        /// </summary>
        public string FindWhat
        {
            get { return txtFindWhat.Text; }
            set { txtFindWhat.Text = value; }
        }

        /// <summary>
        /// Replacement text; the editor offers no replace, so the dialog shows only the find part.
        /// </summary>
        public string ReplaceWith
        {
            get;
            set;
        }

        /// <summary>
        /// Hides the Up/Down direction choice.
        /// </summary>
        public bool HideUpDown
        {
            get { return !grpDirection.Visible; }
            set { grpDirection.Visible = !value; }
        }

        /// <summary>
        /// Match case.
        /// </summary>
        public bool MatchCase
        {
            get { return chkMatchCase.Checked; }
            set { chkMatchCase.Checked = value; }
        }

        /// <summary>
        /// Match whole word only.
        /// </summary>
        public bool MatchWholeWord
        {
            get { return chkMatchWholeWord.Checked; }
            set { chkMatchWholeWord.Checked = value; }
        }

        #endregion Public properties

        #region Events

        /// <summary>
        /// Raised by Find Next; the dialog stays open.
        /// </summary>
        public event EventHandler FindNext;

        private void btnFindNext_Click(object sender, EventArgs e)
        {
            EventHandler handler = FindNext;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each time the dialog is shown, the search box has the focus with its text selected, so typing replaces it.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                ActiveControl = txtFindWhat;
                txtFindWhat.SelectAll();
            }
        }

        #endregion Events
    }
}
