/*
 * Downloads a subtitle through a provider plugin and hands the result to the Daldelia server.
 * DownloadAsync runs DownloadInternal on a pool thread. DownloadInternal gets a download ticket,
 * raises DownloadWait when the server asks for a wait, honors the cancel flags, then either
 * downloads directly or opens the provider's page in a browser. The direct path retries the plugin
 * up to three times, then sends the file as Base64 and the subtitle as flattened XML to
 * TryPrepareSubtitleSync, retrying in lite mode after a timeout. Results go out through
 * DownloadCompleted, and the static _t2 flag, shared by every instance, selects lite mode for the
 * first server call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Daldelia.Plugins.SubtitleProvider;
using Daldelia.Types;
using Daldelia.MyTypes;
using Daldelia.Plugins.SubtitleProvider.Types;
using System.Threading.Tasks;

// ReSharper disable CheckNamespace

namespace Daldelia.MyUtility
{
    class SubtitleDownloaderExternal : SubtitleDownloaderBase
    {
        // ReSharper disable once InconsistentNaming
        private static bool _t2 = false;

        #region async

        public override Task DownloadAsync(
            Action action,
            ISubtitleProvider provider,
            Guid downloadId,
            Subtitle subtitle,
            string command = null,
            string videoPath = null,
            bool guiUserSearch = true
            )
        {
            // Results arrive through DownloadCompleted; since DownloadInternal is async void, this
            // Task completes once DownloadInternal first yields at an await or returns, not when
            // the download ends.
            return Task.Run(() =>
            {
                try
                {
                    DownloadInternal(action, provider, downloadId, subtitle, command, videoPath, guiUserSearch);
                }
                catch
                {
                }
            });
        }
        #endregion

        /// <summary>
        /// Reports each handled path as a DownloadCompleted event carrying the same downloadId,
        /// provider and command. Exceptions from the ticket request and the browser path are turned
        /// into failed results by the catches at the end.
        /// </summary>
        private async void DownloadInternal(
            Action action, 
            ISubtitleProvider provider,
            Guid downloadId,
            Subtitle subtitle,
            string command = null,
            string videoPath = null,
            bool guiUserSearch = true
            )
        {
            // A null provider ends here without raising any event.
            if (provider == null)
            {
                return;
            }

            try
            {
                string ticket;
                short waitSeconds;
                double dailyPoints;
                string exception;

                // A failed ticket request is thrown so the generic catch below reports it as a
                // failed download whose message includes the server's error text.
                if (!Globals.DaldeliaServerProxyInstance.TryGetDownloadTicketSync(
                    videoPath,
                    subtitle,
                    out ticket,
                    out waitSeconds,
                    out dailyPoints,
                    out exception))
                {
                    throw new Exception(string.Format("Could not get download ticket ({0}).", exception));
                }

                DownloadWaitArgs waitArgs = new DownloadWaitArgs(waitSeconds, downloadId);
                // The wait event is raised only for a positive wait; with 0 seconds the flags stay
                // false and the download proceeds at once.
                if (waitSeconds > 0)
                {
                    OnDownloadWait(waitArgs);
                }

                // Cancellation is reported as Success true with IsCanceledByUser set and no files,
                // so handlers must check the flag.
                if (waitArgs.IsCanceledByUser)
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: provider,
                        success: true,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        isCanceledByUser: true,
                        guiUserSearch: guiUserSearch));
                    return;
                }

                // System cancellation takes the same shape, flagged IsCanceledBySystem instead.
                if (waitArgs.IsCanceledBySystem)
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: provider,
                        success: true,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        isCanceledBySystem: true,
                        guiUserSearch: guiUserSearch));
                    return;
                }

                // Direct providers hand over file bytes; any other download type is handled by
                // opening the provider's download page instead.
                if (provider.DownloadType == SubtitleProviderDownloadType.Direct)
                {
                    Exception directDownloadException = await DirectDownloadAsync(
                        action,
                        provider, downloadId,
                        subtitle, 
                        command,
                        ticket,
                        guiUserSearch,
                        videoPath).ConfigureAwait(false);

                    // A null result means DirectDownloadAsync already reported the outcome, or
                    // ended on a cancellation, credentials or empty-id path, so nothing more is
                    // raised here.
                    if (directDownloadException != null)
                    {
                        // Server errors also carry their Error text as ErrorResourceString; other
                        // exceptions are passed through with no resource string.
                        if (directDownloadException is DaldeliaServiceError)
                        {
                            var sle = directDownloadException as DaldeliaServiceError;
                            OnDownloadCompleted(new DownloadCompletedArgs(
                                provider: provider,
                                success: false,
                                subtitle: subtitle,
                                fileNames: null,
                                data: null, 
                                downloadId: downloadId,
                                command: command,
                                errorResourceString: sle.Error,
                                exception: sle,
                                guiUserSearch: guiUserSearch));
                        }
                        else
                        {
                            OnDownloadCompleted(new DownloadCompletedArgs(
                                provider: provider,
                                success: false,
                                subtitle: subtitle,
                                fileNames: null,
                                data: null,
                                downloadId: downloadId,
                                command: command,
                                exception: directDownloadException,
                                guiUserSearch: guiUserSearch));
                        }
                        return;
                    }
                }
                else
                {
                    // The browser path counts as success at once with no files, since no bytes are
                    // fetched in this process.
                    Browser.OpenUrl(provider.GetDownloadUrl(subtitle.ExternalId));
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: provider,
                        success: true,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        guiUserSearch: guiUserSearch));
                }
            }
            catch (DaldeliaServiceError se0)
            {
                // This catch precedes the generic one so that server errors keep their Error text;
                // a handler that throws while the result is being reported is swallowed.
                try
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: provider,
                        success: false,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        errorResourceString: se0.Error,
                        exception: se0,
                        guiUserSearch: guiUserSearch));
                }
                catch
                {
                }
            }
            catch (Exception e0)
            {
                // Any other exception becomes a failed result carrying the exception; handler
                // exceptions are swallowed here too.
                try
                {
                    OnDownloadCompleted(new DownloadCompletedArgs(
                        provider: provider,
                        success: false,
                        subtitle: subtitle,
                        fileNames: null,
                        data: null,
                        downloadId: downloadId,
                        command: command,
                        exception: e0,
                        guiUserSearch: guiUserSearch));
                }
                catch
                {
                }
            }
        }

        private static bool IsHtml(byte[] data)
        {
            if (data == null)
            {
                return false;
            }

            bool tagStarted = false;
            byte[] lastTagStarted = new byte["/html>".Length];
            int lastTagPos = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (tagStarted)
                {
                    if (lastTagPos >= "/html>".Length)
                    {
                        tagStarted = false;

                        try
                        {
                            string tag = Encoding.ASCII.GetString(lastTagStarted);
                            if (string.Compare(tag, "/html>", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        lastTagStarted[lastTagPos++] = data[i];
                    }
                }
                else if (data[i] == '<')
                {
                    tagStarted = true;
                    lastTagPos = 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null after reporting success, after reporting a user cancellation itself, or on
        /// an empty-id or credentials exit that raises no event. On failure it returns an exception
        /// for the caller to report.
        /// </summary>
        private async Task<Exception> DirectDownloadAsync(
            Action action,
            ISubtitleProvider provider, 
            Guid downloadId,
            Subtitle subtitle, 
            string command,
            string ticket,
            bool guiUserSearch,
            string videoPath)
        {
            byte[] fileData = null;

            Exception subtitleProviderException = null;
            try
            {
                // Up to three plugin attempts are made. Empty data and generic exceptions both
                // wait 250 ms before the next try, so two empty results followed by data cost
                // about 500 ms of delay.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct)...");

                        Plugin.DownloadResult downloadResult;
                        fileData = Plugin.DownloadSubtitleById(
                            action, provider, subtitle, out downloadResult);

                        // An empty download id stops at once, with no event raised.
                        if (downloadResult == Plugin.DownloadResult.EmptyDownloadId)
                        {
                            Globals.DebugWriteLine("Canceling subtitle from external provider (mode=direct): EmptyDownloadId");

                            return null;
                        }

                        if (fileData == null || fileData.Length == 0)
                        {
                            Globals.DebugWriteLine(
                                "Downloading subtitle from external provider (mode=direct): received 0 bytes, repeating...");
                            await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                            continue;
                        }
                        else
                        {
                            // Clearing the stored exception lets a success after a failed attempt
                            // count as success.
                            subtitleProviderException = null;
                            break;
                        }
                    }
                    catch (Plugin.ActionCanceledByUser)
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct): Plugin.ActionCanceledByUser exception, exiting...");

                        // A plugin-side cancel is reported here, because the caller treats a null
                        // return as already handled.
                        OnDownloadCompleted(new DownloadCompletedArgs(
                            provider: provider,
                            success: true,
                            subtitle: subtitle,
                            fileNames: null,
                            data: null,
                            downloadId: downloadId,
                            command: command,
                            isCanceledByUser: true,
                            guiUserSearch: guiUserSearch
                            ));
                        return null;
                    }
                    catch (CredentialsRequired)
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct): CredentialsRequired exception, exiting...");

                        // Credential problems leave the loop without retrying and without a
                        // DownloadCompleted event, after being passed to
                        // Plugin.HandleInvalidOrNoCredentials with the action.
                        Plugin.HandleInvalidOrNoCredentials(provider, action);

                        return null;
                    }
                    catch (CredentialsInvalid)
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct): CredentialsInvalid exception, exiting...");

                        Plugin.HandleInvalidOrNoCredentials(provider, action);

                        return null;
                    }
                    catch (ProviderFailure pfe)
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct): ProviderFailure exception, exiting...");

                        // A ProviderFailure is returned unwrapped without retrying, and the caller
                        // reports it as a failed download.
                        return pfe;
                    }
                    catch (Exception e)
                    {
                        Globals.DebugWriteLine(
                            "Downloading subtitle from external provider (mode=direct): exception ({0})",
                            e.Message);

                        // Other exceptions are remembered and retried; only the one from the
                        // latest failing attempt survives.
                        fileData = null;
                        subtitleProviderException = e;
                    }

                    // Reached only after a generic exception, since success breaks out and the
                    // empty case continues past this delay.
                    await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                }

                // A stored exception outlives later empty attempts, so the sequence throw, empty,
                // empty ends here rather than at the empty-file check; the exception is wrapped
                // with the provider's type name.
                if (subtitleProviderException != null)
                {
                    Globals.DebugWriteLine(
                        "Downloading subtitle from external provider (mode=direct): exception ({0}), exiting...",
                        subtitleProviderException.Message);

                    return new Exception(
                        string.Format(
                            "subtitle provider '{0}' returned exception", 
                            provider.GetType().Name), 
                        subtitleProviderException);
                }

                // Reached when all three attempts returned no bytes.
                if (fileData == null || fileData.Length == 0)
                {
                    Globals.DebugWriteLine(
                        "Downloading subtitle from external provider (mode=direct): 0 bytes, exiting...");

                    return new Exception("empty file");
                }

                // The raw file bytes travel to the server as Base64 text.
                string base64ItemData = Convert.ToBase64String(fileData);

                // The subtitle is serialized with XmlSerializer and reloaded into a document so
                // its fields can be copied below.
                XmlSerializer s = new XmlSerializer(subtitle.GetType());
                StringWriter w = new StringWriter();
                s.Serialize(w, subtitle);
                w.Flush();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(w.ToString());
                w.Dispose();

                XmlDocument serializedSubtitleProvider = new XmlDocument();
                try
                {
                    // Only child elements of a root named Subtitle are copied, each as a flat
                    // element holding just its inner text, so attributes and nesting are lost; a
                    // root with another name yields an empty Subtitle element.
                    XmlNodeList subtitleNodeList = doc.SelectNodes("/" + "Subtitle" + "/*");
                    XmlNode root = serializedSubtitleProvider.CreateElement("Subtitle");
                    serializedSubtitleProvider.AppendChild(root);

                    if (subtitleNodeList != null)
                    {

                        foreach (XmlElement node in subtitleNodeList)
                        {
                            XmlElement newNode = serializedSubtitleProvider.CreateElement(node.Name);
                            newNode.InnerText = node.InnerText;
                            root.AppendChild(newNode);
                        }
                    }
                }
                catch (Exception e)
                {
                    XmlElement exceptionNode = serializedSubtitleProvider.CreateElement("Error");
                    exceptionNode.InnerText = e.Message;
                    serializedSubtitleProvider.AppendChild(exceptionNode);
                }

                string[] fileNames;
                byte[][] data;
                double dailyPoints;
                DateTime? pointsResetTime;
                string exception;

                // With _t2 false, the XML and Base64 payloads are sent; with it true, both are
                // null and lite mode is requested. The static flag applies to every instance.
                if (!Globals.DaldeliaServerProxyInstance.TryPrepareSubtitleSync(
                    subtitle,
                    ticket,
                    provider.GetType().Name,
                    subtitle.IMDB,
                    subtitle.Title,
                    Enum.GetName(typeof(SubtitleLanguage), subtitle.Language),
                    !_t2 ? serializedSubtitleProvider.InnerXml : null,
                    !_t2 ? base64ItemData : null,
                    videoPath,
                    guiUserSearch,
                    _t2,
                    out fileNames,
                    out data,
                    out dailyPoints,
                    out pointsResetTime,
                    out exception))
                {
                    string firstException = exception;

                    // Only a timeout on a full-payload call is retried, once, in lite mode without
                    // the payloads. If that retry also fails, the first call's error text is
                    // returned; if it succeeds, the retry's outputs are used.
                    if (firstException != null && 
                        firstException.IndexOf("WebExceptionTimeout", StringComparison.Ordinal) >= 0 &&
                        !_t2)
                    {
                        // Retry without XmlSerializedObject and Data
                        if (!Globals.DaldeliaServerProxyInstance.TryPrepareSubtitleSync(
                            subtitle,
                            ticket,
                            provider.GetType().Name,
                            subtitle.IMDB,
                            subtitle.Title,
                            Enum.GetName(typeof(SubtitleLanguage), subtitle.Language),
                            null, // XmlSerializedObject - null
                            null, // Data - null
                            videoPath,
                            guiUserSearch,
                            true, //LiteMode = true
                            out fileNames,
                            out data,
                            out dailyPoints,
                            out pointsResetTime,
                            out exception))
                        {
                            return new DaldeliaServiceError(firstException);
                        }
                    }
                    else
                    {
                        return new DaldeliaServiceError(firstException);
                    }
                }

                // Points are updated before the success event, using the values from whichever
                // server call succeeded.
                Globals.Instance.Events.OnPointsUpdated(dailyPoints, pointsResetTime);

                OnDownloadCompleted(new DownloadCompletedArgs(
                    provider: provider,
                    success: true,
                    subtitle: subtitle,
                    fileNames: fileNames,
                    data: data,
                    downloadId: downloadId,
                    command: command,
                    guiUserSearch: guiUserSearch));

                return null;
            }
            catch (Exception e)
            {
                // Exceptions from serialization or the server call are returned rather than
                // thrown, for DownloadInternal to report.
                return e;
            }
        }
    }
}
