/*
 * Sends one anonymized page-view hit to the Google Analytics Measurement Protocol collect endpoint
 * for a given client id. Submit fills a MeasurementProtocolParameter. PageTrackingAsync serializes
 * it and starts a WebClient upload without waiting, and the completion handler detaches itself and
 * disposes that client. MeasurementProtocolParameter.ToString turns the fields into a form-encoded
 * string and throws when a required field is missing. Since it runs inside PageTrackingAsync's try
 * block, such a hit is simply not sent.
 */
using System;
using System.Net;
using System.Text;
namespace Daldelia.MyUtility {
    class GoogleUniversalAnalytics {
        public class MeasurementProtocol {
            const string DaldeliaApp = "Daldelia App";
            /// <summary>
            /// The language comes from the current UI culture name, such as "en-US"; the document
            /// path, title and campaign medium fixed here mark the hit as coming from the app.
            /// </summary>
            internal static void Submit(Guid clientId) {
                var mpp = new MeasurementProtocolParameter();
                mpp.AnonymizeIp = true;
                mpp.ClientId = clientId.ToString();
                mpp.TrackingId = "UA-XXXXXXXX-X";
                mpp.UserLanguages = new string[] { System.Threading.Thread.CurrentThread.CurrentUICulture.Name };
                mpp.Type = MeasurementProtocolParameter.HitType.PageView;
                mpp.CampaignMedium = DaldeliaApp;
                mpp.DocumentPath = "/app";
                mpp.DocumentTitle = DaldeliaApp;
                PageTrackingAsync(mpp);
            }
            /// <summary>
            /// Returns as soon as the upload starts. No user-agent header is added when UserAgent
            /// is blank, which is the case for hits built by Submit.
            /// </summary>
            static void PageTrackingAsync(MeasurementProtocolParameter args) {
                try {
                    var webClient = new ClientManager.MyWebClient();
                    ClientManager.AutoInitWebClient(webClient, false, null);
                    if (!string.IsNullOrWhiteSpace(args.UserAgent)) {
                        webClient.Headers.Add("user-agent", args.UserAgent);
                    }
                    webClient.UploadStringCompleted += webClient_UploadStringCompleted;
                    webClient.UploadStringAsync(new Uri("http://www.google-analytics.com/collect"), args.ToString());
                } catch {
                }
            }
            /// <summary>
            /// The upload's result or error is not examined; the handler only unhooks itself and
            /// disposes the client that raised the event.
            /// </summary>
            static void webClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e) {
                try {
                    var w = sender as WebClient;
                    if (w != null) {
                        w.UploadStringCompleted -= webClient_UploadStringCompleted;
                        w.Dispose();
                    }
                } catch {
                }
            }
            public class MeasurementProtocolParameter {
                const string ERR_MISSING_REQUIRED_FIELD = "Missing required field";
                public enum HitType {
                    NotSet = 0,
                    PageView,
                    AppView
                }
                /// <summary>
                /// Type starts as NotSet, so ToString refuses the parameter until a hit type is
                /// chosen.
                /// </summary>
                public MeasurementProtocolParameter() {
                    Type = HitType.NotSet;
                }
                public string ProtocolVersion {
                    get {
                        return "1";
                    }
                }
                public string TrackingId { get; set; }
                public string ClientId { get; set; }
                /// <summary>
                /// Null and false both leave aip out; only true writes aip=1.
                /// </summary>
                public bool? AnonymizeIp { get; set; }
                public string DocumentReferrer { get; set; }
                public string ScreenResolution { get; set; }
                public string[] UserLanguages { get; set; }
                public HitType Type { get; set; }
                public string DocumentPath { get; set; }
                public string DocumentTitle { get; set; }
                public string UserAgent { get; set; }
                public string CampaignMedium { get; set; }
                public string CampaignSource { get; set; }
                /// <summary>
                /// Fields are written in a fixed order: v, tid, cid and t are always present, and
                /// optional ones are appended only when non-blank. A blank or whitespace-only
                /// required field raises ArgumentException naming the property.
                /// </summary>
                public override string ToString() {
                    var sb = new StringBuilder();
                    sb.AppendFormat("v={0}", ProtocolVersion);
                    if (string.IsNullOrWhiteSpace(TrackingId)) {
                        throw new ArgumentException(ERR_MISSING_REQUIRED_FIELD, "TrackingId");
                    }
                    sb.AppendFormat("&tid={0}", WebText.UrlEncode(TrackingId));
                    if (string.IsNullOrWhiteSpace(ClientId)) {
                        throw new ArgumentException(ERR_MISSING_REQUIRED_FIELD, "ClientId");
                    }
                    sb.AppendFormat("&cid={0}", WebText.UrlEncode(ClientId));
                    if (Type == HitType.NotSet) {
                        throw new ArgumentException(ERR_MISSING_REQUIRED_FIELD, "Type");
                    }
                    if (Type == HitType.PageView) {
                        sb.Append("&t=pageview");
                    } else if (Type == HitType.AppView) {
                        sb.Append("&t=appview");
                    } else {
                        // Reached only for a HitType value outside the named ones, such as an
                        // integer cast to the enum.
                        throw new Exception("Type not supported!");
                    }
                    if (AnonymizeIp != null) {
                        if (AnonymizeIp.Value) {
                            sb.AppendFormat("&aip=1");
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(DocumentReferrer)) {
                        sb.AppendFormat("&dr={0}", WebText.UrlEncode(DocumentReferrer));
                    }
                    if (!string.IsNullOrWhiteSpace(ScreenResolution)) {
                        sb.AppendFormat("&sr={0}", WebText.UrlEncode(ScreenResolution));
                    }
                    if (UserLanguages != null && UserLanguages.Length > 0) {
                        // Languages are joined with commas and, unlike the other fields, are not
                        // passed through WebText.UrlEncode.
                        sb.Append("&ul=");
                        // With {"en-US", "de"} this writes "&ul=en-US,de", with a comma after each
                        // entry but the last.
                        for (int i = 0; i < UserLanguages.Length; ++i) {
                            sb.AppendFormat("{0}", UserLanguages[i]);
                            if (i < UserLanguages.Length - 1) {
                                sb.Append(",");
                            }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(DocumentPath)) {
                        sb.AppendFormat("&dp={0}", WebText.UrlEncode(DocumentPath));
                    }
                    if (!string.IsNullOrWhiteSpace(DocumentTitle)) {
                        sb.AppendFormat("&dt={0}", WebText.UrlEncode(DocumentTitle));
                    }
                    if (!string.IsNullOrWhiteSpace(CampaignMedium)) {
                        sb.AppendFormat("&cm={0}", WebText.UrlEncode(CampaignMedium));
                    }
                    if (!string.IsNullOrWhiteSpace(CampaignSource)) {
                        sb.AppendFormat("&cs={0}", WebText.UrlEncode(CampaignSource));
                    }
                    return sb.ToString();
                }
            }
        }
    }
}
