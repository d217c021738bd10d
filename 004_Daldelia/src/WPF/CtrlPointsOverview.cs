/*
 * Shows the user's points packages and their available total. Init runs once: it disables the
 * dialog from a thread-pool thread, points the add-points hyperlink at the "UrlPurchasePoints"
 * resource, and asks the server proxy for the overview. The callback writes the total to
 * lblAvailablePoints and copies each entry into a UIPointsOverview, which adds formatted strings
 * and a brush for the list. It marks the first entry as in use, reports that entry's balance
 * through OnPointsUpdated, and sets the list source through the dispatcher. The third callback
 * re-enables the dialog, and errors are ignored.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Daldelia.MyUtility;
using Daldelia.Types;
using System.Threading;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for CtrlPointsOverview.xaml
    /// </summary>
    public partial class CtrlPointsOverview : UserControl
    {
        internal class UIPointsOverview : PointsOverview
        {
            /// <summary>
            /// Empty unless there is a payment type and a positive amount. For example, Amount 9.5
            /// with currency "EUR" gives "9.50 EUR" under an English culture.
            /// </summary>
            public string UIAmount
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(this.PaymentType) ||
                        this.Amount <= 0)
                    {
                        return string.Empty;
                    }

                    return string.Format("{0} {1}",
                        this.Amount.ToString("N2"),
                        AmountCurrency);
                }
            }

            /// <summary>
            /// Set only on the first entry by Init; UIStatus reads it to tell the active package
            /// from the ones queued after it.
            /// </summary>
            public bool InUse { get; set; }

            public string UIInitialPoints
            {
                get
                {
                    if (!this.InitialPoints.HasValue)
                    {
                        return string.Empty;
                    }

                    // "#,0" adds group separators and drops decimals, so 12345 shows as "12,345"
                    // under an English culture; a missing value shows as an empty string.
                    return string.Format("{0:#,0}", InitialPoints);
                }
            }

            public string UIStatus
            {
                get
                {
                    // Expired gives "expired". Active gives "in use" for the first entry and "will
                    // be used next " (with a trailing space) for the others. Any other status
                    // gives "???".
                    switch (this.Status)
                    {
                        case PointsStatus.Expired:

                            return "expired";
                        case PointsStatus.Active:

                            if (this.InUse)
                            {
                                return "in use";
                            }
                            return "will be used next ";

                        default:

                            return "???";
                    }
                }
            }

            public string UIType
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(this.PaymentType))
                    {
                        return this.PaymentType;
                    }

                    // A blank payment type shows as "contribution".
                    return "contribution";
                }
            }

            public string UICurrentPoints
            {
                get
                {
                    return string.Format("{0:#,0}", CurrentPoints);
                }
            }

            public System.Windows.Media.Brush Foreground
            {
                get
                {
                    // Expired entries are drawn gray and all others black.
                    switch (this.Status)
                    {
                        case PointsStatus.Expired:

                            return System.Windows.Media.Brushes.Gray;
                        default:

                            return System.Windows.Media.Brushes.Black;
                    }
                }
            }
        }

        private bool _initialized;

        public CtrlPointsOverview()
        {
            InitializeComponent();
        }

        internal void Init()
        {
            if (_initialized)
            {
                return;
            }

            // Set before the request, so a second call never sends another one.
            _initialized = true;

            ThreadPool.QueueUserWorkItem(
                o =>
                {
                    Globals.InlineWindowTemplate.EnableDialog(false);
                });
            //
            string hlUri = FindResource("UrlPurchasePoints") as string;
            //
            if (!string.IsNullOrWhiteSpace(hlUri))
            {
                hlAddPoints.NavigateUri = new Uri(hlUri);
            }

            WpfUtility.SetVisibility(tbAddPoints, System.Windows.Visibility.Visible);

            Globals.DaldeliaServerProxyInstance.GetPointsOverview(
                (details, points) =>
                {
                    UIPointsOverview[] detailsUI;
                    //
                    WpfUtility.SetText(
                        lblAvailablePoints,
                        String.Format("{0:#,0}", points));

                    if (details != null)
                    {
                        detailsUI = new UIPointsOverview[details.Length];

                        for (int i = 0; i < details.Length; i++)
                        {
                            detailsUI[i] = new UIPointsOverview();
                            {
                                detailsUI[i].DateUtc = details[i].DateUtc;
                                detailsUI[i].Amount = details[i].Amount;
                                detailsUI[i].AmountCurrency = details[i].AmountCurrency;
                                detailsUI[i].ValidToUtc = details[i].ValidToUtc;
                                detailsUI[i].InitialPoints = details[i].InitialPoints;
                                detailsUI[i].CurrentPoints = details[i].CurrentPoints;
                                detailsUI[i].Status = details[i].Status;
                                detailsUI[i].PaymentType = details[i].PaymentType;

                                // Negative balances are clamped, so -20 is shown as 0; if this is
                                // the first entry, 0 is also what OnPointsUpdated receives.
                                if (detailsUI[i].CurrentPoints < 0)
                                {
                                    detailsUI[i].CurrentPoints = 0;
                                }
                            }
                        }

                        // The first entry, in the order the server returned them, is treated as
                        // the package being consumed now; its balance and expiry are raised
                        // through the global event.
                        if (detailsUI.Length > 0)
                        {
                            detailsUI[0].InUse = true;

                            Globals.Instance.Events.OnPointsUpdated(
                                detailsUI[0].CurrentPoints,
                                detailsUI[0].ValidToUtc);
                        }
                    }
                    else
                    {
                        // A null result becomes an empty array. The total label has already been
                        // set above in any case.
                        detailsUI = new UIPointsOverview[0];
                    }

                    list.Dispatcher.Invoke(
                        new System.Action(
                            () =>
                            {
                                list.ItemsSource = detailsUI;
                            }));
                },
                    er => { },
                      () => ThreadPool.QueueUserWorkItem(o => Globals.InlineWindowTemplate.EnableDialog(true))
                      );
        }

        /// <summary>
        /// Builds the purchase link from the hyperlink's NavigateUri plus the current username and
        /// opens it with Browser.OpenUrl.
        /// </summary>
        private void Hyperlink_AddPoints(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Hyperlink h = sender as Hyperlink;
            if (h == null)
            {
                return;
            }

            Uri uri = h.NavigateUri;

            Browser.OpenUrl(Main.GetPurchaseLink(uri.ToString(), Globals.Username));
        }
    }
}
