/*
 * Turns account, seen-list, points, subtitle search, download and publish, translation, licence
 * and message operations into JSON POST calls on one REST service. Each public method fills a
 * private NameValueCollection, most of them with the shared Session, and calls DoRestPost or
 * DoRestPostAsync. Those two time the call and use the Internal variants to build the URL,
 * serialize the body, send up to three attempts and parse the reply. A supplied ResponseHandler
 * receives the parsed JObject or null; without one, the reply is returned to the caller. With
 * auto-login on, a session-expired reply triggers a fresh sign-in from the saved credentials and
 * one resend.
 */
namespace Daldelia.MyUtility
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Converters;
	using Newtonsoft.Json.Linq;
	using Daldelia.MyTypes;
	using Daldelia.Plugins.SubtitleProvider;
	using Daldelia.Plugins.SubtitleProvider.Types;
	using Daldelia.Types;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Security.Cryptography;
	using System.Text;
	using System.Net;
	using System.Net.Security;
	using System.Security.Authentication;
	using Daldelia.WPF;
	using System.Threading.Tasks;
	using static Daldelia.Controls.SuperListItem;
	using Provider = Daldelia.Plugins.SubtitleProvider.Types.SubtitleProvider;

    /// <summary>
    /// The only instance field is _stopwatch. The session, credentials and settings this class uses
    /// are read from and written to Globals and SettingsProvider, so every instance works on the
    /// same signed-in state.
    /// </summary>
    internal class DaldeliaServerProxy
    {
        /// <summary>
        /// Counts attempts, not extra tries. The Internal methods send a request at most three
        /// times: the first without a query marker, the later ones with c=2 and c=3 (see
        /// ConvertToUrl).
        /// </summary>
        private const int NUMBER_OF_RETRIES = 3;
        /// <summary>
        /// DoRestPost and DoRestPostAsync reset and start it on entry and stop it in their finally
        /// blocks. The elapsed milliseconds, including any auto-login resend, are reported through
        /// OnAfterWebServiceCall together with the method name.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// IsSessionExpired compares a reply's error field ordinally against this exact text. Only
        /// this value starts the auto-login resend in DoRestPost and DoRestPostAsync.
        /// </summary>
        private const string ERR_SESSION_NOT_ACTIVE = "SessionNotActive";

        /// <summary>
        /// Process-wide flag read by TryInitSecureConnection. It makes sure the certificate
        /// validation callback is installed at most once, on the first attempt that uses the secure
        /// endpoint.
        /// </summary>
        private static bool _secureConnectionInitialized;

        /// <summary>
        /// Posts deactivate-account from a started Task. The trailing true passed to DoRestPost is
        /// useSecureConnection. A true DeactivateAccountResult calls successHandler. A false,
        /// missing or unconvertible flag passes the reply's error text to errorHandler.
        /// </summary>
        public void DeactivateAccount(Action successHandler, Action<string> errorHandler)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                DoRestPost("deactivate-account", null, args, (obj) =>
                {
                    if (TryParseBool(obj, "DeactivateAccountResult"))
                    {
                        if (successHandler != null)
                        { successHandler(); }
                    }
                    else
                    {
                        if (errorHandler != null)
                        {
                            // The value is null when the reply has no error field, and
                            // errorHandler receives it as it is.
                            string error = ParseString(obj, "error");
                            errorHandler(error);
                        }
                    }
                }, true);
            });

            task.Start();
        }

        /// <summary>
        /// Fetches get-user-stat from a Task and hands onComplete the details array as strings, one
        /// per element in server order. onComplete runs only when the result flag is true and
        /// details is an array. Otherwise nothing is reported, so callers must not wait for it.
        /// </summary>
        public void GetUserStatAsync(Action<string[]> onComplete)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                // The trailing false, false, false, null restate DoRestPost's defaults: the plain
                // endpoint, no fast client, no auto-login and no timeout.
                DoRestPost("get-user-stat", null, args, (obj) =>
                {
                    if (TryParseBool(obj, "GetUserStatResult"))
                    {
                        if (onComplete != null)
                        {
                            var details = obj["details"] as JArray;
                            if (details != null)
                            {
                                // Each element is read with Value<string>(), so numbers or
                                // booleans in the array arrive as their text, for example 5
                                // becomes "5". A JSON null arrives as null.
                                var arr = details.Select(jv => jv.Value<string>()).ToArray();
                                onComplete(arr);
                            }
                        }
                    }
                }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Fire-and-forget feedback post. context and descriptions are sent as two JSON arrays. The
        /// reply's result flag is read but not acted on, so the caller never learns whether the
        /// post succeeded.
        /// </summary>
        public void SendFeedbackAsync(string[] context, string[] descriptions)
        {
            Task task = new Task(() =>
            {
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);
                    args.Add("context", context);
                    args.Add("descriptions", descriptions);


                    DoRestPost("send-feedback", null, args, (obj) =>
                    {
                        TryParseBool(obj, "SendFeedbackResult");
                    });
                }
            });

            task.Start();
        }

        /// <summary>
        /// Downloads title changes since changedFrom and passes them to SuggestTitle. A true reply
        /// with a null newestData goes straight to successHandler. A non-null newestData must come
        /// with gzip data that SuggestTitle.TryUpdate accepts before successHandler runs.
        /// </summary>
        public void GetTitleChanges(DateTime? changedFrom, Action successHandler)
        {
            Task.Run(() =>
            {
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);
                    // Ticks count 100-nanosecond intervals from DateTime.MinValue and ignore
                    // DateTime.Kind, so the server receives the raw count for whatever clock the
                    // caller used. A null changedFrom is sent as JSON null.
                    args.Add("changedFrom", changedFrom == null ? (long?)null : changedFrom.Value.Ticks);

                    DoRestPost("get-title-changes", null, args, (obj) =>
                    {
                        // The empty catch below swallows every failure in the handler. One example
                        // is a reply without newestData: the extension Value call then runs on a
                        // null token and throws. On any such error successHandler is simply not
                        // called.
                        try
                        {
                            if (TryParseBool(obj, "GetTitleChangesResult"))
                            {
                                DateTime? newestData = obj["newestData"].Value<DateTime?>();

                                {
                                    if (newestData.HasValue)
                                    {
                                        // data must be a plain JSON value holding Base64 text.
                                        // When it is missing or is another token type, the handler
                                        // returns early and successHandler is not called, so the
                                        // caller is not told the call completed.
                                        var data = obj["data"] as JValue;
                                        if (data == null)
                                        { return; }

                                        // Decoding reverses the server's packing: Base64 text
                                        // becomes gzip bytes, and GZipStream inflates them into
                                        // uncompressedStream. A malformed string throws
                                        // FormatException and bad gzip data throws
                                        // InvalidDataException; the catch below swallows both.
                                        var compressed = Convert.FromBase64String(data.Value<string>());
                                        using (var compressedStream = new MemoryStream(compressed))
                                        using (var uncompressedStream = new MemoryStream())
                                        {
                                            // The inner using closes the gzip reader before
                                            // TryUpdate sees uncompressedStream.
                                            // uncompressedStream itself belongs to the outer using
                                            // and is disposed only after TryUpdate returns.
                                            using (var stream = new GZipStream(compressedStream, CompressionMode.Decompress))
                                            {
                                                stream.CopyTo(uncompressedStream);
                                            }

                                            {
                                                // newestData goes to TryUpdate with the data. A
                                                // false return leaves successHandler uncalled, which
                                                // the caller cannot tell apart from a failed
                                                // request.
                                                var success = SuggestTitle.TryUpdate(uncompressedStream, newestData);

                                                if (!success)
                                                { return; }
                                            }
                                        }
                                    }
                                }

                                // Reached in two cases: newestData was null, so there was nothing
                                // to apply, or TryUpdate succeeded.
                                if (successHandler != null)
                                { successHandler(); }
                            }
                        }
                        catch
                        {
                        }
                    }, false, false, false, null);
                }
            });
        }

        /// <summary>
        /// Removes entry id from the seen list from a Task, using DoRestPost's defaults. Once the
        /// reply reaches the handler, exactly one of successHandler or errorHandler runs, chosen by
        /// DeleteFromSeenListResult. finalizer follows it because it sits in the finally.
        /// </summary>
        public void DeleteFromSeenList(long id, Action successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("id", id);

                DoRestPost("delete-from-seen-list", null, args, (obj) =>
                {
                    try
                    {
                        if (TryParseBool(obj, "DeleteFromSeenListResult"))
                        {
                            if (successHandler != null)
                            { successHandler(); }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    }
                    finally
                    {
                        if (finalizer != null)
                        { finalizer(); }
                    }
                });
            });

            task.Start();
        }

        /// <summary>
        /// Asks auto-suggest-titles for up to ten titles matching keyword and maps each returned
        /// object into an IMDb. context is never sent to the server. It is handed back unchanged
        /// with the array, so a caller can match each reply to the request that produced it.
        /// </summary>
        public void AutoSuggestTitles(string keyword, long context, Action<IMDb[], long> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("keyword", keyword);
                // The cap of ten is fixed here; callers cannot ask for a different number.
                args.Add("itemsCount", 10);

                DoRestPost("auto-suggest-titles", null, args, (obj) =>
                {
                    try
                    {
                        if (TryParseBool(obj, "AutoSuggestTitlesResult"))
                        {
                            if (successHandler != null)
                            {
                                // When titles is missing or not an array, successHandler gets an
                                // empty array rather than an error.
                                var titles = obj["titles"] as JArray;

                                List<IMDb> details = new List<IMDb>();
                                if (titles != null)
                                {
                                    // foreach casts every element to JObject, so an element of any
                                    // other type throws InvalidCastException out of the handler.
                                    // The finally still runs finalizer.
                                    foreach (JObject jTitle in titles)
                                    {
                                        IMDb imdbDetails = new IMDb();

                                        // With a null key, MapJson maps jTitle itself. It returns
                                        // false for an object without properties, and that entry
                                        // is left out of the result.
                                        if (MapJson(jTitle, null, ref imdbDetails))
                                        {
                                            details.Add(imdbDetails);
                                        }
                                    }
                                }

                                successHandler(details.ToArray(), context);
                            }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    }
                    finally
                    {
                        if (finalizer != null)
                        { finalizer(); }
                    }
                }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Replaces seen-list entry id with entry and the local viewing time. Json.NET serializes
        /// entry as a nested object. seenLocal is already serialized to a JSON string, so the body
        /// carries the date as text inside a string.
        /// </summary>
        public void UpdateSeenList(long id, IMDb entry, DateTime seenLocal, Action successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("id", id);
                args.Add("entry", entry);
                // JsonConvert writes an ISO 8601 value in quotes. With the default round-trip
                // handling, a Local DateTime gets its UTC offset, a Utc one gets a trailing Z, and
                // an Unspecified one gets neither.
                args.Add("seenLocal", JsonConvert.SerializeObject(seenLocal));

                DoRestPost("update-seen-list", null, args, (obj) =>
                {
                    try
                    {
                        if (TryParseBool(obj, "UpdateSeenListResult"))
                        {
                            if (successHandler != null)
                            { successHandler(); }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    }
                    finally
                    {
                        if (finalizer != null)
                        { finalizer(); }
                    }
                }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Same request shape and handler flow as UpdateSeenList, but without an id and posted to
        /// add-to-seen-list. A true AddToSeenListResult calls successHandler; anything else calls
        /// errorHandler with the reply's error. finalizer follows either one.
        /// </summary>
        public void AddToSeenList(IMDb entry, DateTime seenLocal, Action successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("entry", entry);
                args.Add("seenLocal", JsonConvert.SerializeObject(seenLocal));

                DoRestPost("add-to-seen-list", null, args, (obj) =>
                {
                    try
                    {
                        if (TryParseBool(obj, "AddToSeenListResult"))
                        {
                            if (successHandler != null)
                            { successHandler(); }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    }
                    finally
                    {
                        if (finalizer != null)
                        { finalizer(); }
                    }
                }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Loads the seen list filtered by type and period and maps each array element into a Seen,
        /// keeping server order. If the result is true but list is missing or not an array, neither
        /// handler runs; only finalizer does.
        /// </summary>
        public void GetSeenList(SeenFilterType type, SeenFilterPeriod period, Action<Seen[]> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                // Convert.ToByte on the boxed enum sends its underlying number; a member with
                // value 2 is sent as 2. A value outside 0..255 throws OverflowException inside the
                // task.
                args.Add("type", Convert.ToByte(type));
                args.Add("period", Convert.ToByte(period));

                DoRestPost("get-seen-list", null, args, (obj) =>
                {
                    try
                    {
                        if (TryParseBool(obj, "GetSeenListResult"))
                        {
                            if (successHandler != null)
                            {
                                var seen = obj["list"] as JArray;
                                if (seen != null)
                                {
                                    var lst = new List<Seen>();

                                    foreach (var item in seen)
                                    {
                                        Seen s = new Seen();

                                        // Value<T> returns the type's default for a missing key:
                                        // Id becomes 0, the strings null, and Season and Episode
                                        // null. Year and SeenOnLocal are non-nullable, so an
                                        // explicit JSON null in either one throws and abandons the
                                        // whole list.
                                        s.Id = item.Value<long>("Id");
                                        s.IMDb = item.Value<string>("IMDb");
                                        s.Title = item.Value<string>("Title");
                                        s.SeenOnLocal = item.Value<DateTime>("SeenOnLocal");
                                        s.Season = item.Value<int?>("Season");
                                        s.Episode = item.Value<int?>("Episode");
                                        s.Year = item.Value<int>("Year");

                                        lst.Add(s);
                                    }

                                    successHandler(lst.ToArray());
                                }
                            }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    }
                    finally
                    {
                        if (finalizer != null)
                        { finalizer(); }
                    }
                }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Posts a vote with the plugin name, the title details, subtitleId, the vote value and
        /// hash. handler runs only when the result is true and the reply has a non-blank
        /// externalHash. instance is never sent; it is passed back to handler together with that
        /// hash.
        /// </summary>
        public void ExternalHashVote(string plugin, string title, int? year, byte? season, int? episode, string subtitleId, int vote, string hash, ILinkManager instance, Action<ILinkManager, string> handler)
        {
            Task task = new Task(() =>
            {
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);
                    args.Add("plugin", plugin);
                    args.Add("title", title);
                    // A null year, season or episode is still added and goes out as JSON null, not
                    // as a missing key.
                    args.Add("year", year);
                    args.Add("season", season);
                    args.Add("episode", episode);
                    args.Add("subtitleId", subtitleId);
                    args.Add("vote", vote);
                    args.Add("hash", hash);

                    DoRestPost("external-hash-vote", null, args, (obj) =>
                    {
                        if (TryParseBool(obj, "ExternalHashVoteResult"))
                        {
                            if (handler != null)
                            {
                                string externalHash = obj.Value<string>("externalHash");
                                if (!string.IsNullOrWhiteSpace(externalHash))
                                {
                                    handler(instance, externalHash);
                                }
                            }
                        }
                    }, false, false, false, null);
                }
            });

            task.Start();
        }

        /// <summary>
        /// Updates the email
        /// </summary>
        /// <param name="newEmail">The new Email.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool TryUpdateEmailSync(string newEmail, out string error)
        {
            // Runs on the calling thread over the secure endpoint. No handler is given, so the
            // parsed reply comes back. error is always assigned: the reply's error field, or the
            // exception message when the request or a read throws. A null reply makes ParseString
            // throw, which lands in the catch.
            try
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("newEmail", newEmail);

                var res = DoRestPost("update-user-email", null, args, null, true);

                bool value = TryParseBool(res, "UpdateUserEmailResult");
                error = ParseString(res, "error");
                return value;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets the User Details
        /// </summary>
        /// <param name="successHandler">The success handler.</param>
        /// <param name="errorHandler">The error handler.</param>
        /// <param name="finalizer">The finalizer.</param>
        public void GetUserDetails(Action<UserInfo> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            // Loads the account's email and its link flag over the secure endpoint and hands them
            // to successHandler as a UserInfo.
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                // The arguments after the handler are useSecureConnection true, fastCall false,
                // autoLoginIfSessionExpired false, timeout null and fastSerialization false.
                DoRestPost("get-user-details", null, args,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "GetUserDetailsResult"))
                            {
                                if (successHandler != null)
                                {
                                    JToken userDetails = obj.GetValue("userInfo");
                                    // If a true reply has no userInfo, neither handler runs; only
                                    // finalizer does.
                                    if (userDetails != null)
                                    {
                                        UserInfo info = new UserInfo();
                                        info.Email = userDetails.Value<string>("Email");
                                        // A missing link flag reads as false; an explicit JSON
                                        // null throws and skips successHandler.
                                        info.LinkedWithGoogle = userDetails.Value<bool>("LinkedWithGoogle");
                                        successHandler(info);
                                    }
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    // Reads error directly rather than through ParseString; the
                                    // result is the same string, or null when the field is
                                    // missing.
                                    errorHandler(obj.Value<string>("error"));
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    }, true, false, false, null, false);
            });

            task.Start();
        }

        /// <summary>
        /// Changes the users password
        /// </summary>
        /// <param name="oldPassword">Old Password.</param>
        /// <param name="newPassword">New Password.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool TryChangePasswordSync(string oldPassword, string newPassword, out string error)
        {
            // Works like TryUpdateEmailSync: a blocking post to the secure endpoint that returns
            // the result flag and puts the reply's error field, or the exception message, into
            // error. Because the call is secure, the body is masked as {...} in the debug log and
            // events.
            try
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                args.Add("oldPassword", oldPassword);
                args.Add("newPassword", newPassword);

                var res = DoRestPost("change-user-password", null, args, null, true);

                bool value = TryParseBool(res, "ChangeUserPasswordResult");
                error = ParseString(res, "error");
                return value;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fetches the latest point changes and maps each element into PointsDetails in server
        /// order. It uses DoRestPost's defaults. If the result is true but details is not an array,
        /// only finalizer runs.
        /// </summary>
        public void GetPointsLastChanges(Action<PointsDetails[]> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                DoRestPost("get-points-last-changes", null, args,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "GetPointsLastChangesResult"))
                            {
                                if (successHandler != null)
                                {
                                    var details = obj["details"] as JArray;
                                    if (details != null)
                                    {
                                        var lst = new List<PointsDetails>();

                                        foreach (var item in details)
                                        {
                                            PointsDetails toAdd = new PointsDetails();

                                            toAdd.Action = item.Value<string>("Action");
                                            toAdd.Points = item.Value<int>("Points");
                                            // Created is non-nullable. A missing key gives
                                            // default(DateTime); a JSON null throws and leaves the
                                            // handler after finally has run finalizer.
                                            toAdd.Created = item.Value<DateTime>("Created");
                                            toAdd.Comment = item.Value<string>("Comment");

                                            lst.Add(toAdd);
                                        }

                                        successHandler(lst.ToArray());
                                    }
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    var error = ParseString(obj, "error");
                                    errorHandler(error);
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            });

            task.Start();
        }

        /// <summary>
        /// Fetches the point purchase rows and the total point count. Each row's Status must be an
        /// exact, case-sensitive PointsStatus name or a numeric string, because Enum.Parse throws
        /// on anything else and the exception abandons the whole list.
        /// </summary>
        public void GetPointsOverview(Action<PointsOverview[], double> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                DoRestPost("get-points-overview", null, args,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "GetPointsOverviewResult"))
                            {
                                if (successHandler != null)
                                {
                                    var details = obj["details"] as JArray;
                                    if (details != null)
                                    {
                                        var lst = new List<PointsOverview>();

                                        foreach (var item in details)
                                        {
                                            PointsOverview toAdd = new PointsOverview();

                                            toAdd.DateUtc = item.Value<DateTime>("DateUtc");
                                            toAdd.Amount = item.Value<decimal>("Amount");
                                            toAdd.AmountCurrency = item.Value<string>("AmountCurrency");
                                            toAdd.PaymentType = item.Value<string>("PaymentType");
                                            toAdd.ValidToUtc = item.Value<DateTime?>("ValidToUtc");
                                            toAdd.CurrentPoints = item.Value<int>("CurrentPoints");
                                            toAdd.InitialPoints = item.Value<int?>("InitialPoints");
                                            // Enum.Parse also accepts digits: "1" gives the value
                                            // 1 cast to PointsStatus, whether or not a member with
                                            // that value is defined.
                                            toAdd.Status = (PointsOverview.PointsStatus)Enum.Parse(typeof(PointsOverview.PointsStatus), item.Value<string>("Status"));

                                            lst.Add(toAdd);
                                        }

                                        // totalPoints is read from the reply root, not from the
                                        // rows. A missing key gives 0.
                                        successHandler(lst.ToArray(), obj.Value<double>("totalPoints"));
                                    }
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    var error = ParseString(obj, "error");
                                    errorHandler(error);
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    }, false, false, false, null);
            });

            task.Start();
        }

        /// <summary>
        /// Uploads a subtitle's metadata and files. The files are read and packed on the caller's
        /// thread before any Task starts, so a bad path is reported at once through errorHandler,
        /// with Guid.Empty and a null subtitle. Only the request itself runs on the Task.
        /// </summary>
        public void PublishSubtitle(Subtitle subtitle, string[] filePaths, Action<Guid> successHandler, Action<Guid, Subtitle, string> errorHandler, Action finalizer = null)
        {
            // A null or empty list is rejected before any work is done. errorHandler gets
            // Guid.Empty, a null subtitle and a fixed message.
            if (filePaths == null || filePaths.Length == 0)
            {
                if (errorHandler != null)
                { errorHandler(Guid.Empty, null, "files not defined"); }
                return;
            }

            //NOTE: read files & compress
            string[] fileNames;
            string[] data;
            try
            {
                // fileNames and data are parallel arrays: index i in each belongs to filePaths[i],
                // and the server receives them in that order. Only the file name is sent, not its
                // folder.
                data = new string[filePaths.Length];
                fileNames = new string[filePaths.Length];

                for (int i = 0; i < filePaths.Length; i++)
                {
                    var filePath = filePaths[i];

                    fileNames[i] = Path.GetFileName(filePath);
                    // Each file becomes Base64 text of its gzip-compressed bytes (see Compress).
                    // This is the same packing that the download paths unpack.
                    data[i] = Compress(File.ReadAllBytes(filePath));
                }
            }
            catch (Exception ex)
            {
                if (errorHandler != null)
                { errorHandler(Guid.Empty, null, string.Format("error while preparing data: {0}", ex.Message)); }
                return;
            }

            //NOTE: execute
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);
                // The subtitle is serialized to a JSON string first, so the body nests it as text
                // rather than as an object.
                args.Add("serializedSubtitle", JsonConvert.SerializeObject(subtitle));
                args.Add("fileNames", fileNames);
                args.Add("data", data);

                try
                {
                    DoRestPost("publish-subtitle", null, args, (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "PublishSubtitleResult"))
                            {
                                // new Guid throws on a missing or malformed id. The exception
                                // leaves the handler after the finally has run finalizer, and the
                                // outer catch turns it into errorHandler(Guid.Empty, null,
                                // message).
                                Guid id = new Guid(obj.Value<string>("id"));
                                if (successHandler != null)
                                { successHandler(id); }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    var error = ParseString(obj, "error");

                                    // On failure the id is read leniently: blank or unparsable
                                    // text gives Guid.Empty. errorHandler therefore always gets an
                                    // id, together with the subtitle that was sent.
                                    Guid id;
                                    try
                                    {
                                        var strId = obj.Value<string>("id");
                                        if (!string.IsNullOrWhiteSpace(strId))
                                        {
                                            id = new Guid(strId);
                                        }
                                        else
                                        {
                                            id = Guid.Empty;
                                        }
                                    }
                                    catch
                                    {
                                        id = Guid.Empty;
                                    }

                                    errorHandler(id, subtitle, error);
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    }, false, false, false, null);
                }
                catch (Exception ex)
                {
                    // A request that fails after all attempts ends here. errorHandler gets
                    // Guid.Empty and a null subtitle, unlike the failed-reply path above, which
                    // passes the subtitle.
                    if (errorHandler != null)
                    { errorHandler(Guid.Empty, null, ex.Message); }
                }
            });

            task.Start();
        }

        /// <summary>
        /// Gzip-compresses data and returns the result as Base64. The GZipStream must be closed
        /// before outStream.ToArray, because closing it writes the final block and the gzip
        /// trailer; reading earlier would give an incomplete stream. Here compressedStream only
        /// wraps the input bytes.
        /// </summary>
        private static string Compress(byte[] data)
        {
            using (var compressedStream = new MemoryStream(data))
            using (var outStream = new MemoryStream())
            {
                using (var stream = new GZipStream(outStream, CompressionMode.Compress))
                {
                    compressedStream.CopyTo(stream);
                }

                outStream.Flush();

                string str = Convert.ToBase64String(outStream.ToArray());
                return str;
            }
        }

        /// <summary>
        /// Requests a password reset for username. It sends Guid.Empty as the session instead of
        /// Session, so the call does not depend on the current sign-in. A request that throws
        /// reaches errorHandler with the exception message, and then finalizer.
        /// </summary>
        public void ResetPassword(string username, Action successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            Task task = new Task(() =>
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Guid.Empty);
                args.Add("username", username);

                try
                {
                    DoRestPost("reset-password", null, args, (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "ResetPasswordResult"))
                            {
                                if (successHandler != null)
                                {
                                    successHandler();
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    string error = ParseString(obj, "error");
                                    errorHandler(error);
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    }, false, false, false, null);
                }
                catch (Exception ex)
                {
                    if (errorHandler != null)
                    { errorHandler(ex.Message); }

                    if (finalizer != null)
                    { finalizer(); }
                }
            });

            task.Start();
        }

        /// <summary>
        /// HandleInvalidSystemDate.
        /// </summary>
        /// <param name="errorResponse">The error response.</param>
        /// <param name="newDate">The new date.</param>
        private bool HandleInvalidSystemDate(string errorResponse, out DateTime? newDate)
        {
            // Recognizes the server's clock-mismatch error and extracts the server time from it.
            // The text must contain the marker phrase. The time is whatever lies between the first
            // '(' in the whole string and the next ')', trimmed and parsed exactly as yyyy-MM-dd
            // HH:mm:ss with the invariant culture, which gives Kind Unspecified.
            newDate = null;

            if (errorResponse == null)
            { return false; }

            if (errorResponse.IndexOf("InvalidKey: InvalidSystemDate", StringComparison.Ordinal) >= 0)
            {
                int g = errorResponse.IndexOf('(');
                if (g >= 0)
                {
                    g++;
                    int h = errorResponse.IndexOf(')', g);
                    if (h >= 0)
                    {
                        try
                        {
                            var str = errorResponse.Substring(g, h - g).Trim();
                            // Any parse failure, for example a missing seconds part, drops into
                            // the catch and returns false. The caller then treats the reply as an
                            // ordinary error.
                            newDate = DateTime.ParseExact(str, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Registers the user.
        /// </summary>
        /// <param name="username">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="email">The email.</param>
        /// <param name="promoCode">The promo code.</param>
        /// <param name="successHandler">The success handler.</param>
        /// <param name="errorHandler">The error handler.</param>
        /// <param name="useServerDateTime">Use this date time (if already calculated)</param>
        public void RegisterUser(string username, string password, string email, string promoCode, Action successHandler, Action<string> errorHandler, Action<Exception> exceptionHandler, Action finalizer, DateTime? useServerDateTime = null)
        {
            // Creates an account over the secure endpoint. clientId and apiKey go in the query
            // string; Security.GetApiKey receives useServerDateTime when an earlier attempt
            // learned the server's time. The body carries username, password and email, plus an
            // args array only when there are options.
            Task task = new Task(() =>
            {
                NameValueCollection urlArgs = new NameValueCollection();
                urlArgs.Add("clientId", ClientInfo);
                urlArgs.Add("apiKey", Security.GetApiKey(useServerDateTime));

                NameValueCollection args = new NameValueCollection();
                args.Add("username", username);
                args.Add("password", password);
                args.Add("email", email);

                var lstArgs = new List<string>();

                // Options are sent as key=value strings in args. When there are none, the args key
                // is left out entirely.
                if (!string.IsNullOrWhiteSpace(promoCode))
                { lstArgs.Add(string.Format("promoCode={0}", promoCode)); }

                if (lstArgs.Count > 0)
                { args.Add("args", lstArgs.ToArray()); }

                try
                {
                    DoRestPost("register-user-3", urlArgs, args,
                        (obj) =>
                        {
                            try
                            {
                                if (TryParseBool(obj, "RegisterUser3Result"))
                                {
                                    if (successHandler != null)
                                    { successHandler(); }
                                }
                                else
                                {
                                    string errorResponse = ParseString(obj, "error");

                                    DateTime? newDate;
                                    // Clock mismatch, step by step. The first call has
                                    // useServerDateTime null; the server rejects the apiKey and
                                    // reports its own time, so RegisterUser starts again on a new
                                    // Task with that time. The second call has a non-null
                                    // useServerDateTime, so a repeated rejection falls through to
                                    // the fixed message instead of looping.
                                    if (HandleInvalidSystemDate(errorResponse, out newDate))
                                    {
                                        if (useServerDateTime == null && newDate != null)
                                        {
                                            RegisterUser(username, password, email, promoCode, successHandler, errorHandler, exceptionHandler, finalizer, newDate);
                                            return;
                                        }

                                        errorResponse = "Your system seems to have wrong date/time set. Please fix this.";
                                    }

                                    if (errorHandler != null)
                                    { errorHandler(errorResponse); }
                                }
                            }
                            finally
                            {
                                if (finalizer != null)
                                { finalizer(); }
                            }
                        }, true);
                }
                catch (Exception ex)
                {
                    // Only request failures that throw reach exceptionHandler. A reply with a
                    // false result goes to errorHandler instead.
                    if (exceptionHandler != null)
                    { exceptionHandler(ex); }

                    if (finalizer != null)
                    { finalizer(); }
                }
            });

            task.Start();
        }

        /// <summary>
        /// Registers the third party user.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="username">The username.</param>
        /// <param name="promoCode">The promo code.</param>
        /// <param name="successHandler">The success handler.</param>
        /// <param name="errorHandler">The error handler.</param>
        /// <param name="finalizer">The finalizer.</param>
        /// <param name="useServerDateTime">Use this date time (if already calculated)</param>
        public void RegisterThirdPartyUser(Guid session, string username, string promoCode, Action successHandler, Action<string> errorHandler, Action<Exception> exceptionHandler, Action finalizer, DateTime? useServerDateTime = null)
        {
            // Creates an account bound to an existing third-party sign-in session. It follows the
            // same flow as RegisterUser, including the single clock-mismatch retry, but the body
            // holds username and sessionId instead of a password and email.
            Task task = new Task(() =>
            {
                NameValueCollection urlArgs = new NameValueCollection();
                urlArgs.Add("clientId", ClientInfo);
                urlArgs.Add("apiKey", Security.GetApiKey(useServerDateTime));

                NameValueCollection args = new NameValueCollection();
                args.Add("username", username);
                args.Add("sessionId", session);

                var lstArgs = new List<string>();

                if (!string.IsNullOrWhiteSpace(promoCode))
                { lstArgs.Add(string.Format("promoCode={0}", promoCode)); }

                if (lstArgs.Count > 0)
                { args.Add("args", lstArgs.ToArray()); }

                try
                {
                    DoRestPost("register-third-party-user-2", urlArgs, args,
                        (obj) =>
                        {
                            try
                            {
                                if (TryParseBool(obj, "RegisterThirdPartyUser2Result"))
                                {
                                    if (successHandler != null)
                                    { successHandler(); }
                                }
                                else
                                {
                                    string errorResponse = ParseString(obj, "error");

                                    DateTime? newDate;
                                    if (HandleInvalidSystemDate(errorResponse, out newDate))
                                    {
                                        if (useServerDateTime == null && newDate != null)
                                        {
                                            RegisterThirdPartyUser(session, username, promoCode, successHandler, errorHandler, exceptionHandler, finalizer, newDate);
                                            return;
                                        }

                                        errorResponse = "Your system seems to have wrong date/time set. Please fix this.";
                                    }

                                    if (errorHandler != null)
                                    { errorHandler(errorResponse); }
                                }
                            }
                            finally
                            {
                                if (finalizer != null)
                                { finalizer(); }
                            }
                        });
                }
                catch (Exception ex)
                {
                    if (exceptionHandler != null)
                    { exceptionHandler(ex); }

                    if (finalizer != null)
                    { finalizer(); }
                }
            });

            task.Start();
        }

        /// <summary>
        /// Rates the subtitle (0-cancel, 1-bad, 2-good).
        /// </summary>
        /// <param name="subtitleDetails">The subtitle details.</param>
        /// <param name="rate">The rate.</param>
        /// <param name="videoPath">The video path.</param>
        public async void RateSubtitle(SubtitleDetails subtitleDetails, int rate, string videoPath)
        {
            // async void, so the caller cannot await it. Every failure, including reading the
            // video details, is swallowed by the empty catch, and the reply's result is read but
            // not used.
            try
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("subtitleDetails", subtitleDetails);
                postParams.Add("rate", rate);
                // MyFile.GetVideoDetailsAsync is awaited before the request is built. Json.NET
                // serializes the returned object into the body as videoDetails, and
                // subtitleDetails the same way.
                postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(videoPath));

                await DoRestPostAsync("rate-subtitle-3", null, postParams,
                    (obj) =>
                    {
                        TryParseBool(obj, "RateSubtitle3Result");
                    });
            }
            catch
            {
            }
        }

        public async void AddHashLink(AddHashType hashType, string[] videoHashes, SubtitleDetails subtitleDetails, string filePath, Action successHandler, Action errorHandler, Action finalizer = null)
        {
            // Links video hashes to a subtitle on the server. On a true result, successHandler
            // always runs. A numeric points value also updates the balance through
            // OnPointsUpdated. A false result calls errorHandler without details. finalizer runs
            // from the handler's finally, or from the outer catch if anything before or during the
            // request throws.
            try
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                // hashType is an enum, and Json.NET writes enums as numbers by default, so
                // reordering the AddHashType members changes what is sent.
                postParams.Add("hashType", hashType);
                postParams.Add("videoHashes", videoHashes);
                postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(filePath));
                postParams.Add("subtitleDetails", subtitleDetails);

                await DoRestPostAsync("add-hash-link-4", null, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "AddHashLink4Result"))
                            {
                                double points;
                                // TryParseDouble returns false for a missing, null or non-numeric
                                // points value. That skips the event but not successHandler.
                                if (TryParseDouble(obj, "points", out points))
                                {
                                    DateTime? validUntil = obj.Value<DateTime?>("validUntil");
                                    Globals.Instance.Events.OnPointsUpdated(points, validUntil);
                                }

                                {
                                    if (successHandler != null)
                                    { successHandler(); }
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                { errorHandler(); }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            }
            catch
            {
                if (finalizer != null)
                { finalizer(); }
            }
        }

        public async void ReportHashLink(string[] videoHashes, SubtitleDetails subtitleDetails, string filePath, Action successHandler, Action errorHandler, Action finalizer = null)
        {
            // Reports a wrong link between hashes and a subtitle. Same shape as AddHashLink,
            // without hashType or points: successHandler or errorHandler from the result flag, and
            // finalizer from the handler's finally, or from the outer catch when something throws.
            try
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("videoHashes", videoHashes);
                postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(filePath));
                postParams.Add("subtitleDetails", subtitleDetails);

                await DoRestPostAsync("report-hash-link-5", null, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "ReportHashLink5Result"))
                            {
                                if (successHandler != null)
                                { successHandler(); }
                            }
                            else
                            {
                                if (errorHandler != null)
                                { errorHandler(); }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            }
            catch
            {
                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Report an incorrectly identified video title.
        /// </summary>
        /// <param name="imdb"></param>
        /// <param name="filePath"></param>
        public async void ReportVideoTitle(IMDb imdb, string filePath)
        {
            // Sends the video details together with imdb for the title being reported.
            // Fire-and-forget: the result flag is ignored and every exception is swallowed.
            try
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(filePath));
                postParams.Add("imdb", imdb);

                await DoRestPostAsync("report-video-title", null, postParams,
                    (obj) =>
                    {
                        TryParseBool(obj, "ReportVideoTitleResult");
                    });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets the download ticket.
        /// </summary>
        /// <param name="filePath">The film path.</param>
        /// <param name="subtitle">The subtitle.</param>
        /// <param name="ticket">The ticket.</param>
        /// <param name="waitSeconds">The wait seconds.</param>
        /// <param name="points">The points.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool TryGetDownloadTicketSync(string filePath, Subtitle subtitle, out string ticket, out short waitSeconds, out double points, out string error)
        {
            // Asks get-download-ticket-3 for a ticket, a wait time and the point balance, blocking
            // the caller. The outputs start at null or 0, so they already have defined values if
            // the catch returns false.
            ticket = null;
            waitSeconds = 0;
            points = 0;

            try
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("session", Session);

                // ext chooses the identifier. A subtitle with a non-blank ExternalId is sent as
                // plugin "ext" with its Title and a null id. Any other subtitle is sent as its
                // SubtitleID in "N" form (32 hex digits, no hyphens), with null plugin and title.
                bool ext = !string.IsNullOrWhiteSpace(subtitle.ExternalId);

                var title = ext ? subtitle.Title : null;
                var plugin = ext ? "ext" : null;
                var id = !ext ? subtitle.SubtitleID.ToString("N") : null;

                // A null id or plugin is still added and is serialized as JSON null.
                args.Add("id", id);
                args.Add("plugin", plugin);

                var season = subtitle.Season;
                var episode = subtitle.Episode;

                // The args array is sent only when there is a file path; FileInfo.Name takes the
                // last path segment without touching the disk. For a non-ext subtitle with season
                // 2 and no episode it holds FileName=name, Title= (a null formats as empty),
                // Season=2 and Episode=.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    FileInfo fi = new FileInfo(filePath);

                    List<string> lstArg = new List<string>();
                    lstArg.Add(string.Format("FileName={0}", fi.Name));
                    lstArg.Add(string.Format("Title={0}", title));
                    lstArg.Add(string.Format("Season={0}", season.HasValue ? season.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));
                    lstArg.Add(string.Format("Episode={0}", episode.HasValue ? episode.Value.ToString(CultureInfo.InvariantCulture) : string.Empty));

                    args.Add("args", lstArg.ToArray());
                }

                // No handler is passed, so the parsed reply is returned for the reads below.
                var res = DoRestPost("get-download-ticket-3", null, args);

                var isValid = TryParseBool(res, "GetDownloadTicket3Result");
                // These reads throw when res is null, that is, for an empty or non-JSON reply; the
                // catch then returns false with the exception message. Missing keys give 0, 0,
                // null and null.
                points = ParseDouble(res, "points");
                waitSeconds = ParseInt16(res, "waitSeconds");
                ticket = ParseString(res, "ticket");
                error = ParseString(res, "error");

                return isValid;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Encodings to code page.
        /// </summary>
        /// <returns></returns>
        internal static int EncodingToCodePage()
        {
            // Maps the subtitle encoding setting to the code page number sent with download and
            // prepare requests: Unicode gives 1200, UTF8 gives 65001, and Ansi gives
            // Encoding.Default's code page, which depends on the runtime and system. An exception
            // while reading the settings gives -1.
            int codepage;

            try
            {
                if (SettingsProvider.Properties.SubtitleEncoding == Types.MySubtitleEncoding.Unicode)
                {
                    codepage = Encoding.Unicode.CodePage;
                }
                else if (SettingsProvider.Properties.SubtitleEncoding == Types.MySubtitleEncoding.Utf8)
                {
                    codepage = Encoding.UTF8.CodePage;
                }
                else if (SettingsProvider.Properties.SubtitleEncoding == Types.MySubtitleEncoding.Ansi)
                {
                    codepage = Encoding.Default.CodePage;
                }
                else
                {
                    int c;
                    // CustomCodePage uses the parsed custom text, so "1250" gives 1250. Unparsable
                    // text such as "abc", or any setting not handled above, gives -1.
                    if (SettingsProvider.Properties.SubtitleEncoding == Types.MySubtitleEncoding.CustomCodePage
                        && int.TryParse(SettingsProvider.Properties.SubtitleEncodingCustomCodePage, out c))
                    {
                        codepage = c;
                    }
                    else
                    {
                        codepage = -1;
                    }
                }
            }
            catch
            {
                codepage = -1;
            }

            return codepage;
        }

        /// <summary>
        /// Downloads by id.
        /// </summary>
        /// <param name="subtitle">The subtitle.</param>
        /// <param name="ticket">The ticket.</param>
        /// <param name="videoPath">The video path.</param>
        /// <param name="fileNames">The file names.</param>
        /// <param name="data">The data.</param>
        /// <param name="points">The points.</param>
        /// <param name="validUntil">The valid until.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool TryDownloadByIdSync(Subtitle subtitle, string ticket, string videoPath, bool sendVideoDetails, out string[] fileNames, out byte[][] data, out double points, out DateTime? validUntil, out string error)
        {
            // Downloads a subtitle's files by SubtitleID, sending ticket in the query string. The
            // body carries the session, id, code page and formatting choice. Auto-login is on, so
            // an expired session is renewed and the request sent once more. The files come back as
            // parallel name and byte arrays.
            fileNames = null;
            data = null;
            points = 0;
            validUntil = null;

            try
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("ticket", ticket);

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);

                postParams.Add("subtitleId", subtitle.SubtitleID);
                postParams.Add("codePage", EncodingToCodePage());
                postParams.Add("removeFormatting", SettingsProvider.Properties.RemoveSubtitleFormatting);

                if (sendVideoDetails)
                {
                    // The async video-details read is forced to complete with Wait. A failure
                    // surfaces as an AggregateException, and the catch below turns it into the
                    // error text.
                    var t = MyFile.GetVideoDetailsAsync(videoPath);
                    t.Wait();
                    postParams.Add("videoDetails", t.Result);
                }

                // Positional flags: responseHandler null, useSecureConnection false, fastCall
                // false and autoLoginIfSessionExpired true.
                var res = DoRestPost("download-by-id-3", args, postParams,
                                     null, false, false, true);

                var isValid = TryParseBool(res, "DownloadById3Result");
                points = ParseDouble(res, "points");
                error = ParseString(res, "error");
                validUntil = res.Value<DateTime?>("validUntil");

                // NOTE: getting data
                var data64 = res["data"] as JArray;
                // Each array item is Base64 of gzip bytes and is unpacked, in order, into data[i].
                // A missing data array leaves data null even when the result flag is true.
                if (data64 != null)
                {
                    data = new byte[data64.Count][];

                    for (int i = 0; i < data64.Count; i++)
                    {
                        var compressed = Convert.FromBase64String(data64[i].Value<string>());
                        using (var compressedStream = new MemoryStream(compressed))
                        using (var uncompressedStream = new MemoryStream())
                        {
                            using (var stream = new GZipStream(compressedStream, CompressionMode.Decompress))
                            {
                                stream.CopyTo(uncompressedStream);
                            }

                            data[i] = uncompressedStream.ToArray();
                        }
                    }
                }

                // NOTE: getting fileNames
                var fileNamesArr = res["fileNames"] as JArray;
                // Filled separately from data; callers pair the two arrays by index.
                if (fileNamesArr != null)
                {
                    fileNames = new string[fileNamesArr.Count];
                    for (int i = 0; i < fileNamesArr.Count; i++)
                    { fileNames[i] = fileNamesArr[i].Value<string>(); }
                }

                return isValid;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Logouts the specified session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="waitForResult">if set to <c>true</c> [wait for result].</param>
        public void Logout(Guid session, bool waitForResult)
        {
            // NOTE: before Session = Guid.Empty (needed by SaveCloudSafe)
            SettingsProvider.SaveLocalSafe();
            SettingsProvider.SaveCloudSafe("DaldeliaServerProxy.Logout");

            // Clearing the settings and raising OnUserLogut happen before the server call and
            // whatever its outcome, so the local sign-out stands even if the request later fails.
            SettingsProvider.Clear();
            Globals.Instance.Events.OnUserLogut();

            // With an empty session no request is made; only the local steps above take effect.
            if (session == Guid.Empty)
            {
                return;
            }

            // The session parameter is posted, not the Session property. Session is set to
            // Guid.Empty only in the reply handler, so only after a reply arrives.
            var t = new Task(() =>
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", session);

                    // The last flag turns on fast serialization, which fits a body holding a
                    // single Guid.
                    DoRestPost("logout", null, args, (obj) =>
                    {
                        Session = Guid.Empty;
                    }, false, false, false, null, true);
                });

            t.Start();
            if (waitForResult)
            {
                // Wait blocks the caller until the request finishes. A request that throws
                // surfaces here as an AggregateException.
                t.Wait();
            }
        }

        /// <summary>
        /// Tries the set args.
        /// </summary>
        /// <param name="args">The args.</param>
        /// <param name="thirdPartySession">The third party session.</param>
        private static void TrySetArgs(ref NameValueCollection args, string thirdPartySession)
        {
            // Adds an args array holding thirdPartySession when it is non-blank; otherwise no args
            // key is added and the body omits it. It may run only once per collection, because a
            // second Add of args throws on the duplicate key.
            var lstArgs = new List<string>();

            try
            {
                if (!string.IsNullOrWhiteSpace(thirdPartySession))
                {
                    lstArgs.Add(thirdPartySession);
                }
            }
            catch
            {
            }

            if (lstArgs.Count > 0)
            {
                args.Add("args", lstArgs.ToArray());
            }
        }

        /// <summary>
        /// Callback type used by the login, video-details and IMDb search methods; the constraint
        /// limits T to EventArgs subclasses.
        /// </summary>
        public delegate void CompletedHandler<T>(T e) where T : EventArgs;

        /// <summary>
        /// Parses the log in.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="saveGlobalPassword">if set to <c>true</c> [save global password].</param>
        /// <param name="obj">The obj.</param>
        /// <param name="completedHandle">The completed handle.</param>
        /// <param name="finalizer">The finalizer.</param>
        internal void LogInParser(string username, string password, bool saveGlobalPassword, JObject obj, CompletedHandler<LogInCompletedEventArgs> completedHandle, Action finalizer)
        {
            // Turns a login-4 reply into LogInCompletedEventArgs and updates shared state. On
            // success with saveGlobalPassword, each password character is appended to
            // Globals.Password, which the login methods clear beforehand so it holds only this
            // password. finalizer always runs; completedHandle runs only if nothing threw before
            // it.
            try
            {
                // Session is assigned even on failure, so a failed login leaves the shared Session
                // at Guid.Empty. TryParseGuid returns Empty for a missing or malformed value, and
                // that is the failure test below.
                Session = TryParseGuid(obj, "LogIn4Result");

                LogInCompletedEventArgs completedArgs;
                if (Session != Guid.Empty)
                {
                    if (saveGlobalPassword)
                    {
                        string strPassword = password;
                        for (int i = 0; i < strPassword.Length; i++)
                        {
                            char c = strPassword[i];
                            Globals.Password.AppendChar(c);
                        }
                    }

                    double points = ParseDouble(obj, "points");
                    DateTime? validUntil = obj.Value<DateTime?>("validUntil");
                    // jsonSettings is passed on as raw text and settings as the JArray. A missing
                    // points value gives 0 and a missing validUntil gives null.
                    completedArgs = new LogInCompletedEventArgs(true, username, Session, ParseString(obj, "jsonSettings"), null, points, validUntil,
                        obj["settings"] as JArray);
                }
                else
                {
                    // The failure args keep the constructor defaults, so Points is 0 and
                    // ValidUntil and Settings are null.
                    completedArgs = new LogInCompletedEventArgs(false, null, Guid.Empty, null, ParseString(obj, "error"));
                }

                if (completedHandle != null)
                { completedHandle(completedArgs); }
            }
            finally
            {
                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Parses the log in g.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="completedHandle">The completed handle.</param>
        /// <param name="finalizer">The finalizer.</param>
        internal void LogInGParser(JObject obj, CompletedHandler<LogInCompletedEventArgs> completedHandle, Action finalizer)
        {
            // Counterpart of LogInParser for login-g replies. The username comes from the reply
            // rather than the caller. When it differs from the stored one it is saved locally, and
            // save failures are ignored so they do not stop the result from being reported. No
            // password is stored.
            try
            {
                Session = TryParseGuid(obj, "LogInGoogleResult");

                LogInCompletedEventArgs completedArgs;
                if (Session != Guid.Empty)
                {
                    string username = ParseString(obj, "username");
                    double points = ParseDouble(obj, "points");
                    DateTime? validUntil = obj.Value<DateTime?>("validUntil");

                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        try
                        {
                            if (SettingsProvider.Properties.Username != username)
                            {
                                SettingsProvider.Properties.Username = username;
                                SettingsProvider.SaveLocalAsync();
                            }
                        }
                        catch
                        {
                        }
                    }

                    completedArgs = new LogInCompletedEventArgs(true, username, Session, ParseString(obj, "jsonSettings"), null, points, validUntil,
                        obj["settings"] as JArray);
                }
                else
                {
                    completedArgs = new LogInCompletedEventArgs(false, null, Guid.Empty, null, ParseString(obj, "error"));
                }

                if (completedHandle != null)
                { completedHandle(completedArgs); }
            }
            finally
            {
                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Blocks until the reply is handled: DoRestPost runs the handler before returning, so
        /// LogInParser and completedHandle have already run when this method returns. DoRestPost's
        /// auto-login relies on that.
        /// </summary>
        public void LogInSync(string username, string password, string thirdPartySession, CompletedHandler<LogInCompletedEventArgs> completedHandle, Action<Exception> exceptionHandler, Action finalizer, DateTime? useServerDateTime = null)
        {
            // Globals.Password is emptied or created first because LogInParser only appends to it.
            if (Globals.Password != null)
            {
                Globals.Password.Clear();
            }
            else
            {
                Globals.Password = new System.Security.SecureString();
            }

            var urlArgs = new NameValueCollection();
            urlArgs.Add("clientId", ClientInfo);
            urlArgs.Add("apiKey", Security.GetApiKey(useServerDateTime));

            var args = new NameValueCollection();
            args.Add("username", username);
            // The password is sent only in encrypted form. A fresh random Guid in "N" form, a
            // semicolon and the password are encrypted together, so the plaintext differs on every
            // call even for the same password.
            args.Add("password", Encryption.TryEncryptString(string.Format("{0};{1}", Guid.NewGuid().ToString("N"), password), "YOUR_PASSWORD_ENCRYPTION_KEY"));
            TrySetArgs(ref args, thirdPartySession);

            try
            {
                // Positional flags: useSecureConnection true; fastCall false;
                // autoLoginIfSessionExpired false, so a login can never set off another login
                // through DoRestPost; timeout null; and fastSerialization true, since the body
                // holds only strings and a string array.
                DoRestPost("login-4", urlArgs, args,
                    (obj) =>
                    {
                        string errorResponse = ParseString(obj, "error");

                        DateTime? newDate;
                        // Clock mismatch: the first attempt calls itself once with the server's
                        // time for GetApiKey. The nested call has a non-null useServerDateTime, so
                        // a second mismatch goes on to LogInParser as an ordinary failure.
                        if (HandleInvalidSystemDate(errorResponse, out newDate))
                        {
                            if (useServerDateTime == null && newDate != null)
                            {
                                LogInSync(username, password, thirdPartySession, completedHandle, exceptionHandler, finalizer, newDate);
                                return;
                            }
                        }

                        // NOTE: fetching username from settings
                        if (string.IsNullOrWhiteSpace(username) && obj != null)
                        {
                            var settings = obj.GetValue("settings") as JArray;
                            if (settings != null)
                            {
                                foreach (JToken setting in settings)
                                {
                                    string s = (string)setting;
                                    // Only an entry that starts with the prefix at index 0 counts.
                                    // The first match wins, and the text after the prefix becomes
                                    // the username passed to LogInParser and into the completed
                                    // args.
                                    if (s.IndexOf("DaldeliaUsername=", StringComparison.Ordinal) == 0)
                                    {
                                        username = s.Substring("DaldeliaUsername=".Length);
                                        break;
                                    }
                                }
                            }
                        }

                        LogInParser(username, password, true, obj, completedHandle, finalizer);
                    }, true, false, false, null, true);
            }
            catch (Exception ex)
            {
                if (exceptionHandler != null)
                { exceptionHandler(ex); }

                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Awaitable version of LogInSync with the same arguments, encryption and reply handling.
        /// The reply handler is an async lambda that awaits only on the clock-mismatch retry. In
        /// the ordinary case, LogInParser and completedHandle have finished when the awaited post
        /// completes, and DoRestPostAsync's auto-login relies on that.
        /// </summary>
        public async Task LogInAsync(string username, string password, string thirdPartySession, CompletedHandler<LogInCompletedEventArgs> completedHandle, Action<Exception> exceptionHandler, Action finalizer, DateTime? useServerDateTime = null)
        {
            if (Globals.Password != null)
            {
                Globals.Password.Clear();
            }
            else
            {
                Globals.Password = new System.Security.SecureString();
            }

            var urlArgs = new NameValueCollection();
            urlArgs.Add("clientId", ClientInfo);
            urlArgs.Add("apiKey", Security.GetApiKey(useServerDateTime));

            var args = new NameValueCollection();
            args.Add("username", username);
            args.Add("password", Encryption.TryEncryptString(string.Format("{0};{1}", Guid.NewGuid().ToString("N"), password), "YOUR_PASSWORD_ENCRYPTION_KEY"));
            TrySetArgs(ref args, thirdPartySession);

            try
            {
                await DoRestPostAsync("login-4", urlArgs, args,
                    async (obj) =>
                    {
                        string errorResponse = ParseString(obj, "error");

                        DateTime? newDate;
                        if (HandleInvalidSystemDate(errorResponse, out newDate))
                        {
                            if (useServerDateTime == null && newDate != null)
                            {
                                await LogInAsync(username, password, thirdPartySession, completedHandle, exceptionHandler, finalizer, newDate);
                                return;
                            }
                        }

                        // NOTE: fetching username from settings
                        if (string.IsNullOrWhiteSpace(username) && obj != null)
                        {
                            var settings = obj.GetValue("settings") as JArray;
                            if (settings != null)
                            {
                                foreach (JToken setting in settings)
                                {
                                    string s = (string)setting;
                                    if (s.IndexOf("DaldeliaUsername=", StringComparison.Ordinal) == 0)
                                    {
                                        username = s.Substring("DaldeliaUsername=".Length);
                                        break;
                                    }
                                }
                            }
                        }

                        LogInParser(username, password, true, obj, completedHandle, finalizer);
                    }, true, false, false, null, true);
            }
            catch (Exception ex)
            {
                if (exceptionHandler != null)
                { exceptionHandler(ex); }

                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Signs in through login-g with a previously obtained session, over the secure endpoint.
        /// It shares the single clock-mismatch retry of the other login paths and passes the reply
        /// to LogInGParser. Globals.Password is not touched.
        /// </summary>
        public async Task LogInGoogleAsync(Guid session, CompletedHandler<LogInCompletedEventArgs> completedHandle, Action<Exception> exceptionHandler, Action finalizer, DateTime? useServerDateTime = null)
        {
            var urlArgs = new NameValueCollection();
            urlArgs.Add("clientId", ClientInfo);
            urlArgs.Add("apiKey", Security.GetApiKey(useServerDateTime));

            var args = new NameValueCollection();
            args.Add("sessionId", session);
            // With a null thirdPartySession, TrySetArgs adds nothing, so the body holds only
            // sessionId.
            TrySetArgs(ref args, null);

            try
            {
                await DoRestPostAsync("login-g", urlArgs, args,
                    async (obj) =>
                    {
                        string errorResponse = ParseString(obj, "error");

                        DateTime? newDate;
                        if (HandleInvalidSystemDate(errorResponse, out newDate))
                        {
                            if (useServerDateTime == null && newDate != null)
                            {
                                await LogInGoogleAsync(session, completedHandle, exceptionHandler, finalizer, newDate);
                                return;
                            }
                        }

                        LogInGParser(obj, completedHandle, finalizer);
                    }, true, false, false, null);
            }
            catch (Exception ex)
            {
                if (exceptionHandler != null)
                { exceptionHandler(ex); }

                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// To the hash.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        private static string ToHash(string input)
        {
            if (input == null)
            { return null; }

            var md5 = new MD5CryptoServiceProvider();

            var textToEncrypt = Encoding.Unicode.GetBytes(input);
            var encryptedBytes = md5.ComputeHash(textToEncrypt);

            var strBuilder = new StringBuilder();
            foreach (byte t in encryptedBytes)
            {
                strBuilder.Append(t.ToString("x2"));
            }

            return strBuilder.ToString();
        }

        /// <summary>
        /// A missing key gives a null string and new Guid(null) throws; that, malformed text and a
        /// null obj all end as Guid.Empty. Callers treat Empty as failure.
        /// </summary>
        private static Guid TryParseGuid(JObject obj, string name)
        {
            try
            {
                return new Guid(obj.Value<string>(name));
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Never throws. A null obj, a missing key, a JSON null or text that will not convert all
        /// give false. Strings are converted, so "true" reads as true and "yes" as false.
        /// </summary>
        private static bool TryParseBool(JObject obj, string name)
        {
            try
            {
                return obj.Value<bool>(name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tells a missing value apart from zero. It returns false with value 0 for a missing key,
        /// a JSON null, non-numeric text or a null obj. A real 0 returns true.
        /// </summary>
        private bool TryParseDouble(JObject obj, string name, out double value)
        {
            try
            {
                var v = obj.Value<double?>(name);
                if (v == null)
                {
                    value = 0;
                    return false;
                }

                value = v.Value;
                return true;
            }
            catch
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Unlike the Try helpers, this and the two methods below throw, both on a null obj and on
        /// values that cannot be converted. A missing key gives the type's default: 0 or null.
        /// </summary>
        private static double ParseDouble(JObject obj, string name)
        {
            return obj.Value<double>(name);
        }

        /// <summary>
        /// Non-string values are converted to text, so the number 5 reads as "5".
        /// </summary>
        private static string ParseString(JObject obj, string name)
        {
            return obj.Value<string>(name);
        }

        /// <summary>
        /// The conversion is checked, so a value outside -32768..32767, such as 40000, throws
        /// OverflowException.
        /// </summary>
        private static short ParseInt16(JObject obj, string name)
        {
            return obj.Value<short>(name);
        }

        /// <summary>
        /// True only when the reply's error equals the session-not-active text exactly, compared
        /// ordinally and case-sensitively. A null reply, a missing error or an error value that
        /// cannot convert all give false.
        /// </summary>
        private static bool IsSessionExpired(JObject response)
        {
            if (response == null)
            { return false; }

            try
            {
                if (string.CompareOrdinal(ParseString(response, "error"), ERR_SESSION_NOT_ACTIVE) == 0)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does the rest post.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="urlArgs">The URL args.</param>
        /// <param name="postArgs">The post args.</param>
        /// <param name="responseHandler">The response handler.</param>
        /// <param name="fastCall">if set to <c>true</c> [fast call]. Using fast client proxy (without support to get download response statistics)</param>
        /// <param name="autoLoginIfSessionExpired">if set to <c>true</c> [automatic login if session expired].</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="fastSerialization">if set to <c>true</c> [fast serialization].</param>
        /// <returns></returns>
        private JObject DoRestPost(string method, NameValueCollection urlArgs, NameValueCollection postArgs, ResponseHandler responseHandler = null, bool useSecureConnection = false, bool fastCall = false, bool autoLoginIfSessionExpired = false, int? timeout = null, bool fastSerialization = false)
        {
            // Blocking entry point for requests. It runs DoRestPostInternal; on a session-expired
            // reply with auto-login on, it signs in again with the saved username, password and
            // third-party session, writes the new session into the existing session argument and
            // sends once more with auto-login off, so it cannot loop. It returns the reply only
            // when no handler took it.
            _stopwatch.Reset();
            _stopwatch.Start();

            try
            {
                var res = DoRestPostInternal(method, urlArgs, postArgs, responseHandler, useSecureConnection, fastCall, autoLoginIfSessionExpired, timeout, fastSerialization);

                // This check can see a reply even when a handler was given, because
                // DoRestPostInternal returns an expired reply unhandled when auto-login is on. Any
                // other reply with a handler has already been handled, and res is null here.
                if (autoLoginIfSessionExpired && IsSessionExpired(res))
                {
                    string username = SettingsProvider.Properties.Username;
                    string password = SettingsProvider.Properties.Password;
                    string thirdPartySession = SettingsProvider.Properties.ThirdPartySessionId;

                    bool retried = false;
                    // Without both saved credentials no login is attempted. LogInSync blocks, so
                    // its callback, which resends the request, has finished before retried is
                    // read. It gets no exception handler or finalizer, so a failed login leaves
                    // retried false.
                    if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                    {
                        LogInSync(username, password, thirdPartySession, args =>
                        {
                            if (args != null)
                            {
                                if (args.Success && args.Session != Guid.Empty)
                                {
                                    DialogLogin.HandleSuccessfulLoginLogic(args, false);

                                    // Only an existing session key is replaced; a request without
                                    // one is resent as it was.
                                    if (postArgs != null && postArgs.Collection != null && postArgs.Collection.ContainsKey("session"))
                                    {
                                        postArgs.Collection["session"] = args.Session;
                                    }

                                    // The retry's reply replaces res. With a handler,
                                    // DoRestPostInternal has already called it, so res becomes
                                    // null.
                                    res = DoRestPostInternal(method, urlArgs, postArgs, responseHandler, useSecureConnection, fastCall, false, timeout, fastSerialization);
                                    retried = true;
                                }
                            }
                        }, null, null);
                    }

                    // No new sign-in: the caller's handler hears of the expired session.
                    if (!retried && responseHandler != null)
                    {
                        // res is cleared because the reply has now been handled, and a handled
                        // reply is never also returned.
                        responseHandler(res);
                        res = null;
                    }
                }

                return res;
            }
            catch (WebException ex)
            {
                Globals.Log.WriteDebug("Proxy.DoRestPost web exception ({1}): {0}", ex.Message, Enum.GetName(typeof(WebExceptionStatus), ex.Status));

                // A failed DNS lookup deletes any proxy.config in the local App data folder.
                // Errors while deleting are only logged, and the original exception is rethrown.
                if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    Globals.Log.WriteDebug("Proxy.DoRestPost: trying to auto reset proxy for next time...");

                    var file = Globals.GetLocalDaldeliaDataAbsolutePath("App");
                    file = Path.Combine(file, @"proxy.config");

                    try
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            Globals.Log.WriteDebug("Proxy.DoRestPost: done");
                        }
                        else
                        {
                            Globals.Log.WriteDebug("Proxy.DoRestPost: proxy.config does not exist");
                        }
                    }
                    catch (Exception ex2)
                    {
                        Globals.Log.WriteDebug("Proxy.DoRestPost: error while trying to auto reset: {0}", ex2.Message);
                    }
                }

                throw;
            }
            catch (Exception ex)
            {
                Globals.Log.WriteDebug("Proxy.DoRestPost exception ({1}): {0}", ex.Message, ex.GetType().FullName);
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so OnAfterWebServiceCall receives every
                // call's duration, retries included.
                _stopwatch.Stop();
                Globals.Instance.Events.OnAfterWebServiceCall(method, _stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Does the rest post.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="urlArgs">The URL args.</param>
        /// <param name="postArgs">The post args.</param>
        /// <param name="responseHandler">The response handler.</param>
        /// <returns></returns>
        private async Task<JObject> DoRestPostAsync(string method, NameValueCollection urlArgs, NameValueCollection postArgs, ResponseHandler responseHandler = null, bool useSecureConnection = false, bool fastCall = false, bool autoLoginIfSessionExpired = false, int? timeout = null, bool fastSerialization = false)
        {
            // Awaitable twin of DoRestPost, built on DoRestPostInternalAsync with the same handler
            // rules and one-shot auto-login resend. On a DNS failure it asks
            // ConnManager.TrySetStrategy to choose again instead of deleting proxy.config. An
            // exception from OnAfterWebServiceCall is logged and does not escape the finally.
            _stopwatch.Reset();
            _stopwatch.Start();

            try
            {
                try
                {
                    var res = await DoRestPostInternalAsync(method, urlArgs, postArgs, responseHandler, useSecureConnection, fastCall, autoLoginIfSessionExpired, timeout, fastSerialization);

                    if (autoLoginIfSessionExpired && IsSessionExpired(res))
                    {
                        string username = SettingsProvider.Properties.Username;
                        string password = SettingsProvider.Properties.Password;
                        string thirdPartySession = SettingsProvider.Properties.ThirdPartySessionId;

                        Task<JObject> retry = null;
                        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                        {
                            // The resend is started inside the login callback but awaited only
                            // after LogInAsync returns. It stays null when credentials are missing
                            // or the login does not succeed.
                            await LogInAsync(username, password, thirdPartySession, args =>
                            {
                                if (args != null)
                                {
                                    if (args.Success && args.Session != Guid.Empty)
                                    {
                                        DialogLogin.HandleSuccessfulLoginLogic(args, false);

                                        if (postArgs != null && postArgs.Collection != null && postArgs.Collection.ContainsKey("session"))
                                        {
                                            postArgs.Collection["session"] = args.Session;
                                        }

                                        // The false after fastCall turns auto-login off for the
                                        // resend, so an expired reply to it goes to the handler
                                        // like any other reply.
                                        retry = DoRestPostInternalAsync(method, urlArgs, postArgs, responseHandler, useSecureConnection, fastCall, false, timeout, fastSerialization);
                                    }
                                }
                            }, null, null);
                        }

                        // The call is made again after a new sign-in; else the caller's handler hears of the expired session.
                        if (retry != null)
                        {
                            res = await retry;
                        }
                        else if (responseHandler != null)
                        {
                            responseHandler(res);
                            res = null;
                        }
                    }

                    return res;
                }
                catch (WebException ex)
                {
                    Globals.Log.WriteDebug("Proxy.DoRestPost web exception ({1}): {0}", ex.Message, Enum.GetName(typeof(WebExceptionStatus), ex.Status));

                    if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        Globals.Log.WriteDebug("Proxy.DoRestPost: trying to reset connection strategy...");
                        ConnManager.TrySetStrategy();
                    }

                    throw;
                }
                catch (Exception ex)
                {
                    Globals.Log.WriteDebug("Proxy.DoRestPost exception ({1}): {0}", ex.Message, ex.GetType().FullName);
                    throw;
                }
            }
            finally
            {
                _stopwatch.Stop();

                try
                {
                    Globals.Instance.Events.OnAfterWebServiceCall(method, _stopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex)
                { Globals.Log.WriteDebug("Proxy.DoRestPost exception 2: " + ex.ToString()); }
            }
        }

        /// <summary>
        /// Installs, once per process, a ServicePointManager certificate callback that accepts a
        /// server certificate only when SslPolicyErrors is None. The flag is set before the
        /// assignment, so a failed assignment is not tried again. The callback applies to every
        /// connection in the process that uses ServicePointManager.
        /// </summary>
        private static void TryInitSecureConnection()
        {
            if (!_secureConnectionInitialized)
            {
                _secureConnectionInitialized = true;
                {
                    try
                    {
                        ServicePointManager.ServerCertificateValidationCallback =
                            (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        /// <summary>
        /// Parses the parameter of NameValueCollection with a Fast Serialization 
        /// </summary>
        /// <param name="coll">NameValueCollection which stores parameters</param>
        /// <returns>Serialized Collection as string</returns>
        private static string FastSerializer(NameValueCollection coll)
        {
            // Writes the collection as one flat JSON object for calls with fastSerialization on.
            // Strings become JSON strings, any other IEnumerable becomes an array of its items,
            // and everything else goes through JsonWriter.WriteValue, which handles primitives,
            // Guid, DateTime and null. Nested objects need the default Json.NET path instead.
            using (StringWriter sw = new StringWriter())
            {
                using (JsonTextWriter writer = new Newtonsoft.Json.JsonTextWriter(sw))
                {
                    writer.WriteStartObject();
                    foreach (KeyValuePair<string, object> item in coll.Collection)
                    {
                        writer.WritePropertyName(item.Key);
                        // The string test runs first because string is itself IEnumerable; checked
                        // later, a string would be written as an array of characters.
                        string val = item.Value as string;
                        if (val != null)
                        {
                            writer.WriteValue(val);
                            continue;
                        }
                        // Each item goes through WriteValue, so only simple item types fit. A
                        // byte[] is IEnumerable too, so it becomes an array of numbers rather than
                        // Base64.
                        IEnumerable enumerable = item.Value as IEnumerable;
                        if (enumerable != null)
                        {
                            writer.WriteStartArray();
                            foreach (object enumItem in enumerable)
                            {
                                writer.WriteValue(enumItem);
                            }
                            writer.WriteEndArray();
                            continue;
                        }
                        writer.WriteValue(item.Value);
                    }
                    writer.WriteEndObject();

                    return sw.ToString();
                }
            }
        }

        private JObject DoRestPostInternal(string method, NameValueCollection urlArgs, NameValueCollection postArgs, ResponseHandler responseHandler, bool useSecureConnection, bool fastCall, bool autoLoginIfSessionExpired, int? timeout, bool fastSerialization)
        {
            // Sends one logical request: it builds the URL, serializes the body, optionally tries
            // the fast client once, then sends with a web client up to NUMBER_OF_RETRIES times and
            // parses the reply. With a handler it calls the handler and returns null, except that
            // with auto-login on an expired reply is returned unhandled.
            Exception lastException = null;

            string host = ConnManager.GetHost();

            string protocol = "http";
            string serviceDefinition = "Service.svc";

            // Example: host h and method get-ad-2 give the http scheme, host h, the path
            // API/REST/JSON/Service.svc/get-ad-2 and a trailing ?.
            string baseUrl = string.Format("{0}://{1}/API/REST/JSON/{2}", protocol, host, serviceDefinition);

            // One builder per call: calls run in parallel.
            var sbUrl = new StringBuilder(1024);
            sbUrl.AppendFormat("{0}/{1}?", baseUrl, method);

            if (useSecureConnection)
            {
                // This is done before the query arguments are appended, so Replace only works on
                // the base part: the scheme becomes https and the service ServiceSecure.svc.
                sbUrl = sbUrl.Replace("http://", "https://");
                sbUrl = sbUrl.Replace("/Service.svc", "/ServiceSecure.svc");
            }

            if (urlArgs != null)
            {
                foreach (var param in urlArgs.Collection)
                {
                    // Null values are skipped, and every pair ends with &, so the finished query
                    // keeps a trailing & (or only ? when there are no arguments); ConvertToUrl
                    // depends on that ending. Values are URL-encoded; keys are not.
                    if (param.Value != null)
                    { sbUrl.AppendFormat("{0}={1}&", param.Key, WebText.UrlEncode(param.Value.ToString())); }
                }
            }

            string postData;

            if (postArgs != null)
            {
                if (fastSerialization)
                {
                    postData = FastSerializer(postArgs);
                }
                else
                {
                    // Default path: Json.NET serializes the dictionary as one JSON object. Nested
                    // values such as IMDb, SubtitleDetails and arrays of objects are serialized in
                    // full.
                    postData = JsonConvert.SerializeObject(postArgs.Collection, new KeyValuePairConverter());
                }
            }
            else
            {
                postData = string.Empty;
            }

            // Used only for logging. The body is replaced by {...} for secure calls or when a
            // password key is present, so those bodies are not written by the debug lines below.
            string postDataSafe = useSecureConnection || (postArgs != null && postArgs.Collection.ContainsKey("password")) ? "{...}" : postData;

            string response = null;
            // The fast client is tried once, with c=0 added to the URL. A non-empty reply that
            // parses is final. An empty or non-JSON reply falls through to the web client below,
            // which sends the same request again.
            if (fastCall)
            {
                string url = ConvertToUrl(sbUrl, 0);

                Globals.Instance.Events.OnDebugMessage("Calling service (fast version): '{0}', data = '{1}'", url, postDataSafe);
                Globals.Log.WriteDebug("Calling service (fast version): '{0}', data = '{1}'", url, postDataSafe);
                response = FastClient.Send(new Uri(url), postData, string.Format("Daldelia/{0}", Globals.Version));

                if (!string.IsNullOrWhiteSpace(response))
                {
                    try
                    {
                        var resObj = JObject.Parse(response);
                        if (responseHandler != null)
                        {
                            responseHandler(resObj);
                            return null;
                        }

                        return resObj;
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.WriteDebug("Proxy.FastClient.Send exception: {0}", ex.Message);
                    }
                }
            }

            using (var wc = new ClientManager.MyWebClient())
            {
                // AutoInitWebClient's second argument is canAddHost. The UTF-8 encoding and JSON
                // content type set next apply to every attempt in the loop, which reuses the one
                // client.
                ClientManager.AutoInitWebClient(wc, true);
                if (timeout != null)
                { wc.Timeout = timeout; }

                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";

                // Attempt i+1 uses ConvertToUrl(sbUrl, i+1): the first goes to the plain URL, the
                // second and third add c=2 and c=3. A successful upload clears lastException and
                // leaves the loop.
                for (int i = 0; i < NUMBER_OF_RETRIES; i++)
                {
                    try
                    {
                        if (useSecureConnection)
                        {
                            TryInitSecureConnection();
                        }

                        string url = ConvertToUrl(sbUrl, i + 1);
                        // For methods starting with prepare-subtitle-, the debug event shows the
                        // body as {...}. The log line still writes postDataSafe.
                        string postDataLog = method != null && method.StartsWith("prepare-subtitle-") ? "{...}" : null;

                        Globals.Instance.Events.OnDebugMessage("Calling service: '{0}', data = '{1}'", url, postDataLog ?? postDataSafe);
                        Globals.Log.WriteDebug("Calling service: '{0}', data = '{1}'", url, postDataSafe);

                        response = wc.UploadString(url, postData);
                        lastException = null;
                        break;
                    }
                    catch (WebException ex)
                    {
                        Globals.Log.WriteException(string.Format("DaldeliaProxy[1].{1} (WebException), try {0}, postData.length={2}", i + 1, method, postData == null ? 0 : postData.Length), ex);

                        // When the caller set a timeout, a timeout is final: no further attempts
                        // are made, and the limit is stored in the exception's Data under Timeout,
                        // which TryPrepareSubtitleSync reads. Without a caller timeout, timeouts
                        // are retried like other web errors.
                        if (timeout != null && ex.Status == WebExceptionStatus.Timeout)
                        {
                            Globals.Log.WriteException(string.Format("DaldeliaProxy[2].{1}, try {0} caught WebExceptionStatus.Timeout exception", i + 1, method), ex);

                            lastException = ex;
                            lastException.Data.Add("Timeout", timeout.Value);
                            break;
                        }

                        lastException = ex;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.WriteException(string.Format("DaldeliaProxy[3].{1} (Exception), try {0}, postData.length={2}", i + 1, method, postData == null ? 0 : postData.Length), ex);
                        lastException = ex;
                        continue;
                    }
                }

                // After the last failed attempt, that attempt's exception is thrown; earlier ones
                // are only logged.
                if (lastException != null)
                {
                    throw lastException;
                }

                JObject resultObj;

                // A whitespace or non-JSON body becomes null rather than an error, so handlers and
                // callers must accept a null reply.
                if (string.IsNullOrWhiteSpace(response))
                {
                    resultObj = null;
                }
                else
                {
                    try
                    {
                        resultObj = JObject.Parse(response);
                    }
                    catch
                    {
                        resultObj = null;
                    }
                }

                if (responseHandler != null)
                {
                    // Skipping the handler here lets DoRestPost sign in again and resend; the
                    // handler then sees only the final reply.
                    if (autoLoginIfSessionExpired)
                    {
                        if (IsSessionExpired(resultObj))
                        {
                            return resultObj;
                        }
                    }

                    responseHandler(resultObj);
                    return null;
                }

                return resultObj;
            }
        }

        private async Task<JObject> DoRestPostInternalAsync(string method, NameValueCollection urlArgs, NameValueCollection postArgs, ResponseHandler responseHandler, bool useSecureConnection, bool fastCall, bool autoLoginIfSessionExpired, int? timeout, bool fastSerialization)
        {
            // Awaitable copy of DoRestPostInternal with the same URL, body, fast-path, retry and
            // handler rules. It awaits FastClient.SendAsync and UploadStringTaskAsync instead of
            // blocking on them. Its log tags [4] to [6] mark the async path, as [1] to [3] mark
            // the blocking one.
            Exception lastException = null;

            string host = ConnManager.GetHost();

            string protocol = "http";
            string serviceDefinition = "Service.svc";

            string baseUrl = string.Format("{0}://{1}/API/REST/JSON/{2}", protocol, host, serviceDefinition);

            // One builder per call: calls run in parallel.
            var sbUrl = new StringBuilder(1024);
            sbUrl.AppendFormat("{0}/{1}?", baseUrl, method);

            if (useSecureConnection)
            {
                sbUrl = sbUrl.Replace("http://", "https://");
                sbUrl = sbUrl.Replace("/Service.svc", "/ServiceSecure.svc");
            }

            if (urlArgs != null)
            {
                foreach (var param in urlArgs.Collection)
                {
                    if (param.Value != null)
                    { sbUrl.AppendFormat("{0}={1}&", param.Key, WebText.UrlEncode(param.Value.ToString())); }
                }
            }

            string postData;

            if (postArgs != null)
            {
                if (fastSerialization)
                {
                    postData = FastSerializer(postArgs);
                }
                else
                {
                    postData = JsonConvert.SerializeObject(postArgs.Collection, new KeyValuePairConverter());
                }
            }
            else
            {
                postData = string.Empty;
            }

            string postDataSafe = useSecureConnection || (postArgs != null && postArgs.Collection.ContainsKey("password")) ? "{...}" : postData;

            string response = null;
            if (fastCall)
            {
                string url = ConvertToUrl(sbUrl, 0);

                Globals.Instance.Events.OnDebugMessage("Calling service (fast version): '{0}', data = '{1}'", url, postDataSafe);
                Globals.Log.WriteDebug("Calling service (fast version): '{0}', data = '{1}'", url, postDataSafe);
                response = await FastClient.SendAsync(new Uri(url), postData, string.Format("Daldelia/{0}", Globals.Version));

                if (!string.IsNullOrWhiteSpace(response))
                {
                    try
                    {
                        var resObj = JObject.Parse(response);
                        if (responseHandler != null)
                        {
                            responseHandler(resObj);
                            return null;
                        }

                        return resObj;
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.WriteDebug("Proxy.FastClient.Send exception: {0}", ex.Message);
                    }
                }
            }

            using (var wc = new ClientManager.MyWebClient())
            {
                ClientManager.AutoInitWebClient(wc, true);
                if (timeout != null)
                { wc.Timeout = timeout; }

                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";

                for (int i = 0; i < NUMBER_OF_RETRIES; i++)
                {
                    try
                    {
                        if (useSecureConnection)
                        {
                            TryInitSecureConnection();
                        }

                        string url = ConvertToUrl(sbUrl, i + 1);
                        string postDataLog = method != null && method.StartsWith("prepare-subtitle-") ? "{...}" : null;

                        Globals.Instance.Events.OnDebugMessage("Calling service: '{0}', data = '{1}'", url, postDataLog ?? postDataSafe);
                        Globals.Log.WriteDebug("Calling service: '{0}', data = '{1}'", url, postDataSafe);

                        // The same client is reused across attempts in the using block. An await
                        // that throws is caught below exactly as in the blocking version.
                        response = await wc.UploadStringTaskAsync(url, postData);
                        lastException = null;
                        break;
                    }
                    catch (WebException ex)
                    {
                        Globals.Log.WriteException(string.Format("DaldeliaProxy[5].{1} (WebException), try {0}, postData.length={2}", i + 1, method, postData == null ? 0 : postData.Length), ex);

                        if (timeout != null && ex.Status == WebExceptionStatus.Timeout)
                        {
                            Globals.Log.WriteException(string.Format("DaldeliaProxy[4].{1}, try {0} caught WebExceptionStatus.Timeout exception", i + 1, method), ex);

                            lastException = ex;
                            lastException.Data.Add("Timeout", timeout.Value);
                            break;
                        }

                        lastException = ex;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.WriteException(string.Format("DaldeliaProxy[6].{1} (Exception), try {0}, postData.length={2}", i + 1, method, postData == null ? 0 : postData.Length), ex);
                        lastException = ex;
                        continue;
                    }
                }

                if (lastException != null)
                {
                    throw lastException;
                }

                JObject resultObj;

                if (string.IsNullOrWhiteSpace(response))
                {
                    resultObj = null;
                }
                else
                {
                    try
                    {
                        resultObj = JObject.Parse(response);
                    }
                    catch
                    {
                        resultObj = null;
                    }
                }

                if (responseHandler != null)
                {
                    if (autoLoginIfSessionExpired)
                    {
                        if (IsSessionExpired(resultObj))
                        {
                            return resultObj;
                        }
                    }

                    responseHandler(resultObj);
                    return null;
                }

                return resultObj;
            }
        }

        /// <summary>
        /// Adds an attempt marker c=repeat, except on the first web-client attempt (repeat 1). A
        /// URL ending in ?clientId=a&amp; with repeat 2 gets c=2 appended; one ending in ? with
        /// repeat 3 gets c=3; the fast path's repeat 0 gets c=0. Text ending in neither &amp; nor ?
        /// gets &amp;c=n.
        /// </summary>
        private static string ConvertToUrl(StringBuilder url, int repeat)
        {
            string finalUrl = url.ToString();
            if (repeat == 1)
            { return finalUrl; }

            if (finalUrl.Contains("?"))
            {
                if (finalUrl.EndsWith("&") || finalUrl.EndsWith("?"))
                {
                    finalUrl += string.Format("c={0}", repeat);
                }
                else
                {
                    finalUrl += string.Format("&c={0}", repeat);
                }
            }
            else
            {
                finalUrl += string.Format("?c={0}", repeat);
            }

            return finalUrl;
        }

        /// <summary>
        /// The Service Session Id
        /// </summary>
        protected Guid Session
        {
            get
            {
                // Backed by Globals.Session, so one value is shared across the process. In this
                // class only the login parsers and Logout's reply handler assign it.
                return Globals.Session;
            }

            private set
            {
                Globals.Session = value;
            }
        }

        /// <summary>
        /// Searches the subtitle.
        /// </summary>
        /// <param name="hashes">The hashes.</param>
        /// <param name="videoFileName">IMPORTANT: name of video file will be ignored by the search-subtitles-2 method, when searching by hash</param>
        /// <param name="searchContext">The search context.</param>
        /// <param name="title">The title.</param>
        /// <param name="strYear">The red year.</param>
        /// <param name="strSeason">The the season.</param>
        /// <param name="strEpisode">The episode.</param>
        /// <param name="finalizer">The finalizer.</param>
        public async Task SearchSubtitleAsync(string[] hashes, string videoFileName, VideoSearchContext searchContext, string title, string strYear, string strSeason, string strEpisode, OnSearchResults finalizer = null, Action<Exception> onException = null)
        {
            // Lets callers choose how errors are handled. With onException, any exception from the
            // search is passed to it and not rethrown. Without it, throw rethrows the original
            // exception with its stack trace.
            try
            {
                await SearchSubtitleInternalAsync(hashes, videoFileName, searchContext, title, strYear, strSeason, strEpisode, finalizer);
            }
            catch (Exception ex)
            {
                if (onException != null)
                {
                    onException(ex);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Searches the subtitle.
        /// </summary>
        /// <param name="hashes">The hashes.</param>
        /// <param name="videoFileName">IMPORTANT: name of video file will be ignored by the search-subtitles-2 method, when searching by hash</param>
        /// <param name="searchContext">The search context.</param>
        /// <param name="title">The title.</param>
        /// <param name="strYear">The red year.</param>
        /// <param name="strSeason">The the season.</param>
        /// <param name="strEpisode">The episode.</param>
        /// <param name="finalizer">The finalizer.</param>
        private async Task SearchSubtitleInternalAsync(string[] hashes, string videoFileName, VideoSearchContext searchContext, string title, string strYear, string strSeason, string strEpisode, OnSearchResults finalizer)
        {
            // Builds the search-subtitles-3 request and turns each returned subtitle into a Data
            // row for finalizer. title goes in the query string and is left out when null. year,
            // season and episode go in the body only when non-blank, as the caller's strings.
            // Auto-login is on (fourth flag), so an expired session is renewed and the search
            // resent once.
            var urlArgs = new NameValueCollection();
            urlArgs.Add("title", title);

            var args = new NameValueCollection();
            args.Add("session", Session);

            if (!string.IsNullOrWhiteSpace(strYear))
            { args.Add("year", strYear); }

            if (!string.IsNullOrWhiteSpace(strSeason))
            { args.Add("season", strSeason); }

            if (!string.IsNullOrWhiteSpace(strEpisode))
            { args.Add("episode", strEpisode); }

            args.Add("languages", SettingsProvider.Properties.UserSubtitleLanguages);

            // Enum.GetValues returns every defined Genre, so the server always receives the full
            // set, which Json.NET writes as numbers by default.
            Genre[] gs = Enum.GetValues(typeof(Genre)) as Genre[];
            args.Add("genres", gs);

            // Blank hashes are dropped, and when none remain, the videoHashes key is left out.
            if (hashes != null)
            {
                List<string> lstHashes = new List<string>();
                foreach (string hash in hashes)
                {
                    if (!string.IsNullOrWhiteSpace(hash))
                    { lstHashes.Add(hash); }
                }

                if (lstHashes.Count > 0)
                {
                    args.Add("videoHashes", lstHashes);
                }
            }

            await DoRestPostAsync("search-subtitles-3", urlArgs, args,
                (obj) =>
                {
                    List<Data> returnList = new List<Data>();
                    string externalHash = null;
                    bool hasAnySubtitles = false;

                    try
                    {
                        // Read first so that finalizer can pass it on even when later parsing
                        // fails.
                        externalHash = obj.Value<string>("externalHash");

                        {
                            // hasAnySubtitles: true | false | null (if server does not support this information)
                            var hasAnySubtitlesObj = obj["hasAnySubtitles"];
                            if (hasAnySubtitlesObj != null)
                            {
                                // A present value sets the flag. A missing one leaves it false, so
                                // finalizer cannot tell a missing value from false.
                                hasAnySubtitles = hasAnySubtitlesObj.Value<bool>();
                            }
                        }

                        var subtitles = obj["subtitles"] as JArray;

                        if (subtitles != null)
                        {

                            Subtitle[] arrSubtitles = new Subtitle[subtitles.Count];

                            for (int i = 0; i < arrSubtitles.Length; i++)
                            {
                                List<UIReleaseInfo> lstUIReleaseInfo = new List<UIReleaseInfo>();
                                Data s;

                                // All the reads for one subtitle sit in this try. A failure such
                                // as a bad SubtitleID, an unknown MediaType or Language name, a
                                // JSON null in a non-nullable field or a NumberOfDiscs over 255
                                // drops only that subtitle, and the loop goes on.
                                try
                                {
                                    arrSubtitles[i] = new Subtitle();

                                    arrSubtitles[i].SubtitleID = new Guid(subtitles[i].Value<string>("SubtitleID"));
                                    arrSubtitles[i].Title = subtitles[i].Value<string>("Title");
                                    arrSubtitles[i].MediaType = (MediaType)Enum.Parse(typeof(MediaType), subtitles[i].Value<string>("MediaType"));
                                    arrSubtitles[i].NumberOfDiscs = subtitles[i].Value<byte>("NumberOfDiscs");
                                    arrSubtitles[i].Language = (SubtitleLanguage)Enum.Parse(typeof(SubtitleLanguage), subtitles[i].Value<string>("Language"));
                                    arrSubtitles[i].Downloads = subtitles[i].Value<int>("Downloads");
                                    arrSubtitles[i].Votes = subtitles[i].Value<int>("Votes");
                                    arrSubtitles[i].Rate = subtitles[i].Value<float>("Rate");
                                    arrSubtitles[i].Reports = subtitles[i].Value<int>("Reports");
                                    arrSubtitles[i].Publisher = subtitles[i].Value<string>("Publisher");
                                    Guid tempGuid;
                                    // PublisherID is optional: missing or malformed text gives
                                    // Guid.Empty instead of dropping the subtitle.
                                    if (!Guid.TryParse(subtitles[i].Value<string>("PublisherID"), out tempGuid))
                                    {
                                        tempGuid = Guid.Empty;
                                    }
                                    arrSubtitles[i].PublisherID = tempGuid;
                                    arrSubtitles[i].Created = subtitles[i].Value<DateTime>("Created");
                                    arrSubtitles[i].Season = subtitles[i].Value<byte?>("Season");
                                    arrSubtitles[i].Episode = subtitles[i].Value<int?>("Episode");
                                    arrSubtitles[i].IMDB = subtitles[i].Value<string>("IMDB");
                                    arrSubtitles[i].Year = subtitles[i].Value<int?>("Year");
                                    arrSubtitles[i].IsLinked = subtitles[i].Value<bool>("IsLinked");
                                    arrSubtitles[i].IsHearingImpaired = subtitles[i].Value<bool>("IsHearingImpaired");
                                    arrSubtitles[i].IsSynchronization = subtitles[i].Value<bool>("IsSynchronization");

                                    var releases = subtitles[i]["Releases"] as JArray;

                                    // Each release is mapped on its own, and one that throws or
                                    // maps to null is skipped. A subtitle with no releases gets
                                    // one placeholder row with the translated no-release text. One
                                    // whose releases all fail gets no rows.
                                    if (releases != null && releases.Count > 0)
                                    {
                                        for (int j = 0; j < releases.Count; j++)
                                        {
                                            try
                                            {
                                                UIReleaseInfo ri = Controls.SuperListItem.ReleaseToUIReleaseInfo2(new Release()
                                                {
                                                    ReleaseID = new Guid(releases[j].Value<string>("ReleaseID")),
                                                    Name = releases[j].Value<string>("Name"),
                                                    FPS = (Types.FPS)Enum.Parse(typeof(Types.FPS), releases[j].Value<string>("FPS")),
                                                });
                                                if (ri == null)
                                                { continue; }

                                                lstUIReleaseInfo.Add(ri);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    else
                                    { lstUIReleaseInfo.Add(new UIReleaseInfo(Globals.Instance.TranslationManager.GetTextNoReleaseInfo())); }
                                }
                                catch
                                {
                                    // ignored
                                    continue;
                                }

                                // Data receives the subtitle, its release rows, null and the
                                // caller's searchContext.
                                s = new Data(arrSubtitles[i], lstUIReleaseInfo.ToArray(), null, searchContext);
                                returnList.Add(s);
                            }
                        }
                    }
                    finally
                    {
                        // finalizer receives externalHash, the flag and the rows gathered so far
                        // even when parsing threw. That exception still propagates to
                        // SearchSubtitleAsync.
                        if (finalizer != null)
                        { finalizer(externalHash, hasAnySubtitles, returnList); }
                    }
                }, false, false, true);
        }

        /// <summary>
        /// Maps the json.
        /// </summary>
        /// <param name="o">The o.</param>
        /// <param name="key">The key.</param>
        /// <param name="imdbDetails">The details.</param>
        /// <returns></returns>
        private static bool MapJson(JObject o, string key, ref IMDb imdbDetails)
        {
            // Fills imdbDetails from o itself when key is null, or from o[key] otherwise.
            // ParentIMDB and AltIMDB are mapped one level deep, each only when it has values;
            // their own parents are not read. It returns false for a null o or a token without
            // values, leaving imdbDetails untouched.
            if (o == null)
            { return false; }

            JToken details;
            if (key == null)
            { details = o; }
            else
            { details = o[key]; }

            if (details.HasValues)
            {
                MapImdbDetails(details, ref imdbDetails);
                var parent = details["ParentIMDB"];
                if (parent != null && parent.HasValues)
                {
                    IMDb p = new IMDb();
                    MapImdbDetails(parent, ref p);

                    imdbDetails.ParentIMDB = p;
                }

                var alt = details["AltIMDB"];
                if (alt != null && alt.HasValues)
                {
                    IMDb p = new IMDb();
                    MapImdbDetails(alt, ref p);

                    imdbDetails.AltIMDB = p;
                }

                return true;
            }

            return false;
        }

        private static void MapImdbDetails(JToken details, ref IMDb imdbDetails)
        {
            // Copies eight fields with Value<T>. Missing keys give null, so a partial object gives
            // a partly filled IMDb without an error. Year, YearTo, Season and Episode are read as
            // nullable here.
            imdbDetails.Id = details.Value<string>("Id");
            imdbDetails.Title = details.Value<string>("Title");
            imdbDetails.TitleDisplay = details.Value<string>("TitleDisplay");
            imdbDetails.Year = details.Value<int?>("Year");
            imdbDetails.YearTo = details.Value<int?>("YearTo");
            imdbDetails.Season = details.Value<int?>("Season");
            imdbDetails.Episode = details.Value<int?>("Episode");
            imdbDetails.Tag = details.Value<string>("Tag");
        }

        /// <summary>
        /// Gets the video details.
        /// </summary>
        /// <param name="videoPath">The video path.</param>
        /// <param name="completedHandler">The completed handler.</param>
        /// <param name="finalizer">The finalizer.</param>
        public async void GetVideoDetails(string videoPath, CompletedHandler<GetDetailsByHashCompletedEventArgs> completedHandler, Action<Exception> finalizer = null)
        {
            // Asks get-video-details-2 to identify the video at videoPath. completedHandler gets
            // the mapped IMDb and the alternative filenames, or null when the result is false or
            // details has no values; it is called without a null check. finalizer gets null after
            // a handled reply, or the exception when something throws.
            try
            {
                var postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(videoPath));

                // When NfoUtility returns a non-blank id, it is added as a hintImdb=id entry in
                // args.
                var imdb = NfoUtility.GetImdbIdFromNfo(videoPath);
                if (!string.IsNullOrWhiteSpace(imdb))
                {
                    postParams.Add("args", new string[] { string.Format("hintImdb={0}", imdb) });
                }

                try
                {
                    await DoRestPostAsync("get-video-details-2", null, postParams,
                        (obj) =>
                        {
                            try
                            {
                                if (TryParseBool(obj, "GetVideoDetails2Result"))
                                {
                                    IMDb imdbDetails = new IMDb();

                                    if (MapJson(obj, "details", ref imdbDetails))
                                    {
                                        var alternativeFilenames = obj.GetValue("alternativeFilenames") as JArray;

                                        string[] af = null;
                                        if (alternativeFilenames != null)
                                        {
                                            af = alternativeFilenames.Select(jv => (string)jv).ToArray();
                                        }

                                        completedHandler(new GetDetailsByHashCompletedEventArgs(imdbDetails, af));
                                    }
                                    else
                                    {
                                        completedHandler(null);
                                    }
                                }
                                else
                                {
                                    completedHandler(null);
                                }
                            }
                            finally
                            {
                                if (finalizer != null)
                                { finalizer(null); }
                            }
                        }, false, false, true);
                }
                catch (Exception ex)
                {
                    if (finalizer != null)
                    { finalizer(ex); }
                }
            }
            catch (Exception ex)
            {
                if (finalizer != null)
                { finalizer(ex); }
            }
        }

        /// <summary>
        /// Find an IMDB by keyword
        /// </summary>
        /// <param name="keyword">The keyword.</param>
        /// <param name="year">The year.</param>
        /// <param name="completedHandler">The completed handler.</param>
        public void FindImdb(string keyword, int? year, CompletedHandler<FindImdbCompletedEventArgs> completedHandler, Action finalizer = null)
        {
            // Searches titles by keyword and optional year from a Task. completedHandler gets one
            // IMDb per result in server order, or null when the result is false or result is not
            // an array. It is called without a null check, and finalizer follows it.
            Task task = new Task(() =>
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("keyword", keyword);
                postParams.Add("year", year);

                DoRestPost("find-imdb", null, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "FindImdbResult"))
                            {
                                var results = obj["result"] as JArray;

                                if (results != null)
                                {
                                    IMDb[] imdbParent = new IMDb[results.Count];

                                    for (int i = 0; i < imdbParent.Length; i++)
                                    {
                                        var result = results[i];

                                        IMDb imdb = new IMDb();
                                        imdb.Id = result.Value<string>("Id");
                                        imdb.Title = result.Value<string>("Title");
                                        // Year is read as non-nullable here: a missing one gives
                                        // 0, and a JSON null throws and abandons the list.
                                        imdb.Year = result.Value<int>("Year");
                                        imdb.YearTo = result.Value<int?>("YearTo");
                                        imdb.Season = result.Value<int?>("Season");
                                        imdb.Episode = result.Value<int?>("Episode");
                                        imdbParent[i] = imdb;
                                    }

                                    completedHandler(new FindImdbCompletedEventArgs(imdbParent));
                                }
                                else
                                { completedHandler(null); }
                            }
                            else
                            { completedHandler(null); }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            });

            task.Start();
        }

        /// <summary>
        /// Detects the subtitle language.
        /// </summary>
        /// <param name="compressedText">The compressed text.</param>
        /// <param name="completedHandler">The completed handler.</param>
        public void DetectSubtitleLanguage(string compressedText, Action<SubtitleLanguage?> completedHandler, Action finalizer = null)
        {
            // Sends text that is already compressed and maps the reply's language name to
            // SubtitleLanguage. completedHandler gets null for a false result or a name that does
            // not parse. Enum.TryParse is case-sensitive here but accepts digits, so "999" gives
            // (SubtitleLanguage)999 even if no member has that value.
            Task task = new Task(() =>
            {
                {
                    NameValueCollection postParams = new NameValueCollection();
                    postParams.Add("session", Session);
                    postParams.Add("compressedText", compressedText);

                    DoRestPost("detect-subtitle-language", null, postParams,
                        (obj) =>
                        {
                            try
                            {
                                if (TryParseBool(obj, "DetectSubtitleLanguageResult"))
                                {
                                    SubtitleLanguage language;
                                    if (Enum.TryParse(obj.Value<string>("language"), out language))
                                    {
                                        completedHandler(language);
                                    }
                                    else
                                    { completedHandler(null); }
                                }
                                else
                                { completedHandler(null); }
                            }
                            finally
                            {
                                if (finalizer != null)
                                { finalizer(); }
                            }
                        });
                }
            });

            task.Start();
        }

        /// <summary>
        /// Gets the details of an video subtitle in IMDB
        /// </summary>
        /// <param name="imdb">Identifies the video subtitle</param>
        /// <param name="successHandler">Function to callup when success</param>
        /// <param name="errorHandler">Function to callup when error</param>
        /// <param name="finalizer"></param>
        public void GetImdbDetails(string imdb, Action<IMDb> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            // Loads details for one imdb id, sent in the query string. On a true result
            // successHandler always gets an IMDb, but its fields are filled only when imdbInfo has
            // values, so an empty one gives a default object. The parent copy is shallow: Id,
            // Title and Year. A false result passes the error text to errorHandler.
            Task task = new Task(() =>
            {
                NameValueCollection urlArgs = new NameValueCollection();
                urlArgs.Add("imdb", imdb);

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);

                IMDb imdbDetails = null;

                DoRestPost("get-details-by-imdb", urlArgs, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "GetDetailsResult"))
                            {
                                imdbDetails = new IMDb();
                                var details = obj["imdbInfo"];
                                if (details.HasValues)
                                {
                                    imdbDetails.Id = details.Value<string>("Id");
                                    imdbDetails.Title = details.Value<string>("Title");
                                    imdbDetails.Year = details.Value<int>("Year");
                                    imdbDetails.YearTo = details.Value<int?>("YearTo");
                                    imdbDetails.Season = details.Value<int?>("Season");
                                    imdbDetails.Episode = details.Value<int?>("Episode");

                                    var parent = details["ParentIMDB"];
                                    if (parent != null && parent.HasValues)
                                    {
                                        imdbDetails.ParentIMDB = new IMDb();
                                        imdbDetails.ParentIMDB.Id = parent.Value<string>("Id");
                                        imdbDetails.ParentIMDB.Title = parent.Value<string>("Title");
                                        imdbDetails.ParentIMDB.Year = parent.Value<int>("Year");
                                    }
                                }

                                if (successHandler != null)
                                { successHandler(imdbDetails); }
                            }
                            else
                            {
                                string error = ParseString(obj, "error");
                                if (errorHandler != null)
                                { errorHandler(error); }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            });

            task.Start();
        }

        /// <summary>
        /// Gets the details of an video subtitle in IMDB
        /// </summary>
        /// <param name="imdb">IMDB of the video subtitle</param>
        public IMDb GetDetailsSync(string imdb)
        {
            // Blocking variant that returns the IMDb instead of using callbacks. DoRestPost runs
            // the handler before it returns, so imdbDetails has been assigned by the time it is
            // returned. It stays null for a false result or an empty reply. The parent is not
            // mapped here.
            NameValueCollection urlArgs = new NameValueCollection();
            urlArgs.Add("imdb", imdb);

            NameValueCollection postParams = new NameValueCollection();
            postParams.Add("session", Session);

            IMDb imdbDetails = null;

            DoRestPost("get-details-by-imdb", urlArgs, postParams,
                (obj) =>
                {
                    if (TryParseBool(obj, "GetDetailsResult"))
                    {
                        imdbDetails = new IMDb();
                        var details = obj["imdbInfo"];
                        if (details.HasValues)
                        {
                            imdbDetails.Id = details.Value<string>("Id");
                            imdbDetails.Title = details.Value<string>("Title");
                            imdbDetails.Year = details.Value<int>("Year");
                            imdbDetails.YearTo = details.Value<int?>("YearTo");
                            imdbDetails.Season = details.Value<int?>("Season");
                            imdbDetails.Episode = details.Value<int?>("Episode");
                        }
                    }
                });

            return imdbDetails;
        }

        /// <summary>
        /// Saves the cloud sync.
        /// </summary>
        /// <param name="jsonSettings">The json settings.</param>
        public void SaveCloudSync(string jsonSettings)
        {
            // Uploads the serialized settings and blocks until the reply is handled. The result
            // flag is read but not reported, so the caller only notices a failure when the request
            // throws.
            NameValueCollection postParams = new NameValueCollection();
            postParams.Add("session", Session);
            postParams.Add("jsonSettings", jsonSettings);

            DoRestPost("cloud-save", null, postParams,
                (obj) =>
                {
                    TryParseBool(obj, "CloudSaveResult");
                });
        }

        /// <summary>
        /// Prepare the subtitle by Id as described in TryDownloadByIdSync, but sending the subtitle XML
        /// </summary>
        /// <param name="subtitle">The subtitle.</param>
        /// <param name="ticket">The ticket.</param>
        /// <param name="plugin">The plugin.</param>
        /// <param name="imdb">The imdb.</param>
        /// <param name="title">The title.</param>
        /// <param name="language">The language.</param>
        /// <param name="subtitleXml">The subtitle XML.</param>
        /// <param name="originalData">The original data.</param>
        /// <param name="videoPath">The video path.</param>
        /// <param name="fileNames">The file names.</param>
        /// <param name="data">The data.</param>
        /// <param name="points">The points.</param>
        /// <param name="validUntil">The valid until.</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool TryPrepareSubtitleSync(Subtitle subtitle, string ticket, string plugin, string imdb, string title, string language, string subtitleXml, string originalData, string videoPath, bool sendVideoDetails, bool alternativeTry, out string[] fileNames, out byte[][] data, out double points, out DateTime? validUntil, out string error)
        {
            // Prepares an external subtitle's files, blocking the caller. It sends the ExternalId,
            // plugin, imdb, title, language, subtitleXml, originalData and code page, with ticket
            // in the query string. The files come back as in TryDownloadByIdSync.
            fileNames = null;
            data = null;
            points = 0;
            validUntil = null;

            try
            {
                NameValueCollection args = new NameValueCollection();
                args.Add("ticket", ticket);

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);

                postParams.Add("subtitleId", subtitle.ExternalId);
                postParams.Add("plugin", plugin);
                postParams.Add("imdb", imdb);
                postParams.Add("title", title);
                postParams.Add("language", language);
                postParams.Add("subtitleXml", subtitleXml);
                postParams.Add("originalData", originalData);
                postParams.Add("codePage", EncodingToCodePage());

                if (sendVideoDetails)
                {
                    var t = MyFile.GetVideoDetailsAsync(videoPath);
                    t.Wait();
                    postParams.Add("videoDetails", t.Result);
                }

                // Positional flags: no handler, the plain endpoint, no fast client, auto-login on
                // and a timeout of 10000. On a timeout no further attempt is made, and the catch
                // below formats the error.
                var res = DoRestPost("prepare-subtitle-4", args, postParams,
                                     null, false, false, true, 10000);

                var isValid = TryParseBool(res, "PrepareSubtitle4Result");
                points = ParseDouble(res, "points");
                validUntil = res.Value<DateTime?>("validUntil");
                error = ParseString(res, "error");

                // NOTE: getting data
                var data64 = res["data"] as JArray;
                if (data64 != null)
                {
                    data = new byte[data64.Count][];

                    for (int i = 0; i < data64.Count; i++)
                    {
                        var compressed = Convert.FromBase64String(data64[i].Value<string>());
                        using (var compressedStream = new MemoryStream(compressed))
                        using (var uncompressedStream = new MemoryStream())
                        {
                            using (var stream = new GZipStream(compressedStream, CompressionMode.Decompress))
                            {
                                stream.CopyTo(uncompressedStream);
                            }

                            data[i] = uncompressedStream.ToArray();
                        }
                    }
                }

                // NOTE: getting fileNames
                var fileNamesArr = res["fileNames"] as JArray;
                if (fileNamesArr != null)
                {
                    fileNames = new string[fileNamesArr.Count];
                    for (int i = 0; i < fileNamesArr.Count; i++)
                    { fileNames[i] = fileNamesArr[i].Value<string>(); }
                }

                return isValid;
            }
            catch (WebException ex2)
            {
                if (ex2.Status == WebExceptionStatus.Timeout)
                {
                    if (ex2.Data != null && ex2.Data.Contains("Timeout"))
                    {
                        // Example: Data["Timeout"] 10000 gives the text WebExceptionTimeout
                        // {0}10.00{1}. The doubled braces stay as the literal text {0} and {1}.
                        // The number is formatted with the current culture, so a comma-decimal
                        // culture shows 10,00.
                        error = string.Format("WebExceptionTimeout {{0}}{0:0.00}{{1}}", Convert.ToDouble(ex2.Data["Timeout"]) / 1000);
                    }
                    else
                    {
                        error = "WebExceptionTimeout";
                    }
                }
                else
                {
                    error = ex2.Message;
                }

                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets the default client identifier for user agent
        /// </summary>
        internal static string ClientInfo
        {
            get
            {
                // Sent as clientId with every login and registration: the fixed client name, a
                // semicolon and Globals.Version.
                return string.Format("Daldelia;{0}", Globals.Version);
            }
        }

        internal static void AutoInitWebClientWithFriendlyUserAgent(ClientManager.MyWebClient wc, bool canAddHost)
        {
            // Same setup as AutoInitWebClient, but with a user agent built from the client name,
            // Globals.Version and a fixed site reference in parentheses.
            ClientManager.AutoInitWebClient(wc, canAddHost, string.Format("Daldelia/{0} (http://www.subtitle-service.example)", Globals.Version));
        }

        /// <summary>
        /// Gets the subtitle scores for a video.
        /// </summary>
        /// <param name="videoPath">The video path.</param>
        /// <param name="successHandler">Function to callup when success</param>
        /// <param name="errorHandler">Function to callup when error</param>
        /// <param name="finalizer"></param>
        public async void GetSubtitleScores(string videoPath, Action<Dictionary<string, SubScore>> successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            // Fetches per-subtitle scores for the video at videoPath and gives successHandler a
            // dictionary keyed by SubScore.Key(provider, ExternalId). If scores is missing, the
            // dictionary is empty. A false result passes the error text to errorHandler, and
            // finalizer follows either handler.
            NameValueCollection postParams = new NameValueCollection();
            postParams.Add("session", Session);
            postParams.Add("videoDetails", await MyFile.GetVideoDetailsAsync(videoPath));

            try
            {
                await DoRestPostAsync("get-subtitle-scores", null, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "GetSubtitleScoresResult"))
                            {
                                if (successHandler != null)
                                {
                                    var dic = new Dictionary<string, SubScore>();

                                    var scores = obj["scores"] as JArray;
                                    if (scores != null)
                                    {
                                        for (int i = 0; i < scores.Count; i++)
                                        {
                                            JObject score = scores[i] as JObject;
                                            if (score != null)
                                            {
                                                Provider provider;
                                                try
                                                {
                                                    // The int is narrowed to byte unchecked in the
                                                    // default context before the enum cast, so 257
                                                    // becomes 1. Only a JSON null or a non-numeric value
                                                    // throws here and maps to Unknown; a missing key
                                                    // gives 0.
                                                    provider = (Provider)((byte)score.Value<int>("Provider"));
                                                }
                                                catch
                                                {
                                                    provider = Provider.Unknown;
                                                }

                                                if (provider != Provider.Unknown)
                                                {
                                                    SubScore ss = new SubScore()
                                                    {
                                                        Provider = provider,
                                                        ExternalId = score.Value<string>("ExternalId"),
                                                        IsSync = score.Value<bool>("IsSync"),
                                                        Score = score.Value<int>("Score"),
                                                        Rate = score.Value<double?>("Rate"),
                                                        Downloads = score.Value<int>("Downloads")
                                                    };

                                                    string key = SubScore.Key(ss.Provider, ss.ExternalId);
                                                    // Entries with Unknown provider are already skipped
                                                    // above. For a repeated key the first entry wins and
                                                    // later ones are dropped.
                                                    if (!dic.ContainsKey(key))
                                                    { dic.Add(key, ss); }
                                                }
                                            }
                                        }
                                    }

                                    successHandler(dic);
                                }
                            }
                            else
                            {
                                if (errorHandler != null)
                                {
                                    string error = ParseString(obj, "error");
                                    errorHandler(error);
                                }
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    }, false, false, false);
            }
            catch (Exception ex)
            {
                // async void: an exception left here would end the program; the caller hears of it as an error.
                Globals.Log.WriteException("GetSubtitleScores", ex);
                if (errorHandler != null)
                { errorHandler(ex.Message); }
                if (finalizer != null)
                { finalizer(); }
            }
        }

        /// <summary>
        /// Deletes the subtitle.
        /// </summary>
        /// <param name="subtitleId">The subtitle id.</param>
        /// <param name="completedHandler">Called with null on success, otherwise with the error</param>
        /// <param name="finalizer"></param>
        public void DeleteSubtitle(Guid subtitleId, Action<string> completedHandler, Action finalizer = null)
        {
            // Deletes a subtitle from a Task and reports through one callback: null on success,
            // otherwise the server's error, or GenericError when that is blank. completedHandler
            // is required, since it is called without a check. finalizer follows it.
            Task task = new Task(() =>
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("subtitleId", subtitleId);

                DoRestPost("delete-subtitle", null, postParams,
                    (obj) =>
                    {
                        try
                        {
                            if (TryParseBool(obj, "DeleteSubtitleResult"))
                            {
                                completedHandler(null);
                            }
                            else
                            {
                                string error = ParseString(obj, "error");
                                if (string.IsNullOrWhiteSpace(error))
                                {
                                    error = "GenericError";
                                }
                                completedHandler(error);
                            }
                        }
                        finally
                        {
                            if (finalizer != null)
                            { finalizer(); }
                        }
                    });
            });

            task.Start();
        }

        /// <summary>
        /// Adds / Removes third party login to the user account
        /// </summary>
        /// <param name="action">Try to add or remove the third party authentication</param>
        /// <param name="provider">The third party login provider</param>
        /// <param name="thirdPartySession">The session identifier to access the third party login's account</param>
        /// <param name="errorHandler">Callbackup function in case of error</param>
        /// <param name="finalizer">Finalizer callbackup function, allways called</param>
        public void ManageThirdPartyProvider(AuthProviderAction action, AuthProvider provider, Guid thirdPartySession, Action successHandler, Action<string> errorHandler, Action finalizer = null)
        {
            // Adds or removes a third-party sign-in for the account. It runs on the caller's
            // thread, so the handlers and then finalizer have run when it returns. A request that
            // throws goes to errorHandler with its message. finalizer always runs, and any
            // exception it throws is swallowed.
            try
            {
                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("action", action);
                postParams.Add("provider", provider);
                postParams.Add("thirdPartySession", thirdPartySession);

                DoRestPost("manage-third-party-provider", null, postParams,
                    (obj) =>
                    {
                        if (TryParseBool(obj, "ManageThirdPartyProviderResult"))
                        {
                            if (successHandler != null)
                            { successHandler(); }
                        }
                        else
                        {
                            if (errorHandler != null)
                            {
                                string error = ParseString(obj, "error");
                                errorHandler(error);
                            }
                        }
                    });
            }
            catch (Exception ex)
            {
                if (errorHandler != null)
                { errorHandler(ex.Message); }
            }
            finally
            {
                if (finalizer != null)
                {
                    try
                    { finalizer(); }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets the translation languages.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public LanguageDetails[] GetTranslationLanguages(out string error)
        {
            // Blocking fetch of the available translation languages. A true reply gives the mapped
            // array. A false one gives an empty array with the server's error. An empty or
            // non-JSON reply gives an empty array with error null. An exception gives null with
            // the message.
            try
            {
                error = null;

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);

                var lstLanguages = new List<LanguageDetails>();

                var obj = DoRestPost("get-translation-languages", null, postParams);
                if (obj != null)
                {
                    if (TryParseBool(obj, "GetTranslationLanguagesResult"))
                    {
                        var jLanguages = obj["languages"] as JArray;
                        if (jLanguages != null)
                        {
                            foreach (var language in jLanguages)
                            {
                                var toAdd = new LanguageDetails(language.Value<string>("Code"), language.Value<string>("NativeName"), language.Value<string>("EnglishName"));
                                // CompletionRate is nullable, so a missing value stays null
                                // instead of becoming 0.
                                toAdd.CompletionRate = language.Value<double?>("CompletionRate");

                                lstLanguages.Add(toAdd);
                            }
                        }
                    }
                    else
                    { error = ParseString(obj, "error"); }
                }

                return lstLanguages.ToArray();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Submits the new language translation
        /// </summary>
        /// <param name="languageCode">The language code.</param>
        /// <param name="t">The translation array.</param>
        /// <param name="userDetails">The user details</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool SubmitTranslation(string languageCode, TransDetails[] t, TransUserDetails userDetails, out string error)
        {
            // Blocking upload of a full translation set. Json.NET serializes t as an array of
            // objects and userDetails as an object. It returns true only for a true result; an
            // empty reply returns false with error null.
            try
            {
                error = null;

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("languageCode", languageCode);
                postParams.Add("t", t);
                postParams.Add("userDetails", userDetails);

                var obj = DoRestPost("submit-translation", null, postParams);
                if (obj != null)
                {
                    if (TryParseBool(obj, "SubmitTranslationResult"))
                    {
                        return true;
                    }
                    else
                    { error = ParseString(obj, "error"); }
                }

                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets the latest translation
        /// </summary>
        /// <param name="languageCode">The language code.</param>
        /// <param name="translations">The text.</param>
        /// <param name="userDetails">The user details</param>
        /// <param name="error">The error.</param>
        /// <returns></returns>
        public bool GetLatestTranslation(string languageCode, out TransDetails[] translations, out TransUserDetails userDetails, out string error)
        {
            // Blocking fetch of the current translation for languageCode, using fast
            // serialization, which fits a body of a Guid and a string. On success, translations
            // holds one TransDetails per entry, and userDetails is set only when the reply has a
            // userDetails object.
            try
            {
                error = null;
                userDetails = null;

                NameValueCollection postParams = new NameValueCollection();
                postParams.Add("session", Session);
                postParams.Add("languageCode", languageCode);

                var lst = new List<TransDetails>();

                var obj = DoRestPost("get-latest-translation", null, postParams, null, false, false, false, null, true);
                if (obj != null && TryParseBool(obj, "GetLatestTranslationResult"))
                {
                    var jLanguages = obj["t"] as JArray;
                    if (jLanguages != null)
                    {
                        foreach (var l in jLanguages)
                        {
                            var toAdd = new TransDetails();
                            toAdd.Id = l.Value<int>("Id");
                            toAdd.Key = l.Value<string>("Key");
                            toAdd.Translation = l.Value<string>("Translation");
                            // TranslationOriginal is a copy of the server's Translation taken when
                            // the entry is loaded.
                            toAdd.TranslationOriginal = toAdd.Translation;
                            toAdd.TranslationEn = l.Value<string>("TranslationEn");
                            toAdd.Username = l.Value<string>("Username");
                            toAdd.Submitted = l.Value<DateTime?>("Submitted");

                            lst.Add(toAdd);
                        }
                    }

                    var jUserDetails = obj["userDetails"] as JObject;
                    if (jUserDetails != null)
                    {
                        userDetails = new TransUserDetails();
                        userDetails.ContactEmail = jUserDetails.Value<string>("ContactEmail");
                    }

                    translations = lst.ToArray();
                    return true;
                }

                // Reached for a false result or a null reply. With a null reply, ParseString
                // throws and the catch reports that exception's message instead.
                translations = null;
                error = ParseString(obj, "error");
                return false;
            }
            catch (Exception ex)
            {
                translations = null;
                userDetails = null;
                error = ex.Message;
                return false;
            }
        }

        private static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        private static byte[] Zip(string str)
        {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    CopyTo(input, gzip);
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Gets a random ad.
        /// </summary>
        /// <param name="responseHandler">A callback function. The string arrays contains a campaign header, image url, link and link for no ads (in that order).</param>
        public void GetAdAsync(Action<string[], string> responseHandler)
        {
            // Fetches an ad on a thread-pool task and answers through responseHandler: the
            // campaign strings with a null error, null with the server's error for a false result,
            // null with N/A for an empty reply, or null with an exception's message.
            // responseHandler is called without a null check.
            Task.Run(() =>
            {
                try
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);

                    var jSons = DoRestPost("get-ad-2", null, args);
                    if (jSons != null)
                    {
                        if (TryParseBool(jSons, "GetAd2Result"))
                        {
                            JArray ja = jSons["campaign"] as JArray;
                            List<string> lstAds = new List<string>();

                            if (ja != null)
                            {
                                foreach (var jt in ja)
                                {
                                    // Each element is read as text, and the server's order is
                                    // kept.
                                    lstAds.Add(jt.Value<string>());
                                }
                            }

                            responseHandler(lstAds.ToArray(), null);
                        }
                        else
                        {
                            responseHandler(null, ParseString(jSons, "error"));
                        }
                    }
                    else
                    {
                        responseHandler(null, "N/A");
                    }
                }
                catch (Exception ex)
                {
                    responseHandler(null, ex.Message);
                }
            });
        }

        /// <summary>
        /// Encrypt the given string using AES.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>
        /// <param name="sharedSecret">A password used to generate a key for encryption.</param>
        internal static string EncryptStringAES(string plainText, string sharedSecret)
        {
            // Encrypts plainText with a key that Rfc2898DeriveBytes derives from sharedSecret and
            // _salt using its default 1000 iterations. It returns Base64 of three parts: the IV
            // length as 4 bytes in machine byte order, the IV, then the ciphertext. A null or
            // empty input of either kind throws ArgumentNullException.
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            string outStr = null;  // Encrypted string to return
            RijndaelManaged aesAlg = null; // RijndaelManaged object used to encrypt the data.

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // Create a RijndaelManaged object
                aesAlg = new RijndaelManaged();
                // RijndaelManaged defaults to a 256-bit key and a 128-bit block. So 32 derived
                // bytes form the key, the IV the object generates at random is 16 bytes, and the
                // mode is CBC with PKCS7 padding.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // prepend the IV
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
                    // The IV is written unencrypted ahead of the ciphertext. A decryptor reads the
                    // 4-byte length, then that many IV bytes, and decrypts the rest with the same
                    // derived key.
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // StreamWriter writes UTF-8 without a byte-order mark. Disposing it and
                        // the CryptoStream flushes the final padded block before ToArray is
                        // called.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }

                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                {
                    aesAlg.Clear();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }

        /// <summary>
        /// Checks the license.
        /// </summary>
        /// <param name="responseHandler">A callback function receiving the license mode, the days left and the error.</param>
        public void CheckLicenseAsync(Action<int, int, string> responseHandler)
        {
            // Sends an encrypted input string and reports the licence state to responseHandler as
            // (mode, days, error). Failures always use mode -1 and a days code that separates the
            // cases: -1 with the server's error for a false result, -2 with N/A for an empty
            // reply, and -3 with an exception message, which includes a missing licenseMode or
            // daysLeft.
            Task.Run(() =>
            {
                try
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);

                    // The input is semicolon-separated key=value pairs: key 0 holds the current
                    // UTC ticks, and keys 2 and 3 hold the results of U.C() and U.A().
                    string input = string.Format("0={0};2={1};3={2}", DateTime.UtcNow.Ticks, U.C(), U.A());
                    // The session in "N" form, lowercased, is the shared secret, so the derived
                    // encryption key changes with every sign-in.
                    input = EncryptStringAES(input, Session.ToString("N").ToLowerInvariant());
                    args.Add("input", input);

                    var res = DoRestPost("check-license", null, args);
                    if (res != null)
                    {
                        if (TryParseBool(res, "CheckLicenseResult"))
                        {
                            int licenseMode = res["licenseMode"].Value<int>();
                            int daysLeft = res["daysLeft"].Value<int>();
                            responseHandler(licenseMode, daysLeft, null);
                        }
                        else
                        {
                            responseHandler(-1, -1, ParseString(res, "error"));
                        }
                    }
                    else
                    {
                        responseHandler(-1, -2, "N/A");
                    }
                }
                catch (Exception ex)
                {
                    responseHandler(-1, -3, ex.Message);
                }
            });
        }

        /// <summary>
        /// Gets the messages for the user.
        /// </summary>
        /// <param name="responseHandler">A callback function receiving the messages (null on error).</param>
        public void GetMessagesAsync(Action<DaldeliaMessage[]> responseHandler)
        {
            // Fetches the user's messages. responseHandler gets the array, or null for a false
            // result, a missing messages array, an empty reply or any exception, so callers cannot
            // tell those cases apart.
            Task.Run(() =>
            {
                try
                {
                    NameValueCollection args = new NameValueCollection();
                    args.Add("session", Session);

                    var res = DoRestPost("get-messages", null, args);
                    if (res != null)
                    {
                        if (TryParseBool(res, "GetMessagesResult"))
                        {
                            var jMessages = res["messages"] as JArray;
                            if (jMessages != null)
                            {
                                DaldeliaMessage[] messages = new DaldeliaMessage[jMessages.Count];
                                for (int i = 0; i < messages.Length; i++)
                                {
                                    messages[i] = new DaldeliaMessage();
                                    messages[i].Subject = jMessages[i].Value<string>("Subject");
                                    messages[i].Body = jMessages[i].Value<string>("Body");
                                    // Date is non-nullable: a missing Date gives
                                    // default(DateTime), and a JSON null throws, which leads to
                                    // the null answer.
                                    messages[i].Date = jMessages[i].Value<DateTime>("Date");
                                }

                                responseHandler(messages);
                            }
                            else
                            {
                                responseHandler(null);
                            }
                        }
                        else
                        {
                            responseHandler(null);
                        }
                    }
                    else
                    {
                        responseHandler(null);
                    }
                }
                catch (Exception)
                {
                    responseHandler(null);
                }
            });
        }

        /// <summary>
        /// Gets the trending poster asynchronous.
        /// </summary>
        /// <param name="onComplete">The on complete.</param>
        public async void GetTrendingPosterAsync(Action<string> onComplete)
        {
            // Fetches one poster URL. Once the reply reaches the handler, onComplete runs from the
            // finally with the url text, or with null for a false result, a missing value, or a
            // url that is not a plain value.
            NameValueCollection args = new NameValueCollection();
            args.Add("session", Session);

            try
            {
                await DoRestPostAsync("get-trending-poster", null, args, 
                    (obj) =>
                    {
                        string url = null;

                        try
                        {
                            if (TryParseBool(obj, "GetTrendingPosterResult"))
                            {
                                var arrUrls = obj["url"] as JValue;
                                url = arrUrls?.Value<string>();
                            }
                        }
                        finally
                        {
                            if (onComplete != null)
                            { onComplete(url); }
                        }
                    });
            }
            catch (Exception ex)
            {
                // async void: an exception left here would end the program.
                Globals.Log.WriteException("GetTrendingPosterAsync", ex);
            }
        }

        /// <summary>
        /// Salt bytes for Rfc2898DeriveBytes in EncryptStringAES. Any change alters the key derived
        /// from every shared secret.
        /// </summary>
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("YOUR_SALT");

        /// <summary>
        /// Outcome of a login attempt, passed to CompletedHandler callbacks. A successful attempt
        /// has a non-empty Session. Failures carry Error and keep the constructor defaults: Points
        /// 0, ValidUntil and Settings null.
        /// </summary>
        public class LogInCompletedEventArgs : EventArgs
        {
            /// <summary>
            /// Only code inside this class can create instances, and all properties have private
            /// setters, so an instance does not change after it is built.
            /// </summary>
            internal LogInCompletedEventArgs(bool success, string username, Guid session, string jsonSerializedSettings, string error = null, double points = 0, DateTime? validUntil = null, JArray settings = null)
            {
                Success = success;
                Points = points;
                Error = error;
                Username = username;
                Session = session;
                JsonSerializedSettings = jsonSerializedSettings;
                ValidUntil = validUntil;
                Settings = settings;
            }

            public bool Success
            {
                get;
                private set;
            }

            public double Points
            {
                get;
                private set;
            }

            public DateTime? ValidUntil
            {
                get;
                private set;
            }

            public string Error
            {
                get;
                private set;
            }

            public string Username
            {
                get;
                private set;
            }

            public Guid Session
            {
                get;
                private set;
            }

            public string JsonSerializedSettings
            {
                get;
                private set;
            }

            /// <summary>
            /// The raw settings array from the reply. LogInSync and LogInAsync also scan it for the
            /// username entry when no username was given.
            /// </summary>
            public JArray Settings
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// NameValueCollection
        /// </summary>
        private class NameValueCollection
        {
            /// <summary>
            /// Adds to a Dictionary with the default ordinal, case-sensitive key comparison, so a
            /// repeated name throws ArgumentException. Each request builds a fresh collection and
            /// adds each key once. Values stay as objects until DoRestPostInternal serializes them.
            /// </summary>
            public void Add(string name, object value)
            {
                _collection.Add(name, value);
            }

            /// <summary>
            /// Exposes the live dictionary. The auto-login resend writes the new session into it
            /// through the indexer, and both serializers read it directly.
            /// </summary>
            public Dictionary<string, object> Collection
            {
                get
                {
                    return _collection;
                }
            }

            private readonly Dictionary<string, object> _collection = new Dictionary<string, object>();
        }

        /// <summary>
        /// Carries the FindImdb results. completedHandler receives null instead of an instance when
        /// the search fails.
        /// </summary>
        public class FindImdbCompletedEventArgs : EventArgs
        {
            internal FindImdbCompletedEventArgs(IMDb[] result)
            {
                Result = result;
            }

            public IMDb[] Result
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Carries the GetVideoDetails result. AlternativeFilenames is null when the reply has no
        /// alternativeFilenames array.
        /// </summary>
        public class GetDetailsByHashCompletedEventArgs : EventArgs
        {
            public string[] AlternativeFilenames;

            internal GetDetailsByHashCompletedEventArgs(IMDb details, string[] alternativeFilenames)
            {
                Details = details;
                AlternativeFilenames = alternativeFilenames;
            }

            public IMDb Details
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Type of SearchSubtitleAsync's finalizer. externalHash may be null, hasAnySubtitles is
        /// false when the reply lacks it, and result holds only the subtitles that parsed.
        /// </summary>
        public delegate void OnSearchResults(string externalHash, bool hasAnySubtitles, List<Data> result);

        /// <summary>
        /// The handler receives null when the reply body is empty or not JSON, so each handler must
        /// cope with a null obj.
        /// </summary>
        private delegate void ResponseHandler(JObject obj); // used to handle the response from the server
    }
}
