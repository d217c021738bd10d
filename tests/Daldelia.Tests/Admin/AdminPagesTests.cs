/*
 * Drives the admin plug-in's menu and its Subtitles and Payments pages on a Windows Forms thread
 * against the server at AdminServer.Url, checking the menus built, the grid rows shown and the
 * outcome stored for each payment. xUnit builds a new instance for each test, so the constructor
 * installs the synchronization context and runs Globals.OnInit and OnUserLogIn before every test.
 * The pages fetch data asynchronously, so tests call Pump until the grid's DataSource changes. The
 * payments test seeds two transactions through Sandbox and counts pending payments with
 * SubtitlesClient before and after clicking Process. It then reads store.xml under DALDELIA_DATA
 * to check what was stored for each payment.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Daldelia.Plugins.Admin;
using Daldelia.Plugins.Admin.SC;
using Daldelia.Plugins.Admin.com.paypal.www;
using Daldelia.Plugins.Core;
using Xunit;
using static Daldelia.Tests.Admin.AdminServer;

namespace Daldelia.Tests.Admin
{
    /// <summary>
    /// The admin pages as a host shows them, against the DaldeliaServer and PayPal stand-ins.
    /// </summary>
    [Collection("WinForms")]
    public class AdminPagesTests
    {
        public AdminPagesTests()
        {
            // Completions of the pages' asynchronous calls come back through the thread's message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Globals.OnInit(Url);
            // Each test logs in with a new Guid and Administrator as its only role.
            Globals.OnUserLogIn(Guid.NewGuid(), new[] { Role.Administrator });
        }

        /// <summary>
        /// Controls.Find searches all nested controls, and Single throws when the name is missing
        /// or appears twice, so a renamed or duplicated control fails the test here. A control of
        /// another type fails at the cast.
        /// </summary>
        private static T Find<T>(Control page, string name) where T : Control
        {
            return (T)page.Controls.Find(name, true).Single();
        }

        [Fact]
        public void Initialize_BuildsTheAdminMenusAndOpensAPage()
        {
            string error, caption = null;
            PluginControl shown = null;
            using (MenuStrip menu = new MenuStrip())
            {
                // When Initialize returns false, Assert.True shows the error it returned. The
                // delegate records the location and control the menu opens, for the checks below.
                Assert.True(ManagerMenuPlugin.Initialize(menu, "Daldelia.Plugins.Admin.dll", new ResourceManager("AdminHost.MenuManager", typeof(AdminHost.FrmHost).Assembly),
                    delegate(object sender, string location, PluginControl plugin) { caption = location; shown = plugin; }, out error), error);

                ToolStripMenuItem admin = (ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().Single();
                Assert.Equal("Admin", admin.Text);
                Assert.Equal(new[] { "Subtitles", "Payments" }, admin.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                // Index 1 is Payments, as the previous line fixes. PerformClick raises Click
                // synchronously, so caption and shown are set before the asserts.
                admin.DropDownItems[1].PerformClick();
                Assert.Equal("Admin / Payments", caption);
                Assert.Equal("Payments", shown.GetType().Name);
            }
        }

        [Fact]
        public void SubtitlesPage_ListsNewSubtitles_SearchesAndSendsTheDetailsId()
        {
            using (Form form = new Form())
            {
                Subtitles page = new Subtitles();
                ManagerMenuPlugin.LoadPluginControl(form, page);
                form.Show();
                DataGridView grid = Find<DataGridView>(page, "dataGridView1");
                // Pump gives up after 10 s; if the rows never arrive, DataSource is still null and
                // the next line fails.
                Pump(() => grid.DataSource != null);
                // Id turns a number into a fixed Guid, for example Id(11) is
                // 5d000000-0000-0000-0000-000000000011, and the rows must come in exactly this
                // order.
                Assert.Equal(new[] { Id(11), Id(10), Id(3) }, Ids((DataTable)grid.DataSource));
                Assert.False(grid.Columns["ID_Subtitle"].Visible);

                // A search without a user name or IMDb id sends nothing: the grid keeps its rows.
                object shown = grid.DataSource;
                Find<ComboBox>(page, "cbFilter").SelectedItem = SubtitleFilter.Search;
                // DoEvents lets the combo box's selection handler run, so the Same check proves
                // the handler assigned no new table.
                Application.DoEvents();
                Assert.Same(shown, grid.DataSource);

                Find<TextBox>(page, "txtSearchImdb").Text = "tt0000104";
                Find<RadioButton>(page, "rbFilterSeasonEpisode").Checked = true;
                Find<TextBox>(page, "txtSeason").Text = "1";
                Find<TextBox>(page, "txtEpisode").Text = "2";
                Find<Button>(page, "btnRefresh").PerformClick();
                // Waiting for a DataSource other than the earlier table keeps the wait from ending
                // on the old rows.
                Pump(() => grid.DataSource != null && grid.DataSource != shown);
                Assert.Equal(new[] { Id(12), Id(11) }, Ids((DataTable)grid.DataSource));

                object[] sent = null;
                // SendMessage is static, so the handler is attached only around the click and
                // removed right after, keeping it out of other tests.
                Daldelia.Plugins.Core.Events.SendMessageHandler handler = (command, args) => { if (command == "FrmDetails") sent = args; };
                Daldelia.Plugins.Core.Events.SendMessage += handler;
                // Only the second row, Id(11) in the result above, stays selected, so the id sent
                // proves Details reads the selected row rather than the first one.
                grid.Rows[1].Selected = true;
                grid.Rows[0].Selected = false;
                Find<Button>(page, "btnDetails").PerformClick();
                Daldelia.Plugins.Core.Events.SendMessage -= handler;
                Assert.Equal(new object[] { Id(11) }, sent);
            }
        }

        [Fact]
        public void ProcessPayments_AcceptsTheMatchedDonationAndRejectsTheRest()
        {
            DateTime now = DateTime.Now;
            Sandbox.AddTransaction(new PaymentTransactionSearchResultType { TransactionID = "TX-1", Timestamp = now, Status = PaymentTransactionStatusCodeType.Success,
                GrossAmount = new BasicAmountType { currencyID = CurrencyCodeType.USD, Value = "12.50" }, NetAmount = new BasicAmountType { currencyID = CurrencyCodeType.USD, Value = "11.84" } },
                new PaymentTransactionType { PaymentItemInfo = new PaymentItemInfoType { Custom = " d-1001 " } });
            // A transaction whose details PayPal refuses (10004) is skipped.
            Sandbox.AddTransaction(new PaymentTransactionSearchResultType { TransactionID = "TX-2", Timestamp = now, Status = PaymentTransactionStatusCodeType.Success,
                GrossAmount = new BasicAmountType { currencyID = CurrencyCodeType.USD, Value = "5.00" }, NetAmount = new BasicAmountType { currencyID = CurrencyCodeType.USD, Value = "4.50" } }, null);

            DataSet ds;
            DateTime? lastStartDate;
            string error;
            using (SubtitlesClient sc = Client())
            {
                Assert.True(sc.GetPendingPayments(Guid.NewGuid(), PaymentType.PayPalDonation, out ds, out lastStartDate, out error));
                // Four payments wait in the store before processing, and lastStartDate is compared
                // in UTC so the machine's time zone does not matter.
                Assert.Equal(4, ds.Tables[0].Rows.Count);
                Assert.Equal(new DateTime(2013, 4, 1, 10, 0, 0, DateTimeKind.Utc), lastStartDate.Value.ToUniversalTime());
            }

            string credentials = Path.GetTempFileName();
            File.WriteAllLines(credentials, new[] { "admin_api1.subtitles.example", "sandbox-password", "sandbox-signature", "" });
            using (Form form = new Form())
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                Payments page = new Payments();
                ManagerMenuPlugin.LoadPluginControl(form, page);
                form.Show();
                Find<TextBox>(page, "txtCredentials").Text = credentials;
                // The page ends with a message box: close each one it shows.
                closer.Tick += delegate
                {
                    // The message box's modal loop still dispatches this 200 ms timer on the UI
                    // thread, so the tick can close the box, and the PerformClick below returns
                    // only after the box is closed.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                        box.Close();
                };
                closer.Start();
                Find<Button>(page, "btnProcess").PerformClick();
            }

            using (SubtitlesClient sc = Client())
                Assert.True(sc.GetPendingPayments(Guid.NewGuid(), PaymentType.PayPalDonation, out ds, out lastStartDate, out error));
            // No pending rows remain, so each of the four payments was either accepted or
            // rejected.
            Assert.Equal(0, ds.Tables[0].Rows.Count);

            XElement[] payments = XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("DALDELIA_DATA"), "store.xml")).Root.Elements("payment").ToArray();
            // Joins the attributes that payment n has, in this fixed order, and skips any that are
            // missing. For payment 1 there is no comment, which gives "Accepted 12.50 USD 11.84
            // USD". Payment 2 has only status and comment, which gives "Rejected no PayPal match".
            Func<int, string> settled = n => string.Join(" ", new[] { "status", "GAmount", "GCurr", "NAmount", "NCurr", "comment" }
                .Select(a => (string)payments[n - 1].Attribute(a)).Where(v => v != null));
            // TX-1's Custom value " d-1001 " carries surrounding spaces, yet payment 1 is still
            // accepted with TX-1's gross and net amounts.
            Assert.Equal("Accepted 12.50 USD 11.84 USD", settled(1));
            Assert.Equal("Rejected no PayPal match", settled(2));
            Assert.Equal("Rejected missing Data/DonationID field", settled(3));
            Assert.Equal("Rejected missing Data field", settled(4));
        }
    }
}
