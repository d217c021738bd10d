#region Using

using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

#endregion

namespace Daldelia.SubtitleEditor
{
    /// <summary>
    /// Asks the comment that goes with a published subtitle. OK returns it in <see cref="Comment"/>.
    /// </summary>
    public sealed class FrmPublish : Form
    {
        #region Private fields

        private IContainer components;
        private Label lblComment;
        private TextBox txtComment;
        private Button btnOK;
        private Button btnCancel;

        #endregion Private fields

        #region Ctor

        /// <summary>
        /// Ctor. The caption is the host's text of the Publish command; without a resource
        /// manager the key itself is shown, as in FrmMain.
        /// </summary>
        public FrmPublish(ResourceManager resourceManager)
        {
            InitializeComponent();
            const string name = "SubtitleEditor_FrmMain_Menu_File_PublishSubtitle";
            string caption = resourceManager == null ? name : resourceManager.GetString(name);
            Text = caption.Replace("&", string.Empty).TrimEnd('.');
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
            this.lblComment = new Label();
            this.txtComment = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lblComment
            // 
            this.lblComment.AutoSize = true;
            this.lblComment.Location = new Point(9, 9);
            this.lblComment.Name = "lblComment";
            this.lblComment.Text = "&Comment:";
            // 
            // txtComment
            // 
            this.txtComment.Location = new Point(12, 28);
            this.txtComment.Name = "txtComment";
            this.txtComment.Size = new Size(360, 20);
            this.txtComment.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(216, 60);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(297, 60);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // FrmPublish
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(384, 95);
            this.Controls.Add(this.lblComment);
            this.Controls.Add(this.txtComment);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmPublish";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer

        #region Public properties

        /// <summary>
        /// Comment.
        /// </summary>
        public string Comment
        {
            get { return txtComment.Text; }
        }

        #endregion Public properties
    }
}
