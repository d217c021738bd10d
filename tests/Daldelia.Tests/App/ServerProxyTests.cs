/*
 * Runs the server proxy against a local plain-HTTP listener that answers every request with a
 * SessionNotActive error body and records each request path. The constructor finds a free loopback
 * port, starts the listener and its answer loop, then points the proxy's settings at that host.
 * Dispose closes the listener and clears the settings again. The tests then check the proxy's
 * handlers and the URLs it logs.
 */
extern alias app;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using app::Daldelia;
using app::Daldelia.MyUtility;
using Xunit;

namespace Daldelia.Tests.App
{
    /// <summary>The service calls of 004, against a local service that answers every call with a session that has expired.</summary>
    [Collection("App")]
    public class ServerProxyTests : IDisposable
    {
        private readonly HttpListener _service = new HttpListener();
        private readonly ConcurrentQueue<string> _calls = new ConcurrentQueue<string>();
        private readonly string _host;

        public ServerProxyTests()
        {
            // Port 0 lets the OS choose a free port, which is released just before the
            // HttpListener binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _host = "localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _service.Prefixes.Add("http://" + _host + "/");
            _service.Start();
            Task.Run(() =>
            {
                while (_service.IsListening)
                {
                    var context = _service.GetContext();
                    // The path is recorded before answering, so it is already queued when the
                    // caller sees the response.
                    _calls.Enqueue(context.Request.Url.AbsolutePath);
                    var body = Encoding.UTF8.GetBytes("{\"error\":\"SessionNotActive\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            // Clearing first keeps settings from earlier tests out. The second test shows URLs are
            // built from this "host:port".
            SettingsProvider.Clear();
            SettingsProvider.Properties.ConnectionArgs = _host;
        }

        public void Dispose()
        {
            _service.Close();
            SettingsProvider.Clear();
        }

        [Fact]
        public void AnExpiredSessionWithNoStoredPasswordEndsTheCallThroughItsHandlers()
        {
            var ended = new ManualResetEventSlim();
            // The "none" start value tells "handler never called" apart from "called with null".
            object details = "none";
            Globals.DaldeliaServerProxyInstance.GetVideoDetails("/no/such/video.avi", e => details = e, ex => ended.Set());

            Assert.True(ended.Wait(30000));
            Assert.Null(details);
            Assert.Contains("/API/REST/JSON/Service.svc/get-video-details-2", _calls);
        }

        [Fact]
        public void SigningInSendsTheCredentialsOnlyOverHttps()
        {
            var urls = new ConcurrentQueue<string>();
            EventHandler<string> debug = (sender, message) => urls.Enqueue(message);
            Globals.Instance.Events.DebugMessage += debug;
            try
            {
                Exception error = null;
                Globals.DaldeliaServerProxyInstance.LogInSync("alice", "secret", null, e => { }, ex => error = ex, null);

                Assert.NotNull(error);
                var logins = urls.Where(message => message.Contains("/login-4")).ToList();
                Assert.NotEmpty(logins);
                Assert.All(logins, message => Assert.StartsWith("Calling service: 'https://" + _host + "/API/REST/JSON/ServiceSecure.svc/login-4?", message));
                // This listener serves only http, so no recorded login path means the credentials
                // never went over plain HTTP.
                Assert.DoesNotContain(_calls, path => path.EndsWith("/login-4"));
            }
            finally
            {
                // Globals.Instance is shared, so the handler is removed even when an assertion
                // fails.
                Globals.Instance.Events.DebugMessage -= debug;
            }
        }
    }
}
