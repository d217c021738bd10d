/*
 * A Windows Forms admin plugin control that fetches subtitle records from a web service and shows
 * them in a grid. Choosing a filter in the combo box or pressing Display runs DoSelectedItem,
 * which, for the Search filter, shows the search panel and builds key=value parameter strings
 * before starting an asynchronous GetSubtitleData call. The completion handler binds the first
 * returned table to the grid. Details posts the selected row's ID_Subtitle in a "FrmDetails"
 * message, and Clear resets the search fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Daldelia.Plugins.Core;
using System.Data;
using Daldelia.Plugins.Admin.SC;
using Daldelia.Common.Types;

namespace Daldelia.Plugins.Admin
{
    public class Subtitles : PluginControl, IPlugin
    {
        private System.ComponentModel.IContainer components = null;
        private ComboBox cbFilter;
        private Label label3;
        private NumericUpDown numResults;
        private DataGridView dataGridView1;
        private Label label2;
        private Button btnRefresh;
        private GroupBox gbTop;
        private Panel panel2;
        private Button btnDetails;
        private Panel panel1;
        private GroupBox gbSearch;
        private Button btnSearchClear;
        private GroupBox gbSearchBasic;
        private TextBox txtSearchImdb;
        private Label lblSearchImdb;
        private TextBox txtSearchUsername;
        private Label lblSearchUsername;
        private GroupBox gbSubtitleStatus;
        private CheckedListBox clbSearchStatus;
        private GroupBox gbSearchSeasonEpisode;
        private TextBox txtEpisode;
        private Label label4;
        private TextBox txtSeason;
        private Label label1;
        private RadioButton rbFilterSeasonEpisode;
        private RadioButton rbDoNotFilterSeasonEpisode;
        private TextBox txtSearchTitle;
        private Label label5;

        public Subtitles()
        {
            InitializeComponent();

            cbFilter.Items.Clear();
            foreach (SubtitleFilter sf in Enum.GetValues(typeof(SubtitleFilter)))
            {
                cbFilter.Items.Add(sf);
            }
            // Setting the selection changes the index from -1, so the SelectedIndexChanged handler
            // wired in InitializeComponent runs DoSelectedItem and sends a first request while the
            // control is being built.
            cbFilter.SelectedItem = SubtitleFilter.NewSubtitles;           
        }

        #region IPlugin Members

        /// <summary>
        /// Factory used through IPlugin; each call returns a new, separate control.
        /// </summary>
        public PluginControl Create()
        {
            return new Subtitles();
        }

        public void NotifyLanguageChange(object sender, string language)
        {
        
        }

        #endregion

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            DoSelectedItem();
        }

        private void DoSelectedItem()
        {
            // Stays null for every filter except Search, so the service receives null parameters
            // for those filters.
            string[] parametres = null;

            SubtitleFilter sf = (SubtitleFilter)cbFilter.SelectedItem;
            if (sf == SubtitleFilter.Search)
            {
                gbTop.Height = 292;
                gbSearch.Visible = true;

                // The status list is filled only on the first Search run, with every status
                // checked; later runs keep the user's choices.
                if (clbSearchStatus.Items.Count == 0)
                {
                    foreach (SubtitleStatus item in Enum.GetValues(typeof(SubtitleStatus)))
                    {                        
                        clbSearchStatus.Items.Add(item, true);                      
                    }
                }

                List<string> l = new List<string>();
                if (!string.IsNullOrEmpty(txtSearchUsername.Text))
                {
                    l.Add(String.Format("Username={0}", txtSearchUsername.Text));
                }
                if (!string.IsNullOrEmpty(txtSearchImdb.Text))
                {
                    l.Add(String.Format("IMDb={0}", txtSearchImdb.Text));
                }
                // With neither username nor IMDb given, no request is sent and the grid keeps
                // whatever it last showed. The title box is never read here.
                if (l.Count == 0)
                    return;             

                // Each checked status adds its underlying enum integer followed by ';'. For
                // example, statuses with values 0 and 2 checked give "SubtitleStatus=0;2;", and
                // none checked gives "SubtitleStatus=".
                StringBuilder sb = new StringBuilder();
                sb.Append("SubtitleStatus=");
                for (int i = 0; i < clbSearchStatus.Items.Count; i++)
                {
                    if (clbSearchStatus.GetItemChecked(i))
                    {
                        sb.Append(Convert.ToInt32(clbSearchStatus.Items[i]).ToString());
                        sb.Append(";");
                    } 
                }

                l.Add(sb.ToString());        

                // Season and episode text is passed verbatim, even when empty or not numeric.
                if (rbFilterSeasonEpisode.Checked)
                {
                    l.Add(String.Format("Season={0}", txtSeason.Text));
                    l.Add(String.Format("Episode={0}", txtEpisode.Text));
                }

                parametres = l.ToArray();
            }
            else
            {
                gbSearch.Visible = false;
                gbTop.Height = 100;
            }          

            // A new client is made and subscribed on every call. The using block disposes it right
            // after the asynchronous call is started.
            using (SubtitlesClient ws = new SubtitlesClient())
            {
                ws.Url = Globals.SubtitlesClientURL;
                ws.GetSubtitleDataCompleted += new GetSubtitleDataCompletedEventHandler(ws_GetSubtitleDataCompleted);
                ws.GetSubtitleDataAsync(Globals.Session, sf, parametres, Convert.ToInt32(numResults.Value));
            }
        }

        void ws_GetSubtitleDataCompleted(object sender, GetSubtitleDataCompletedEventArgs e)
        {
            // The old source is disposed and the grid cleared before the result is checked, so any
            // error or empty result leaves the grid blank.
            IDisposable oldDataSource = dataGridView1.DataSource as IDisposable;
            if (oldDataSource != null) oldDataSource.Dispose();

            dataGridView1.DataSource = null;
            if (e.Error != null) return;
            if (!e.Result) return;
            if (e.ds == null) return;
            if (e.ds.Tables.Count <= 0) return;

            dataGridView1.DataSource = e.ds.Tables[0];

            // The first table needs an ID_Subtitle column. Hiding it keeps the value in the bound
            // row, where btnDetails_Click reads it.
            dataGridView1.Columns["ID_Subtitle"].Visible = false;
            dataGridView1.AutoResizeColumns();
        } 

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void cbFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            DoSelectedItem();
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            // Only the first selected row is used. FullRowSelect makes a cell click select its
            // whole row.
            if (dataGridView1.SelectedRows.Count == 0) return;
            DataGridViewRow selectedrow = dataGridView1.SelectedRows[0];
            DataRowView dataRow = selectedrow.DataBoundItem as DataRowView;
            if (dataRow == null) return;

            Daldelia.Plugins.Core.Events.OnSendMessage("FrmDetails", new object[] { dataRow.Row["ID_Subtitle"] });
        }

        /// <summary>
        /// Setting the "do not filter" radio fires its handler, which makes the season and episode
        /// boxes read-only again. No request is sent.
        /// </summary>
        private void btnSearchClear_Click(object sender, EventArgs e)
        {
            txtSearchUsername.Text = String.Empty;
            txtSearchImdb.Text = String.Empty;
            dataGridView1.DataSource = null;

            rbDoNotFilterSeasonEpisode.Checked = true;
            txtSeason.Text = String.Empty;
            txtEpisode.Text = String.Empty;

            for (int i = 0; i < clbSearchStatus.Items.Count; i++)
            {
                clbSearchStatus.SetItemChecked(i, true);
            }
        }

        /// <summary>
        /// The two radios share one group box, so a switch raises both handlers. Each acts only
        /// when its own button is the checked one.
        /// </summary>
        private void rbDoNotFilterSeasonEpisode_CheckedChanged(object sender, EventArgs e)
        {
            if (rbDoNotFilterSeasonEpisode.Checked)
            {
                txtSeason.ReadOnly = true;
                txtEpisode.ReadOnly = true;
            }
        }

        private void rbFilterSeasonEpisode_CheckedChanged(object sender, EventArgs e)
        {
            if (rbFilterSeasonEpisode.Checked)
            {
                txtSeason.ReadOnly = false;
                txtEpisode.ReadOnly = false;
            }
        }

        #region Component Designer generated code

        /// <summary>
        /// Layout starts with the search panel hidden and the top box 292 high. DoSelectedItem
        /// later sets the height to 292 for Search or 100 otherwise.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbFilter = new ComboBox();
            this.label3 = new Label();
            this.numResults = new NumericUpDown();
            this.dataGridView1 = new DataGridView();
            this.label2 = new Label();
            this.btnRefresh = new Button();
            this.gbTop = new GroupBox();
            this.gbSearch = new GroupBox();
            this.gbSearchBasic = new GroupBox();
            this.txtSearchTitle = new TextBox();
            this.label5 = new Label();
            this.txtSearchImdb = new TextBox();
            this.lblSearchImdb = new Label();
            this.txtSearchUsername = new TextBox();
            this.lblSearchUsername = new Label();
            this.gbSubtitleStatus = new GroupBox();
            this.clbSearchStatus = new CheckedListBox();
            this.gbSearchSeasonEpisode = new GroupBox();
            this.txtEpisode = new TextBox();
            this.label4 = new Label();
            this.txtSeason = new TextBox();
            this.label1 = new Label();
            this.rbFilterSeasonEpisode = new RadioButton();
            this.rbDoNotFilterSeasonEpisode = new RadioButton();
            this.btnSearchClear = new Button();
            this.panel2 = new Panel();
            this.btnDetails = new Button();
            this.panel1 = new Panel();
            ((System.ComponentModel.ISupportInitialize)(this.numResults)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.gbTop.SuspendLayout();
            this.gbSearch.SuspendLayout();
            this.gbSearchBasic.SuspendLayout();
            this.gbSubtitleStatus.SuspendLayout();
            this.gbSearchSeasonEpisode.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbFilter
            // 
            this.cbFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbFilter.FormattingEnabled = true;
            this.cbFilter.Location = new System.Drawing.Point(72, 13);
            this.cbFilter.Name = "cbFilter";
            this.cbFilter.Size = new System.Drawing.Size(225, 21);
            this.cbFilter.TabIndex = 13;
            this.cbFilter.SelectedIndexChanged += new EventHandler(this.cbFilter_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(45, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "Module:";
            // 
            // numResults
            // 
            this.numResults.Location = new System.Drawing.Point(72, 40);
            this.numResults.Name = "numResults";
            this.numResults.Size = new System.Drawing.Size(64, 20);
            this.numResults.TabIndex = 11;
            this.numResults.Value = new decimal(new int[] { 25, 0, 0, 0 });
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 292);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Size = new System.Drawing.Size(992, 270);
            this.dataGridView1.TabIndex = 18;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 42);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "Max results:";
            // 
            // btnRefresh
            // 
            this.btnRefresh.Location = new System.Drawing.Point(9, 66);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(75, 23);
            this.btnRefresh.TabIndex = 9;
            this.btnRefresh.Text = "Display";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
            // 
            // gbTop
            // 
            this.gbTop.Controls.Add(this.gbSearch);
            this.gbTop.Controls.Add(this.cbFilter);
            this.gbTop.Controls.Add(this.label3);
            this.gbTop.Controls.Add(this.numResults);
            this.gbTop.Controls.Add(this.label2);
            this.gbTop.Controls.Add(this.btnRefresh);
            this.gbTop.Dock = DockStyle.Top;
            this.gbTop.Location = new System.Drawing.Point(0, 0);
            this.gbTop.Name = "gbTop";
            this.gbTop.Size = new System.Drawing.Size(992, 292);
            this.gbTop.TabIndex = 17;
            this.gbTop.TabStop = false;
            // 
            // gbSearch
            // 
            this.gbSearch.Controls.Add(this.gbSearchBasic);
            this.gbSearch.Controls.Add(this.gbSubtitleStatus);
            this.gbSearch.Controls.Add(this.gbSearchSeasonEpisode);
            this.gbSearch.Controls.Add(this.btnSearchClear);
            this.gbSearch.Location = new System.Drawing.Point(303, 13);
            this.gbSearch.Name = "gbSearch";
            this.gbSearch.Size = new System.Drawing.Size(666, 273);
            this.gbSearch.TabIndex = 14;
            this.gbSearch.TabStop = false;
            this.gbSearch.Text = "Search criteria";
            this.gbSearch.Visible = false;
            // 
            // gbSearchBasic
            // 
            this.gbSearchBasic.Controls.Add(this.txtSearchTitle);
            this.gbSearchBasic.Controls.Add(this.label5);
            this.gbSearchBasic.Controls.Add(this.txtSearchImdb);
            this.gbSearchBasic.Controls.Add(this.lblSearchImdb);
            this.gbSearchBasic.Controls.Add(this.txtSearchUsername);
            this.gbSearchBasic.Controls.Add(this.lblSearchUsername);
            this.gbSearchBasic.Location = new System.Drawing.Point(9, 19);
            this.gbSearchBasic.Name = "gbSearchBasic";
            this.gbSearchBasic.Size = new System.Drawing.Size(243, 116);
            this.gbSearchBasic.TabIndex = 14;
            this.gbSearchBasic.TabStop = false;
            this.gbSearchBasic.Text = "Basic";
            // 
            // txtSearchTitle
            // 
            this.txtSearchTitle.Location = new System.Drawing.Point(94, 52);
            this.txtSearchTitle.Name = "txtSearchTitle";
            this.txtSearchTitle.ReadOnly = true;
            this.txtSearchTitle.Size = new System.Drawing.Size(139, 20);
            this.txtSearchTitle.TabIndex = 23;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 52);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(76, 20);
            this.label5.TabIndex = 22;
            this.label5.Text = "Title:";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtSearchImdb
            // 
            this.txtSearchImdb.Location = new System.Drawing.Point(94, 78);
            this.txtSearchImdb.Name = "txtSearchImdb";
            this.txtSearchImdb.Size = new System.Drawing.Size(139, 20);
            this.txtSearchImdb.TabIndex = 21;
            // 
            // lblSearchImdb
            // 
            this.lblSearchImdb.Location = new System.Drawing.Point(12, 78);
            this.lblSearchImdb.Name = "lblSearchImdb";
            this.lblSearchImdb.Size = new System.Drawing.Size(76, 20);
            this.lblSearchImdb.TabIndex = 20;
            this.lblSearchImdb.Text = "IMDb:";
            this.lblSearchImdb.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtSearchUsername
            // 
            this.txtSearchUsername.Location = new System.Drawing.Point(94, 24);
            this.txtSearchUsername.Name = "txtSearchUsername";
            this.txtSearchUsername.Size = new System.Drawing.Size(139, 20);
            this.txtSearchUsername.TabIndex = 19;
            // 
            // lblSearchUsername
            // 
            this.lblSearchUsername.Location = new System.Drawing.Point(12, 24);
            this.lblSearchUsername.Name = "lblSearchUsername";
            this.lblSearchUsername.Size = new System.Drawing.Size(76, 20);
            this.lblSearchUsername.TabIndex = 18;
            this.lblSearchUsername.Text = "Username:";
            this.lblSearchUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // gbSubtitleStatus
            // 
            this.gbSubtitleStatus.Controls.Add(this.clbSearchStatus);
            this.gbSubtitleStatus.Location = new System.Drawing.Point(258, 19);
            this.gbSubtitleStatus.Name = "gbSubtitleStatus";
            this.gbSubtitleStatus.Size = new System.Drawing.Size(230, 116);
            this.gbSubtitleStatus.TabIndex = 13;
            this.gbSubtitleStatus.TabStop = false;
            this.gbSubtitleStatus.Text = "Subtitle status";
            // 
            // clbSearchStatus
            // 
            this.clbSearchStatus.FormattingEnabled = true;
            this.clbSearchStatus.Location = new System.Drawing.Point(10, 19);
            this.clbSearchStatus.Name = "clbSearchStatus";
            this.clbSearchStatus.Size = new System.Drawing.Size(208, 79);
            this.clbSearchStatus.TabIndex = 5;
            // 
            // gbSearchSeasonEpisode
            // 
            this.gbSearchSeasonEpisode.Controls.Add(this.txtEpisode);
            this.gbSearchSeasonEpisode.Controls.Add(this.label4);
            this.gbSearchSeasonEpisode.Controls.Add(this.txtSeason);
            this.gbSearchSeasonEpisode.Controls.Add(this.label1);
            this.gbSearchSeasonEpisode.Controls.Add(this.rbFilterSeasonEpisode);
            this.gbSearchSeasonEpisode.Controls.Add(this.rbDoNotFilterSeasonEpisode);
            this.gbSearchSeasonEpisode.Location = new System.Drawing.Point(9, 141);
            this.gbSearchSeasonEpisode.Name = "gbSearchSeasonEpisode";
            this.gbSearchSeasonEpisode.Size = new System.Drawing.Size(243, 126);
            this.gbSearchSeasonEpisode.TabIndex = 12;
            this.gbSearchSeasonEpisode.TabStop = false;
            this.gbSearchSeasonEpisode.Text = "Season && Episode";
            // 
            // txtEpisode
            // 
            this.txtEpisode.Location = new System.Drawing.Point(115, 96);
            this.txtEpisode.Name = "txtEpisode";
            this.txtEpisode.ReadOnly = true;
            this.txtEpisode.Size = new System.Drawing.Size(72, 20);
            this.txtEpisode.TabIndex = 23;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(33, 95);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(76, 20);
            this.label4.TabIndex = 22;
            this.label4.Text = "Episode";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtSeason
            // 
            this.txtSeason.Location = new System.Drawing.Point(115, 70);
            this.txtSeason.Name = "txtSeason";
            this.txtSeason.ReadOnly = true;
            this.txtSeason.Size = new System.Drawing.Size(72, 20);
            this.txtSeason.TabIndex = 21;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(33, 70);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 20);
            this.label1.TabIndex = 20;
            this.label1.Text = "Season:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // rbFilterSeasonEpisode
            // 
            this.rbFilterSeasonEpisode.AutoSize = true;
            this.rbFilterSeasonEpisode.Location = new System.Drawing.Point(15, 47);
            this.rbFilterSeasonEpisode.Name = "rbFilterSeasonEpisode";
            this.rbFilterSeasonEpisode.Size = new System.Drawing.Size(140, 17);
            this.rbFilterSeasonEpisode.TabIndex = 1;
            this.rbFilterSeasonEpisode.Text = "Filter by season/episode";
            this.rbFilterSeasonEpisode.UseVisualStyleBackColor = true;
            this.rbFilterSeasonEpisode.CheckedChanged += new EventHandler(this.rbFilterSeasonEpisode_CheckedChanged);
            // 
            // rbDoNotFilterSeasonEpisode
            // 
            this.rbDoNotFilterSeasonEpisode.AutoSize = true;
            this.rbDoNotFilterSeasonEpisode.Checked = true;
            this.rbDoNotFilterSeasonEpisode.Location = new System.Drawing.Point(15, 24);
            this.rbDoNotFilterSeasonEpisode.Name = "rbDoNotFilterSeasonEpisode";
            this.rbDoNotFilterSeasonEpisode.Size = new System.Drawing.Size(172, 17);
            this.rbDoNotFilterSeasonEpisode.TabIndex = 0;
            this.rbDoNotFilterSeasonEpisode.TabStop = true;
            this.rbDoNotFilterSeasonEpisode.Text = "Do not filter by season/episode";
            this.rbDoNotFilterSeasonEpisode.UseVisualStyleBackColor = true;
            this.rbDoNotFilterSeasonEpisode.CheckedChanged += new EventHandler(this.rbDoNotFilterSeasonEpisode_CheckedChanged);
            // 
            // btnSearchClear
            // 
            this.btnSearchClear.Location = new System.Drawing.Point(551, 16);
            this.btnSearchClear.Name = "btnSearchClear";
            this.btnSearchClear.Size = new System.Drawing.Size(75, 23);
            this.btnSearchClear.TabIndex = 10;
            this.btnSearchClear.Text = "Clear";
            this.btnSearchClear.UseVisualStyleBackColor = true;
            this.btnSearchClear.Click += new EventHandler(this.btnSearchClear_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnDetails);
            this.panel2.Dock = DockStyle.Right;
            this.panel2.Location = new System.Drawing.Point(739, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(253, 36);
            this.panel2.TabIndex = 10;
            // 
            // btnDetails
            // 
            this.btnDetails.Location = new System.Drawing.Point(170, 6);
            this.btnDetails.Name = "btnDetails";
            this.btnDetails.Size = new System.Drawing.Size(75, 23);
            this.btnDetails.TabIndex = 12;
            this.btnDetails.Text = "Details";
            this.btnDetails.UseVisualStyleBackColor = true;
            this.btnDetails.Click += new EventHandler(this.btnDetails_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 562);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(992, 36);
            this.panel1.TabIndex = 16;
            // 
            // Subtitles
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.gbTop);
            this.Controls.Add(this.panel1);
            this.Name = "Subtitles";
            this.Size = new System.Drawing.Size(992, 598);
            ((System.ComponentModel.ISupportInitialize)(this.numResults)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.gbTop.ResumeLayout(false);
            this.gbTop.PerformLayout();
            this.gbSearch.ResumeLayout(false);
            this.gbSearchBasic.ResumeLayout(false);
            this.gbSearchBasic.PerformLayout();
            this.gbSubtitleStatus.ResumeLayout(false);
            this.gbSearchSeasonEpisode.ResumeLayout(false);
            this.gbSearchSeasonEpisode.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
