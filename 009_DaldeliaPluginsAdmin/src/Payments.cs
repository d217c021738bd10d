/*
 * A Windows Forms plugin panel that uses the PayPal SOAP API to show the account balance, list a
 * year of successful transactions and settle pending donation payments. Each PayPal call builds a
 * new binding with credentials read from a four-line file whose path is in the credentials text
 * box, so that box is the state the handlers share. Balance and transaction listing run
 * asynchronously and write their results in completion handlers. Payment processing runs
 * synchronously: it fetches pending payments from a SubtitlesClient, matches each against PayPal
 * transaction details by a donation ID, and reports each outcome back through UpdatePayment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using Daldelia.Plugins.Admin.SC;
using Daldelia.Plugins.Admin.com.paypal.www;
using Daldelia.Plugins.Core;

namespace Daldelia.Plugins.Admin {
    /// <summary>
    /// Serves as both the plugin's user interface and, through Create, its factory for the host.
    /// </summary>
    public class Payments : PluginControl, IPlugin {

        /// <summary>
        /// Endpoint assigned to every binding created in this class.
        /// </summary>
        private const string PP_API_URL = @"https://api-3t.paypal.com/2.0";
        /// <summary>
        /// Sent as the Version field of every PayPal request built here.
        /// </summary>
        private const string PP_API_VERSION = @"55.0";

        private IContainer components = null;
        private OpenFileDialog openFileDialog1;
        private GroupBox groupBox1;
        private TextBox txtBalance;
        private Label label2;
        private Button btnGetBalance;
        private Button btnBrowse;
        private TextBox txtCredentials;
        private Label label1;
        private Button btnGetTransactions;
        private Label label3;
        private TextBox txtTransactions;
        private Button btnProcess;


        /// <summary>
        /// Builds the controls only; it neither looks for credentials nor contacts PayPal.
        /// </summary>
        public Payments() {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() first so the controls exist before AutoInitialize writes to them.
        /// </summary>
        public Payments(bool autoInitialize)
            : this() {

            if (autoInitialize)
                AutoInitialize();
        }

        protected override void Dispose(bool disposing) {

            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the controls are added and resumed at the end, so the panel is
        /// laid out once; the four button click handlers are wired here.
        /// </summary>
        private void InitializeComponent() {

            this.openFileDialog1 = new OpenFileDialog();
            this.groupBox1 = new GroupBox();
            this.btnProcess = new Button();
            this.txtTransactions = new TextBox();
            this.btnGetTransactions = new Button();
            this.label3 = new Label();
            this.txtBalance = new TextBox();
            this.label2 = new Label();
            this.btnGetBalance = new Button();
            this.btnBrowse = new Button();
            this.txtCredentials = new TextBox();
            this.label1 = new Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnProcess);
            this.groupBox1.Controls.Add(this.txtTransactions);
            this.groupBox1.Controls.Add(this.btnGetTransactions);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.txtBalance);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.btnGetBalance);
            this.groupBox1.Controls.Add(this.btnBrowse);
            this.groupBox1.Controls.Add(this.txtCredentials);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Dock = DockStyle.Top;
            this.groupBox1.Location = new Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(650, 391);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "PayPal interface";
            // 
            // btnProcess
            // 
            this.btnProcess.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.btnProcess.Location = new Point(120, 79);
            this.btnProcess.Name = "btnProcess";
            this.btnProcess.Size = new Size(303, 74);
            this.btnProcess.TabIndex = 16;
            this.btnProcess.Text = "Process new PayPal payments";
            this.btnProcess.UseVisualStyleBackColor = true;
            this.btnProcess.Click += new EventHandler(this.btnProcess_Click);
            // 
            // txtTransactions
            // 
            this.txtTransactions.Location = new Point(120, 159);
            this.txtTransactions.Multiline = true;
            this.txtTransactions.Name = "txtTransactions";
            this.txtTransactions.ReadOnly = true;
            this.txtTransactions.ScrollBars = ScrollBars.Both;
            this.txtTransactions.Size = new Size(303, 212);
            this.txtTransactions.TabIndex = 15;
            this.txtTransactions.WordWrap = false;
            // 
            // btnGetTransactions
            // 
            this.btnGetTransactions.Location = new Point(429, 159);
            this.btnGetTransactions.Name = "btnGetTransactions";
            this.btnGetTransactions.Size = new Size(118, 23);
            this.btnGetTransactions.TabIndex = 14;
            this.btnGetTransactions.Text = "Get Transactions";
            this.btnGetTransactions.UseVisualStyleBackColor = true;
            this.btnGetTransactions.Click += new EventHandler(this.btnGetTransactions_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(17, 159);
            this.label3.Name = "label3";
            this.label3.Size = new Size(71, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "Transactions:";
            // 
            // txtBalance
            // 
            this.txtBalance.Location = new Point(120, 53);
            this.txtBalance.Name = "txtBalance";
            this.txtBalance.ReadOnly = true;
            this.txtBalance.Size = new Size(303, 20);
            this.txtBalance.TabIndex = 11;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(17, 56);
            this.label2.Name = "label2";
            this.label2.Size = new Size(49, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "Balance:";
            // 
            // btnGetBalance
            // 
            this.btnGetBalance.Location = new Point(429, 51);
            this.btnGetBalance.Name = "btnGetBalance";
            this.btnGetBalance.Size = new Size(118, 23);
            this.btnGetBalance.TabIndex = 9;
            this.btnGetBalance.Text = "Get Balance";
            this.btnGetBalance.UseVisualStyleBackColor = true;
            this.btnGetBalance.Click += new EventHandler(this.btnGetBalance_Click);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new Point(429, 23);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(118, 23);
            this.btnBrowse.TabIndex = 8;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            // 
            // txtCredentials
            // 
            this.txtCredentials.Location = new Point(120, 25);
            this.txtCredentials.Name = "txtCredentials";
            this.txtCredentials.Size = new Size(303, 20);
            this.txtCredentials.TabIndex = 7;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(17, 28);
            this.label1.Name = "label1";
            this.label1.Size = new Size(97, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "PayPal credentials:";
            // 
            // Payments
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "Payments";
            this.Size = new Size(650, 436);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        #region IPlugin Members

        /// <summary>
        /// Passing true makes the new panel look for a credentials file and request the balance at
        /// once.
        /// </summary>
        public PluginControl Create() {

            return new Payments(true);
        }

        #endregion


        /// <summary>
        /// Checks drive C before drive D and takes the first file found; when neither exists the
        /// box stays empty and no balance request is made.
        /// </summary>
        private void AutoInitialize() {

            // Cleared first so the emptiness test below reflects only this search.
            txtCredentials.Text = string.Empty;

            if (File.Exists(@"C:\PP.ppc"))
                txtCredentials.Text = @"C:\PP.ppc";

            else if (File.Exists(@"D:\PP.ppc"))
                txtCredentials.Text = @"D:\PP.ppc";

            if (!string.IsNullOrEmpty(txtCredentials.Text))
                GetBalance();
        }


        #region IPlugin Members

        public void NotifyLanguageChange(object sender, string language) {

            
        }

        #endregion

        private void btnBrowse_Click(object sender, EventArgs e) {

            // Reset each time so the dialog opens without a preselected file name.
            openFileDialog1.FileName = string.Empty;
            openFileDialog1.InitialDirectory = @"C:\";
            openFileDialog1.Filter = "PayPal credentials (*.ppc)|*.ppc|All files (*.*)|*.*";

            // Only OK replaces the path; cancelling keeps the previous one.
            if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
                txtCredentials.Text = openFileDialog1.FileName;
        }

        /// <summary>
        /// Returns before the reply arrives; pp_GetBalanceCompleted later fills the balance box,
        /// and until then it shows the waiting text.
        /// </summary>
        private void GetBalance() {

            CustomSecurityHeaderType requesterCredentials = CreateCredentials();
            if (requesterCredentials == null)
                return;

            PayPalAPISoapBinding binding = new PayPalAPISoapBinding();
            binding.Url = PP_API_URL;
            binding.RequesterCredentials = requesterCredentials;

            GetBalanceReq req = new GetBalanceReq();
            req.GetBalanceRequest = new GetBalanceRequestType();
            req.GetBalanceRequest.ReturnAllCurrencies = @"1";
            req.GetBalanceRequest.Version = PP_API_VERSION;

            txtBalance.Text = "Please wait...";

            // The handler is attached before the call starts so the completion cannot be missed; a
            // new binding per call keeps handlers from piling up on one object.
            binding.GetBalanceCompleted += new GetBalanceCompletedEventHandler(pp_GetBalanceCompleted);
            binding.GetBalanceAsync(req);
        }

        private CustomSecurityHeaderType CreateCredentials() {

            if (string.IsNullOrEmpty(txtCredentials.Text) || !File.Exists(txtCredentials.Text)) {

                MessageBox.Show("Please select credentials.");
                return null;
            }

            string[] credentialLines = File.ReadAllLines(txtCredentials.Text);
            if (credentialLines == null || credentialLines.Length < 4)
                return null;

            CustomSecurityHeaderType result = new CustomSecurityHeaderType();
            result.Credentials = new UserIdPasswordType();
            result.Credentials.Username = credentialLines[0];
            result.Credentials.Password = credentialLines[1];
            result.Credentials.Signature = credentialLines[2];
            result.Credentials.Subject = credentialLines[3];

            return result;
        }

        private void btnGetBalance_Click(object sender, EventArgs e) {

            GetBalance();
        }

        /// <summary>
        /// A service or transport error clears the box and shows its message, and a reply without a
        /// balance clears it with a generic message. Otherwise the box shows the value and
        /// currency, for example "125.40 USD".
        /// </summary>
        void pp_GetBalanceCompleted(object sender, GetBalanceCompletedEventArgs e) {

            if (e.Error != null) {

                txtBalance.Text = string.Empty;
                MessageBox.Show(e.Error.Message);
                return;
            }

            if (e.Result == null || e.Result.Balance == null) {

                txtBalance.Text = string.Empty;
                MessageBox.Show("Can not get balance.");
                return;
            }

            txtBalance.Text = string.Format("{0} {1}", e.Result.Balance.Value, e.Result.Balance.currencyID);
        }

        private void btnGetTransactions_Click(object sender, EventArgs e) {

            GetTransactions();
        }

        private void GetTransactions() {

            // Cleared before the credential check, so a failed attempt leaves the list empty
            // rather than stale.
            txtTransactions.Text = string.Empty;
            
            CustomSecurityHeaderType requesterCredentials = CreateCredentials();
            if (requesterCredentials == null)
                return;

            PayPalAPISoapBinding binding = new PayPalAPISoapBinding();
            binding.Url = PP_API_URL;
            binding.RequesterCredentials = requesterCredentials;

            TransactionSearchReq req = new TransactionSearchReq();
            req.TransactionSearchRequest = new TransactionSearchRequestType();
            // Searches successful transactions from 365 days before today onward.
            req.TransactionSearchRequest.StartDate = System.DateTime.Today.AddDays(-365);
            req.TransactionSearchRequest.Status = PaymentTransactionStatusCodeType.Success;
            req.TransactionSearchRequest.Version = PP_API_VERSION;

            binding.TransactionSearchCompleted += new TransactionSearchCompletedEventHandler(pp_TransactionSearchCompleted);
            binding.TransactionSearchAsync(req);
        }

        /// <summary>
        /// A null result leaves the list empty, since GetTransactions already cleared it.
        /// </summary>
        void pp_TransactionSearchCompleted(object sender, TransactionSearchCompletedEventArgs e) {

            if (e.Error != null) {

                MessageBox.Show(e.Error.Message);
                return;
            }

            if (e.Result == null || e.Result.PaymentTransactions == null)
                return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            foreach (PaymentTransactionSearchResultType t in e.Result.PaymentTransactions) {

                // One line per transaction: U is the payer name with the payer in brackets, G the
                // gross amount, N the net amount and D the short date.
                string s = string.Format("U = {0} ({1}), G = {2} {3}, N = {4} {5}, D = {6}",
                    t.PayerDisplayName, t.Payer, t.GrossAmount.Value, t.GrossAmount.currencyID, t.NetAmount.Value, t.NetAmount.currencyID, t.Timestamp.ToShortDateString());

                sb.AppendLine(s);
            }

            txtTransactions.Text = sb.ToString();
        }

        /// <summary>
        /// Pending payments come from the service, one PayPal search covers them all, and each row
        /// is then accepted or rejected through UpdatePayment.
        /// </summary>
        private void btnProcess_Click(object sender, EventArgs e) {

            System.Data.DataSet ds;
            DateTime? lastStartDate;
            string error;

            // The service client is disposed as soon as the pending list and last start date are
            // read.
            using (SubtitlesClient sc = new SubtitlesClient()) {

                sc.Url = Globals.SubtitlesClientURL;

                if (!sc.GetPendingPayments(Globals.Session, PaymentType.PayPalDonation, out ds, out lastStartDate, out error)) {

                    MessageBox.Show("Error: " + error);
                    return;
                }
            }

            // Anything other than exactly one table ends processing without a message.
            if (ds == null || ds.Tables.Count != 1)
                return;

            System.Data.DataTable dt = ds.Tables[0];

            if (dt == null || dt.Rows.Count  <= 0) {

                MessageBox.Show("No new payments.");
                return;
            }

            PayPalAPISoapBinding binding = new PayPalAPISoapBinding();
            binding.Url = PP_API_URL;
            binding.RequesterCredentials = CreateCredentials();

            TransactionSearchReq req = new TransactionSearchReq();
            req.TransactionSearchRequest = new TransactionSearchRequestType();
            // Uses the service's last start date when it supplies one, otherwise one year back.
            req.TransactionSearchRequest.StartDate = lastStartDate.HasValue ? lastStartDate.Value : System.DateTime.Today.AddDays(-365);
            req.TransactionSearchRequest.Status = PaymentTransactionStatusCodeType.Success;
            req.TransactionSearchRequest.Version = PP_API_VERSION;

            // This call is synchronous, so the form does not respond until PayPal answers.
            TransactionSearchResponseType resp = binding.TransactionSearch(req);
            if (resp.Errors != null && resp.Errors.Length > 0) {

                MessageBox.Show("PayPal returned error!");
                return;
            }

            // c1 counts accepted rows, c2 rejected rows and c3 rows whose status update failed.
            int c1 = 0;
            int c2 = 0;
            int c3 = 0;

            foreach (System.Data.DataRow dr in dt.Rows) {

                Guid paymentId = (System.Guid)dr["ID_Payment"];

                if (dr.IsNull("Data")) {

                    if (!UpdatePayment(paymentId, PaymentStatus.Rejected, null, "missing Data field", out error)) {

                        c3++;
                        MessageBox.Show("Error: " + error);
                        continue;
                    }

                    c2++;
                    continue;
                }

                string data = (string)dr["Data"];

                // For Data "Name=x;DonationID= ab12 ;Foo", idx1 moves past "DonationID=", idx2
                // finds the next ';', and donationId becomes "AB12". An ID with no ';' after it is
                // rejected as invalid.
                int idx1 = data.IndexOf("DonationID=");
                if (idx1 < 0) {

                    if (!UpdatePayment(paymentId, PaymentStatus.Rejected, null, "missing Data/DonationID field", out error)) {

                        c3++;
                        MessageBox.Show("Error: " + error);
                        continue;
                    }

                    c2++;
                    continue;
                }

                idx1 += "DonationID=".Length;

                int idx2 = data.IndexOf(';', idx1);
                if (idx2 < 0) {

                    if (!UpdatePayment(paymentId, PaymentStatus.Rejected, null, "invalid Data/DonationID field", out error)) {

                        c3++;
                        MessageBox.Show("Error: " + error);
                        continue;
                    }

                    c2++;
                    continue;
                }

                string donationId = data.Substring(idx1, idx2 - idx1).Trim().ToUpper();

                IFormatProvider culture = new System.Globalization.CultureInfo("en-US");

                // Rebuilt for each pending row, so transaction details are requested again from
                // PayPal for every row.
                Dictionary<string, PaymentDetails> foundDonations = new Dictionary<string, PaymentDetails>();

                if (resp != null && resp.PaymentTransactions != null) {
                    foreach (PaymentTransactionSearchResultType ptst in resp.PaymentTransactions) {

                        using (PayPalAPISoapBinding pp = new PayPalAPISoapBinding()) {

                            pp.Url = PP_API_URL;
                            pp.RequesterCredentials = CreateCredentials();

                            GetTransactionDetailsReq req2 = new GetTransactionDetailsReq();
                            req2.GetTransactionDetailsRequest = new GetTransactionDetailsRequestType();
                            req2.GetTransactionDetailsRequest.Version = PP_API_VERSION;
                            req2.GetTransactionDetailsRequest.TransactionID = ptst.TransactionID;

                            GetTransactionDetailsResponseType resp2 = pp.GetTransactionDetails(req2);
                            // Error code "10004" skips only that transaction. Any other error
                            // aborts the whole run with no summary, and rows already updated keep
                            // their new status.
                            if (resp2 != null && resp2.Errors != null && resp2.Errors.Length > 0) {

                                if (resp2.Errors[0].ErrorCode == "10004") {
                                    continue;
                                }

                                MessageBox.Show(string.Format("PayPal returned error: {0}", resp2.Errors[0].LongMessage));
                                return;
                            }

                            if (resp2 != null && resp2.PaymentTransactionDetails != null && resp2.PaymentTransactionDetails.PaymentItemInfo != null) {

                                string custom = resp2.PaymentTransactionDetails.PaymentItemInfo.Custom;

                                if (custom != null) {
                                    // Trimmed and upper-cased like donationId, so the match
                                    // ignores case and surrounding spaces.
                                    custom = custom.Trim().ToUpper();

                                    if (custom.Length > 0) {

                                        // Add throws if two transactions carry the same custom
                                        // value. Amounts are parsed with en-US rules, so "12.50"
                                        // reads as twelve and a half on any machine culture.
                                        foundDonations.Add(custom, new PaymentDetails {

                                            GAmount = decimal.Parse(ptst.GrossAmount.Value, culture), 
                                            GCurr = ptst.GrossAmount.currencyID.ToString(),
                                            NAmount = decimal.Parse(ptst.NetAmount.Value, culture),
                                            NCurr = ptst.NetAmount.currencyID.ToString(),
                                            TranDate = ptst.Timestamp,
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // A matching custom value accepts the payment with the PayPal amounts and date; no
                // match rejects it with a comment.
                PaymentDetails d = foundDonations.ContainsKey(donationId) ? foundDonations[donationId] : null;
                if (d != null) {

                    if (!UpdatePayment(paymentId, PaymentStatus.Accepted, d, null, out error)) {

                        c3++;
                        MessageBox.Show("Error: " + error);
                        continue;
                    }

                    c1++;
                    continue;
                }

                if (!UpdatePayment(paymentId, PaymentStatus.Rejected, null, "no PayPal match", out error)) {

                    c3++;
                    MessageBox.Show("Error: " + error);
                    continue;
                }

                c2++;
            }

            MessageBox.Show(string.Format("Confirmed: {0}, rejected: {1}, errors: {2}", c1, c2, c3));
        }

        /// <summary>
        /// Opens a new client per call with the current session and returns the service's success
        /// flag and error text.
        /// </summary>
        private bool UpdatePayment(System.Guid paymentId, PaymentStatus status, PaymentDetails details, string comment, out string error) {

            using (SubtitlesClient sc = new SubtitlesClient()) {

                sc.Url = Globals.SubtitlesClientURL;

                return sc.UpdatePayment(Globals.Session, paymentId, status, details, comment, out error);
            }
        }
    }
}
