/*
 * Shows a rotating advertisement banner, either as an image in the ctrlAd element or as an HTML
 * page in a WebBrowser that is created on demand inside the gAd grid. RotateAd asks the server
 * proxy for a campaign, which is a string array: index 0 is the cache key and version, 1 the id, 2
 * the type, 3 the resource location and 4 the click target. Locations ending in .html open in the
 * browser. Other locations are downloaded as bytes, cached per key in a static dictionary shared
 * by every instance, then decoded and shown on the application dispatcher, which also hides the
 * browser. When no usable campaign arrives, the campaign fields are reset so a click opens the
 * default target.
 */
using System;
using System.IO;
using System.Net;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using Daldelia.MyUtility;

namespace Daldelia.WPF
{
    /// <summary>
    /// Interaction logic for CtrlAdActions.xaml
    /// </summary>
    public partial class CtrlAdActions : UserControl
    {
        /// <summary>
        /// Downloaded image bytes keyed by campaign[0]. The dictionary is static, so every instance
        /// of the control reuses one download per key. Entries are only ever added, never replaced
        /// or removed.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _campaignData = new Dictionary<string, byte[]>();

        /// <summary>
        /// Set while a server request is pending so that repeated RotateAd calls do not overlap;
        /// the callback clears it before the result is handled.
        /// </summary>
        private bool _getAdAsyncInProgress;
        /// <summary>
        /// Destination opened by Ad_Click: campaign[4] once an image ad is shown, or the default
        /// constant after GetBuilInCampaign.
        /// </summary>
        private string _campaignTarget;
        private string _campaignVersion;
        private string _campaignId;
        private string _campaignType;
        private string _campaignResource;

        public CtrlAdActions()
        {
            InitializeComponent();

            // Starts with the default target so a click works before any campaign has loaded.
            GetBuilInCampaign();
        }

        const string CAMPAIGN_DEFALT_TARGET = 
            "http://www.subtitles-portal.example/premium/";

        public void RotateAd()
        {
            GetAdAsync();
        }

        private void GetAdAsync()
        {
            // A call made while a request is still pending is dropped rather than queued.
            if (_getAdAsyncInProgress)
            {
                return;
            }

            _getAdAsyncInProgress = true;

            // The callback's error argument is not inspected; only the shape of the campaign array
            // decides what happens next.
            Globals.DaldeliaServerProxyInstance.GetAdAsync(
                (campaign, error) =>
                {
                    _getAdAsyncInProgress = false;

                    // At least five entries are required because DispatchAdRendering reads indexes
                    // 0 through 4.
                    if (campaign != null && campaign.Length >= 5)
                    {
                        string filename = campaign[3];

                        DownloadResourceAsync(filename, campaign);
                    }
                    else
                    {
                        // A null or short answer resets the campaign so clicks go to the default
                        // target; the banner already on screen stays as it is.
                        GetBuilInCampaign();
                    }
                });
        }

        /// <summary>
        /// Routes by extension: a location such as "banner.HTML" (the check ignores case) goes to
        /// the browser, while "banner.gif" is fetched as image bytes. A null location does nothing.
        /// </summary>
        private void DownloadResourceAsync(string location, string[] campaign)
        {
            if (location == null)
            {
                return;
            }

            if (location.EndsWith(
                ".html", 
                StringComparison.InvariantCultureIgnoreCase))
            {
                NavigateAd(location, campaign);
            }
            else
            {
                DownloadImageResourceAsync(location, campaign);
            }
        }

        /// <summary>
        /// Returns the first WebBrowser among gAd's children, or null until NavigateAd has created
        /// one.
        /// </summary>
        private WebBrowser GetComponentWebBrowser()
        {
            return gAd.Children.OfType<WebBrowser>().FirstOrDefault();
        }

        /// <summary>
        /// Runs on the application dispatcher because the proxy callback may arrive on another
        /// thread. It hides the image, then reuses or creates a 728x90 browser and navigates it.
        /// Any exception is swallowed, so a failing ad does not disturb the surrounding UI.
        /// </summary>
        private void NavigateAd(string location, string[] campaign)
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Action(
                () =>
                {
                    try
                    {
                        ctrlAd.Visibility = Visibility.Hidden;

                        WebBrowser wb = GetComponentWebBrowser();

                        if (wb == null)
                        {
                            wb = new WebBrowser();
                            // Silencing script errors is best effort; if it throws, the browser is
                            // still created and used.
                            try { HideScriptErrors(wb, true); } catch { }
                            wb.HorizontalAlignment = HorizontalAlignment.Left;
                            wb.VerticalAlignment = VerticalAlignment.Top;
                            wb.Width = 728;
                            wb.Height = 90;
                            wb.Margin = new Thickness(0);
                            // Inserted first, so in the grid it is drawn beneath the children that
                            // follow it.
                            gAd.Children.Insert(0, wb);
                        }
                        else
                        {
                            wb.Visibility = Visibility.Visible;
                        }

                        wb.Navigate(location);
                    }
                    catch (Exception)
                    {
                    }
                }));
        }

        /// <summary>
        /// Uses reflection to reach the browser's underlying COM object through the non-public
        /// field "_axIWebBrowser2", then sets that object's Silent property to suppress script
        /// error dialogs. If the field does not exist, the method does nothing.
        /// </summary>
        private void HideScriptErrors(WebBrowser wb, bool hide)
        {
            var fiComWebBrowser = typeof(WebBrowser).GetField(
                "_axIWebBrowser2", 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.NonPublic);
            if (fiComWebBrowser == null)
            {
                return;
            }

            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null)
            {
                // The Loaded handler is never detached, so the setting is reapplied on every later
                // Loaded event.
                wb.Loaded += (o, s) => HideScriptErrors(wb, hide); //In case we are to early
                return;
            }

            objComWebBrowser.GetType().InvokeMember(
                "Silent",
                System.Reflection.BindingFlags.SetProperty,
                null, objComWebBrowser, new object[] {hide});
        }

        /// <summary>
        /// Checks the cache first, then downloads. The campaign array travels as the download's
        /// user state, so the completion handler knows which campaign the bytes belong to.
        /// </summary>
        private void DownloadImageResourceAsync(string location, string[] campaign)
        {
            if (campaign == null || campaign.Length == 0)
            {
                return;
            }

            byte[] imgData;

            // A cache hit needs non-empty bytes. For example, if key "7" already holds 12000
            // bytes, the ad renders at once with no network call.
            if (_campaignData.TryGetValue(campaign[0], out imgData) 
                &&
                imgData != null
                &&
                imgData.Length > 0)
            {
                DispatchAdRendering(campaign, imgData);
                return;
            }

            Daldelia.MyUtility.ClientManager.MyWebClient wc = new Daldelia.MyUtility.ClientManager.MyWebClient();

            // The web client is given a browser-like user agent before the request is made.
            DaldeliaServerProxy.AutoInitWebClientWithFriendlyUserAgent(
                wc,
                false);
            //
            wc.DownloadDataCompleted += wc_DownloadDataCompleted;
            wc.DownloadDataAsync(new Uri(location), campaign);
        }

        /// <summary>
        /// Detaches and disposes the client first, so each finished download releases it whether or
        /// not it succeeded; only then does it cache and render the result.
        /// </summary>
        void wc_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            var wc = sender as WebClient;

            if (wc != null)
            {
                wc.DownloadDataCompleted -= wc_DownloadDataCompleted;
                wc.Dispose();
            }

            // Cancelled or failed downloads are dropped silently, and the previous ad stays
            // visible.
            if (e.Cancelled || e.Error != null)
            {
                return;
            }

            string[] campaign = e.UserState as string[];
            if (campaign == null || e.Result == null || e.Result.Length == 0)
            {
                return;
            }

            try
            {
                string key = campaign[0];
                // The first download for a key is stored. A later download with the same key is
                // shown but not stored, and any exception from Add is ignored so rendering still
                // happens.
                if (!_campaignData.ContainsKey(key))
                {
                    _campaignData.Add(key, e.Result);
                }
            }
            catch
            {
            }

            DispatchAdRendering( campaign , e.Result );
        }

        internal Grid ConnectedGrid { get; set; }

        /// <summary>
        /// Decodes the bytes into a BitmapImage on the dispatcher. When campaign[2] equals "gif"
        /// (ignoring case), the image goes to WpfAnimatedGif so it animates; other types are set as
        /// the plain Source. After display, the campaign fields are stored so a click opens
        /// campaign[4], and the browser is hidden so it does not cover the image. Exceptions are
        /// swallowed.
        /// </summary>
        private void DispatchAdRendering( string[] campaign , byte[] data )
        {
            Application.Current.Dispatcher.BeginInvoke(new System.Action(
                () =>
                {
                    try
                    {
                        bool isGif = 
                            campaign != null &&
                            campaign.Length >= 2 &&
                            string.Compare(campaign[2], "gif", true) == 0;

                        MemoryStream memoryStream = new MemoryStream(data);

                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = memoryStream;
                        bitmapImage.EndInit();

                        ctrlAd.Visibility = Visibility.Visible;

                        if (isGif == true)
                        {
                            WpfAnimatedGif.ImageBehavior.SetAnimatedSource(ctrlAd, bitmapImage);
                        }
                        else
                        {
                            ctrlAd.Source = bitmapImage;
                        }

                        _campaignVersion = campaign[0];
                        _campaignId = campaign[1];
                        _campaignType = campaign[2];
                        _campaignResource = campaign[3];
                        _campaignTarget = campaign[4];

                        WebBrowser wb = GetComponentWebBrowser();
                        if (wb != null)
                        {
                            wb.Visibility = Visibility.Hidden;
                        }
                    }
                    catch
                    {
                    }
                }));
        }

        /// <summary>
        /// Reads the purchase URL from the "UrlPurchasePoints" resource and opens it with the
        /// current username added through Main.GetPurchaseLink. Nothing happens when the resource
        /// is missing or blank.
        /// </summary>
        private void hlRemoveAds_Click(object sender, EventArgs e)
        {
            string hlUri = FindResource("UrlPurchasePoints") as string;
            if (!string.IsNullOrWhiteSpace(hlUri))
            {
                Browser.OpenUrl(Main.GetPurchaseLink(hlUri, Globals.Username));
            }
        }

        private void hlAdvertise_Click(object sender, EventArgs e)
        {
            Browser.OpenUrl(Globals.GetDaldeliaRelativeUrl("contact"));
        }

        private void Ad_Click(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_campaignTarget))
            {
                return;
            }

            Uri targetUri;
            if (!Uri.TryCreate(_campaignTarget, UriKind.Absolute, out targetUri)
                ||
                (targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            Browser.OpenUrl(_campaignTarget);
        }

        /// <summary>
        /// Clears the campaign identity and points clicks at the constant default target.
        /// </summary>
        private void GetBuilInCampaign()
        {
            _campaignVersion = null;
            _campaignId = null;
            _campaignType = null;
            _campaignResource = null;
            _campaignTarget = CAMPAIGN_DEFALT_TARGET;
        }
    }
}
