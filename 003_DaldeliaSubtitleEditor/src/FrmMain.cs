/*
 * Shows one subtitle text per disc in a single rich text box and switches between them through
 * View menu items whose Tag holds the disc index. LoadSubtitle builds the Subtitles array and the
 * View menu, and AcceptChanges copies that array into SubtitlesOriginal as the baseline for change
 * detection. Before any comparison, UnbindCurrentSubtitle writes the box text back into the
 * checked disc's slot, so both publishing and closing call it first. Publishing asks for a comment
 * in FrmPublish and raises PublishSubtitle with the array. Closing with edits asks whether to save
 * and stays open unless the answer is No.
 */
#region Using

using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

#endregion

namespace Daldelia.SubtitleEditor
{
    /// <summary>
    /// Main form.
    /// </summary>
    public sealed class FrmMain : Form, IDisposable
    {
        #region Private fields

        private const string Caption = "Subtitle Editor";
        private IContainer components;
        private MenuStrip menuMain;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuFileExit;
        private ToolStripMenuItem mnuEdit;
        private ToolStripMenuItem mnuView;
        private ToolStripMenuItem mnuEditFind;
        private ToolStripMenuItem mnuEditFindNext;
        private ToolStripMenuItem mnuFilePublishSubtitle;
        private ToolStripSeparator toolStripSeparator1;
        private StatusStrip statusMain;
        private RichTextBox rtbSubtitle;
        private readonly ResourceManager _resourceManager;
        /// <summary>
        /// Subtitle title passed to LoadSubtitle, inserted into the window caption by RefreshTitle.
        /// </summary>
        private string Title;
        /// <summary>
        /// Baseline copy made by AcceptChanges; AreSubtitlesEdited compares Subtitles against it
        /// element by element.
        /// </summary>
        private string[] SubtitlesOriginal;

        #endregion Private fields

        #region Ctor

        /// <summary>
        /// Chains with a null resource manager, so GetString returns the resource keys themselves
        /// as captions.
        /// </summary>
        private FrmMain() : this(null) { }

        /// <summary>
        /// Ctor.
        /// </summary>
        public FrmMain(ResourceManager resourceManager)
        {
            // Must be assigned before the GetString calls below, which overwrite the captions
            // InitializeComponent set.
            this._resourceManager = resourceManager;
            InitializeComponent();
            mnuFile.Text = GetString("SubtitleEditor_FrmMain_Menu_File");
            mnuFilePublishSubtitle.Text = GetString("SubtitleEditor_FrmMain_Menu_File_PublishSubtitle");
            mnuFileExit.Text = GetString("SubtitleEditor_FrmMain_Menu_File_Exit");
            mnuEdit.Text = GetString("SubtitleEditor_FrmMain_Menu_Edit");
            mnuEditFind.Text = GetString("SubtitleEditor_FrmMain_Menu_Edit_Find");
            mnuEditFindNext.Text = GetString("SubtitleEditor_FrmMain_Menu_Edit_FindNext");
            mnuView.Text = GetString("SubtitleEditor_FrmMain_Menu_View");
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmMain));
            this.menuMain = new MenuStrip();
            this.mnuFile = new ToolStripMenuItem();
            this.mnuFilePublishSubtitle = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.mnuFileExit = new ToolStripMenuItem();
            this.mnuEdit = new ToolStripMenuItem();
            this.mnuEditFind = new ToolStripMenuItem();
            this.mnuEditFindNext = new ToolStripMenuItem();
            this.mnuView = new ToolStripMenuItem();
            this.statusMain = new StatusStrip();
            this.rtbSubtitle = new RichTextBox();
            this.menuMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuMain
            // 
            this.menuMain.Items.AddRange(new ToolStripItem[] {
            this.mnuFile,
            this.mnuEdit,
            this.mnuView});
            this.menuMain.Location = new Point(0, 0);
            this.menuMain.Name = "menuMain";
            this.menuMain.RenderMode = ToolStripRenderMode.Professional;
            this.menuMain.Size = new Size(784, 24);
            this.menuMain.TabIndex = 0;
            this.menuMain.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new ToolStripItem[] {
            this.mnuFilePublishSubtitle,
            this.toolStripSeparator1,
            this.mnuFileExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new Size(37, 20);
            this.mnuFile.Text = "&File";
            // 
            // mnuFilePublishSubtitle
            // 
            this.mnuFilePublishSubtitle.Name = "mnuFilePublishSubtitle";
            this.mnuFilePublishSubtitle.ShortcutKeys = Keys.Control | Keys.P;
            this.mnuFilePublishSubtitle.Size = new Size(205, 22);
            this.mnuFilePublishSubtitle.Text = "&Publish subtitle...";
            this.mnuFilePublishSubtitle.Click += new EventHandler(this.mnuFilePublishSubtitle_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(202, 6);
            // 
            // mnuFileExit
            // 
            this.mnuFileExit.Name = "mnuFileExit";
            this.mnuFileExit.Size = new Size(205, 22);
            this.mnuFileExit.Text = "E&xit";
            this.mnuFileExit.Click += new EventHandler(this.mnuFileExit_Click);
            // 
            // mnuEdit
            // 
            this.mnuEdit.DropDownItems.AddRange(new ToolStripItem[] {
            this.mnuEditFind,
            this.mnuEditFindNext});
            this.mnuEdit.Name = "mnuEdit";
            this.mnuEdit.Size = new Size(39, 20);
            this.mnuEdit.Text = "&Edit";
            // 
            // mnuEditFind
            // 
            this.mnuEditFind.Name = "mnuEditFind";
            this.mnuEditFind.ShortcutKeys = Keys.Control | Keys.F;
            this.mnuEditFind.Size = new Size(146, 22);
            this.mnuEditFind.Text = "&Find...";
            this.mnuEditFind.Click += new EventHandler(this.mnuEditFind_Click);
            // 
            // mnuEditFindNext
            // 
            this.mnuEditFindNext.Name = "mnuEditFindNext";
            this.mnuEditFindNext.ShortcutKeys = Keys.F3;
            this.mnuEditFindNext.Size = new Size(146, 22);
            this.mnuEditFindNext.Text = "Find &Next";
            this.mnuEditFindNext.Click += new EventHandler(this.mnuEditFindNext_Click);
            // 
            // mnuView
            // 
            this.mnuView.Name = "mnuView";
            this.mnuView.Size = new Size(44, 20);
            this.mnuView.Text = "&View";
            // 
            // statusMain
            // 
            this.statusMain.Location = new Point(0, 542);
            this.statusMain.Name = "statusMain";
            this.statusMain.Size = new Size(784, 22);
            this.statusMain.TabIndex = 2;
            this.statusMain.Text = "statusStrip1";
            // 
            // rtbSubtitle
            // 
            this.rtbSubtitle.DetectUrls = false;
            this.rtbSubtitle.Dock = DockStyle.Fill;
            this.rtbSubtitle.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.rtbSubtitle.HideSelection = false;
            this.rtbSubtitle.Location = new Point(0, 24);
            this.rtbSubtitle.Name = "rtbSubtitle";
            this.rtbSubtitle.ShortcutsEnabled = false;
            this.rtbSubtitle.Size = new Size(784, 518);
            this.rtbSubtitle.TabIndex = 3;
            this.rtbSubtitle.Text = "";
            this.rtbSubtitle.WordWrap = false;
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 564);
            this.Controls.Add(this.rtbSubtitle);
            this.Controls.Add(this.statusMain);
            this.Controls.Add(this.menuMain);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuMain;
            this.Name = "FrmMain";
            this.Text = Caption;
            this.FormClosing += new FormClosingEventHandler(this.FrmMain_FormClosing);
            this.menuMain.ResumeLayout(false);
            this.menuMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer

        #region Private methods

        #region Common

        /// <summary>
        /// Without a resource manager the key is returned unchanged; otherwise the result comes
        /// from ResourceManager.GetString for the current UI culture.
        /// </summary>
        private string GetString(string name)
        {
            if (_resourceManager == null)
            {
                return name;
            }
            return _resourceManager.GetString(name);
        }

        #endregion Common

        #region ToolStrip events

        /// <summary>
        /// Close raises FormClosing, which can cancel the exit when there are unsaved edits.
        /// </summary>
        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        #endregion ToolStrip events

        #endregion Private methods

        #region Public properties

        /// <summary>
        /// Subtitle id.
        /// </summary>
        public Guid SubtitleID
        {
            get;
            private set;
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Loads subtitle for editor
        /// </summary>
        /// <param name="subtitleID">Subtitle id</param>
        /// <param name="title">Subtitle title</param>
        /// <param name="subtitles">subtitle text</param>
        public void LoadSubtitle(Guid subtitleID, string title, string[] subtitles)
        {
            // Allocates an empty slot per disc, filled by the loop below; null input leaves
            // Subtitles null, so AcceptChanges clears the baseline and AreSubtitlesEdited reports
            // false.
            this.Subtitles = subtitles != null ? new string[subtitles.Length] : null;
            this.SubtitleID = subtitleID;
            this.Title = title;
            // Removes the disc items of any previously loaded subtitle before rebuilding the menu.
            mnuView.DropDownItems.Clear();
            if ((subtitles != null) && (subtitles.Length > 0))
            {
                for (int i = 0; i < subtitles.Length; i++)
                {
                    // Caption gets the 1-based disc number, so index 0 is formatted as 1.
                    ToolStripMenuItem mnuViewDisc = new ToolStripMenuItem(string.Format(GetString("SubtitleEditor_FrmMain_Menu_View_DiscN"), i + 1));
                    if (i == 0)
                    {
                        // The first disc starts checked to match the text shown after the loop.
                        mnuViewDisc.Checked = true;
                    }
                    mnuViewDisc.Click += mnuViewDisc_Click;
                    // The zero-based index in Tag is what later handlers use to index Subtitles.
                    mnuViewDisc.Tag = i;
                    mnuView.DropDownItems.Add(mnuViewDisc);

                    // Each text is stored as the box reads it back, the same form later read from
                    // rtbSubtitle.Text, so an unedited disc compares equal to its stored copy.
                    rtbSubtitle.Text = subtitles[i];
                    Subtitles[i] = rtbSubtitle.Text;
                }
                // Shows disc 1 and puts the caret at the start of the text.
                rtbSubtitle.Text = subtitles[0];
                rtbSubtitle.SelectionStart = 0;
                RefreshTitle();
            }
            // Runs even for a null or empty array, so the baseline always matches the newly loaded
            // state.
            AcceptChanges();
        }

        /// <summary>
        /// Builds "Caption - Title (disc text)" from the checked item, passing its 1-based index
        /// and the disc count; for example, the second of three discs passes 2 and 3. With no
        /// checked item, the caption is Caption alone.
        /// </summary>
        private void RefreshTitle()
        {
            string strTitle = Caption;
            foreach (ToolStripMenuItem mnuViewDisc in mnuView.DropDownItems)
            {
                if (mnuViewDisc.Checked)
                {
                    strTitle = string.Format("{0} - {1} ({2})", strTitle, Title, string.Format(GetString("SubtitleEditor_FrmMain_Title_DiscNum"), (int)mnuViewDisc.Tag + 1, mnuView.DropDownItems.Count));
                    break;
                }
            }
            Text = strTitle;
        }

        /// <summary>
        /// Unchecks every disc item while remembering the one that was checked, then checks the
        /// clicked one.
        /// </summary>
        private void mnuViewDisc_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem mnuCurrent = sender as ToolStripMenuItem;
            if (mnuCurrent == null)
            {
                return;
            }
            ToolStripMenuItem mnuOld = null;
            foreach (ToolStripMenuItem mnuViewDisc in mnuView.DropDownItems)
            {
                if (mnuViewDisc.Checked)
                {
                    mnuOld = mnuViewDisc;
                }
                mnuViewDisc.Checked = false;
            }
            mnuCurrent.Checked = true;
            // Clicking the disc already shown changes nothing else.
            if (mnuCurrent == mnuOld)
            {
                return;
            }
            if (mnuOld != null)
            {
                // Saves the edits made to the previous disc before its text is replaced in the
                // box.
                Subtitles[(int)mnuOld.Tag] = rtbSubtitle.Text;
            }
            rtbSubtitle.Text = Subtitles[(int)mnuCurrent.Tag];
            RefreshTitle();
        }

        /// <summary>
        /// Stores the box text into the slot of the checked disc; with no disc items it does
        /// nothing.
        /// </summary>
        private void UnbindCurrentSubtitle()
        {
            foreach (ToolStripMenuItem mnuViewDisc in mnuView.DropDownItems)
            {
                if (mnuViewDisc.Checked)
                {
                    Subtitles[(int)mnuViewDisc.Tag] = rtbSubtitle.Text;
                    break;
                }
            }
        }

        public string[] Subtitles
        {
            get;
            private set;
        }

        /// <summary>
        /// True only when both arrays exist, have equal length and at least one entry differs under
        /// a case-sensitive comparison; for example {"a","b"} against {"a","B"} is true. A length
        /// mismatch returns false.
        /// </summary>
        private bool AreSubtitlesEdited
        {
            get
            {
                if ((Subtitles == null) || (SubtitlesOriginal == null))
                {
                    return false;
                }
                if (Subtitles.Length != SubtitlesOriginal.Length)
                {
                    return false;
                }
                for (int i = 0; i < Subtitles.Length; i++)
                {
                    if (string.Compare(Subtitles[i], SubtitlesOriginal[i], false) != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion Public methods

        #region FrmMain events

        /// <summary>
        /// Flushes the visible text first so edits to the current disc count. Yes and Cancel both
        /// keep the form open; Yes also starts publishing.
        /// </summary>
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            UnbindCurrentSubtitle();
            if (AreSubtitlesEdited)
            {
                DialogResult result = ShowQuestion(GetString("SubtitleEditor_FrmMain_Question_SaveChanges"));
                if (result != DialogResult.No)
                {
                    e.Cancel = true;
                    if (result == DialogResult.Yes)
                    {
                        OnPublishSubtitle();
                    }
                }
            }
        }

        /// <summary>
        /// Searches forward only, starting one character past the caret so repeated Find Next moves
        /// past the current match; the search does not wrap to the start.
        /// </summary>
        private void Find()
        {
            if (string.IsNullOrEmpty(dlg.FindWhat))
            {
                return;
            }
            RichTextBoxFinds options = RichTextBoxFinds.None;
            if (dlg.MatchCase)
            {
                options |= RichTextBoxFinds.MatchCase;
            }
            if (dlg.MatchWholeWord)
            {
                options |= RichTextBoxFinds.WholeWord;
            }
            // Math.Min keeps the start within range; with a caret at 50 in 50 characters of text
            // the search starts at 50, not 51.
            int start = Math.Min(rtbSubtitle.SelectionStart + 1, rtbSubtitle.TextLength);
            int idx = rtbSubtitle.Find(dlg.FindWhat, start, options);
            if (idx >= 0)
            {
                // Moves the caret to the match, which sets where the next search begins.
                rtbSubtitle.SelectionStart = idx;
            }
            else
            {
                ShowInfo(string.Format(GetString("SubtitleEditor_FrmFind_Info_CannotFind"), dlg.FindWhat));
            }
        }

        private void ShowInfo(string msg)
        {
            MessageBox.Show(msg, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Offers Yes, No and Cancel; FrmMain_FormClosing acts on all three results.
        /// </summary>
        private DialogResult ShowQuestion(string msg)
        {
            return MessageBox.Show(msg, Caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }

        private void mnuEditFindNext_Click(object sender, EventArgs e)
        {
            Find();
        }

        #endregion FrmMain events

        #region Form events

        /// <summary>
        /// Modal with this form as owner; the dialog's FindNext event runs Find while it stays
        /// open.
        /// </summary>
        private void mnuEditFind_Click(object sender, EventArgs e)
        {
            dlg.ShowDialog(this);
        }

        #region Find dialog events

        private FindReplaceDialog dlg;

        /// <summary>
        /// The find dialog is created here, so dlg is null until the form has loaded. HideUpDown
        /// hides the direction choice because Find only searches forward.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            dlg = new FindReplaceDialog();
            dlg.FindWhat = string.Empty;
            dlg.ReplaceWith = string.Empty;
            dlg.HideUpDown = true;
            dlg.FindNext += frm_FindNext;
            rtbSubtitle.Focus();
        }

        void frm_FindNext(object sender, EventArgs e)
        {
            Find();
        }

        #endregion Find dialog events
        #endregion Form events

        #region PublishSubtitle event

        /// <summary>
        /// Copies element by element into a new array, so later writes to Subtitles do not change
        /// the baseline; callers can use it to mark the current text as saved.
        /// </summary>
        public void AcceptChanges()
        {
            if (Subtitles != null)
            {
                SubtitlesOriginal = new string[Subtitles.Length];
                for (int i = 0; i < Subtitles.Length; i++)
                {
                    SubtitlesOriginal[i] = Subtitles[i];
                }
            }
            else
            {
                SubtitlesOriginal = null;
            }
        }

        private void mnuFilePublishSubtitle_Click(object sender, EventArgs e)
        {
            OnPublishSubtitle();
        }

        /// <summary>
        /// Explicit interface implementation that runs when the form is disposed through an
        /// IDisposable reference; it releases the find dialog and nulls the field, so a repeated
        /// call does nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (dlg != null)
            {
                dlg.Dispose();
                dlg = null;
            }
        }

        /// <summary>
        /// Backing delegate for PublishSubtitle; OnPublishSubtitle reads it directly to test for
        /// subscribers and invoke them.
        /// </summary>
        private EventHandler<PublishSubtitleEventArgs> PublishSubtitleInternal;

        public event EventHandler<PublishSubtitleEventArgs> PublishSubtitle
        {
            // Lock-free add: combines the handler with a snapshot and retries if another thread
            // changed the field before the compare-exchange.
            add
            {
                EventHandler<PublishSubtitleEventArgs> publish = PublishSubtitleInternal;
                EventHandler<PublishSubtitleEventArgs> tmp;
                do
                {
                    tmp = publish;
                    publish = Interlocked.CompareExchange(ref PublishSubtitleInternal, (EventHandler<PublishSubtitleEventArgs>)Delegate.Combine(tmp, value), tmp);
                } while (!ReferenceEquals(publish, tmp));
            }
            // Same retry loop as add, using Delegate.Remove.
            remove
            {
                EventHandler<PublishSubtitleEventArgs> publish = PublishSubtitleInternal;
                EventHandler<PublishSubtitleEventArgs> tmp;
                do
                {
                    tmp = publish;
                    publish = Interlocked.CompareExchange(ref PublishSubtitleInternal, (EventHandler<PublishSubtitleEventArgs>)Delegate.Remove(tmp, value), tmp);
                } while (!ReferenceEquals(publish, tmp));
            }
        }

        /// <summary>
        /// Writes the visible text back first, then stops with a message when nothing differs from
        /// the baseline. With no subscribers, no dialog is shown.
        /// </summary>
        private void OnPublishSubtitle()
        {
            UnbindCurrentSubtitle();
            if (!AreSubtitlesEdited)
            {
                ShowInfo(GetString("SubtitleEditor_FrmMain_Info_NoChangesDetected"));
                return;
            }
            if (PublishSubtitleInternal != null)
            {
                FrmPublish frm = new FrmPublish(_resourceManager);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // The comment is read before the dialog is closed and disposed; the event then
                    // receives the form's own Subtitles array, not a copy.
                    string comment = frm.Comment;
                    frm.Close();
                    frm.Dispose();
                    PublishSubtitleInternal(this, new PublishSubtitleEventArgs(Subtitles, comment));
                }
            }
        }
        #endregion PublishSubtitle event

        #region Nested types

        /// <summary>
        /// Args for event PublishSubtitle
        /// </summary>
        public class PublishSubtitleEventArgs : EventArgs
        {
            /// <summary>
            /// Keeps the array reference it was given; OnPublishSubtitle passes the form's live
            /// Subtitles array.
            /// </summary>
            private readonly string[] m_Subtitles;

            internal PublishSubtitleEventArgs(string[] subtitles, string comment)
            {
                m_Subtitles = subtitles;
                Comment = comment;
            }

            /// <summary>
            /// Subtitles.
            /// </summary>
            public string[] Subtitles
            {
                get
                {
                    return m_Subtitles;
                }
            }

            /// <summary>
            /// Comment.
            /// </summary>
            public string Comment
            {
                get;
                private set;
            }
        }
        #endregion Nested types
    }
}
