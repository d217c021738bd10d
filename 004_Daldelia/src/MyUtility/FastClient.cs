/*
 * Sends a JSON string as an HTTP/1.1 POST over a raw IPv4 TCP socket to port 80 of the URI's host,
 * and returns the response body as text, or null for a non-200 reply or any failure. Send blocks
 * on each step, while SendAsync does the same work through Begin/End socket calls wrapped by
 * Task.Factory.FromAsync. Both build the request by hand and ask the server to close the
 * connection. They read until the server does so, then drop every line up to the first blank one.
 * Neither method keeps state between calls; each opens and disposes its own socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
namespace Daldelia.MyUtility {
    internal class FastClient {
        /// <summary>
        /// The result is the body re-joined line by line with Environment.NewLine, so the reply
        /// "HTTP/1.1 200 OK\r\nContent-Type: x\r\n\r\n{\"ok\":1}" comes back as {"ok":1} followed
        /// by one newline; every exception ends in null rather than propagating.
        /// </summary>
        public static string Send(Uri uri, string jsonData, string userAgent) {
            Socket httpSocket = null;
            try {
                IPEndPoint httpHost;
                if (uri.HostNameType == UriHostNameType.IPv4) {
                    Globals.Log.WriteDebug("FastClient.Send: using IP '{0}' without resolving", uri.Host);
                    httpHost = new IPEndPoint(IPAddress.Parse(uri.Host), 80);
                } else {
                    Globals.Log.WriteDebug("FastClient.Send: resolving '{0}' to IP...", uri.Host);
                    // Only the first resolved address is tried; an empty address list throws, and
                    // the outer catch turns that into null.
                    httpHost = new IPEndPoint(Dns.GetHostEntry(uri.Host).AddressList[0], 80);
                }
                httpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try {
                    var encoding = Encoding.UTF8;
                    // The body is encoded before the header is built so that Content-Length counts
                    // bytes, not characters: "é" is one char but two UTF-8 bytes.
                    byte[] content = encoding.GetBytes(jsonData);
                    var sbRequest = new StringBuilder();
                    // The request line carries the full absolute URI, not just its path.
                    sbRequest.AppendFormat("POST {0} HTTP/1.1", uri.AbsoluteUri);
                    sbRequest.Append("\r\n");
                    sbRequest.Append("Content-Type: application/json; charset=UTF-8");
                    sbRequest.Append("\r\n");
                    sbRequest.AppendFormat("User-Agent: {0}", userAgent);
                    sbRequest.Append("\r\n");
                    sbRequest.Append("Host: www.subtitle-api.example");
                    sbRequest.Append("\r\n");
                    sbRequest.AppendFormat("Content-Length: {0}", content.Length);
                    sbRequest.Append("\r\n");
                    // Asking for close makes the server end the connection after replying, and
                    // that end is what stops the receive loop below.
                    sbRequest.Append("Connection: close");
                    sbRequest.Append("\r\n");
                    // This second CRLF is the empty line that separates the header block from the
                    // body.
                    sbRequest.Append("\r\n");
                    byte[] header = encoding.GetBytes(sbRequest.ToString());
                    // Header and body go into one array so that the whole request is handed to a
                    // single Send call.
                    var lstBytes = new List<byte>(header.Length + content.Length);
                    lstBytes.AddRange(header);
                    lstBytes.AddRange(content);
                    int bufferSize = lstBytes.Count;
                    // Requests under 1024 bytes get a 1024-byte send buffer and those under 4096
                    // get 4096, so a 1500-byte request gets 4096; larger requests keep the
                    // socket's default.
                    if (bufferSize < 1024) {
                        httpSocket.SendBufferSize = 1024;
                    } else if (bufferSize < 1024 * 4) {
                        httpSocket.SendBufferSize = 1024 * 4;
                    }
                    httpSocket.Connect(httpHost);
                    httpSocket.Send(lstBytes.ToArray());
                    byte[] buffer = new byte[1024 * 8];
                    httpSocket.ReceiveBufferSize = buffer.Length;
                    // Receive is repeated until the server closes the connection, so a response
                    // split across TCP segments is read whole.
                    var data = new MemoryStream();
                    int received;
                    // Receive returns 0 only once the server has closed its side; until then each
                    // chunk of up to 8192 bytes is appended in order.
                    while ((received = httpSocket.Receive(buffer)) > 0) {
                        data.Write(buffer, 0, received);
                    }
                    httpSocket.Shutdown(SocketShutdown.Both);
                    httpSocket.Close();
                    // Headers and body are decoded together as UTF-8, and the status test below is
                    // a plain substring search over that whole text.
                    var resp = encoding.GetString(data.ToArray());
                    if (!resp.Contains("200 OK")) {
                        return null;
                    }
                    var sb = new StringBuilder();
                    using (var reader = new StringReader(resp)) {
                        // Lines are skipped until the first empty or whitespace-only line; after
                        // that every line is kept, later blank ones included.
                        bool inHeader = true;
                        while (true) {
                            string line = reader.ReadLine();
                            if (line == null) {
                                break;
                            }
                            if (inHeader) {
                                if (string.IsNullOrWhiteSpace(line)) {
                                    inHeader = false;
                                }
                            } else {
                                sb.AppendLine(line);
                            }
                        }
                    }
                    return sb.ToString();
                } catch (ArgumentNullException) {
                    return null;
                } catch (SocketException) {
                    return null;
                } catch (Exception) {
                    return null;
                }
            } catch (Exception) {
                return null;
            } finally {
                if (httpSocket != null) {
                    try { httpSocket.Dispose(); } catch { }
                }
            }
        }
        /// <summary>
        /// Behaves like Send, except that a host name resolving to no addresses returns null
        /// explicitly before any socket is created.
        /// </summary>
        public static async Task<string> SendAsync(Uri uri, string jsonData, string userAgent) {
            Socket sender = null;
            try {
                IPEndPoint httpHost;
                if (uri.HostNameType == UriHostNameType.IPv4) {
                    Globals.Log.WriteDebug("FastClient.Send: using IP '{0}' without resolving", uri.Host);
                    httpHost = new IPEndPoint(IPAddress.Parse(uri.Host), 80);
                } else {
                    Globals.Log.WriteDebug("FastClient.Send: resolving '{0}' to IP...", uri.Host);
                    var ipHost = await Dns.GetHostEntryAsync(uri.Host);
                    if (ipHost.AddressList.Length == 0) {
                        return null;
                    }
                    httpHost = new IPEndPoint(ipHost.AddressList[0], 80);
                }
                sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try {
                    var encoding = Encoding.UTF8;
                    var content = encoding.GetBytes(jsonData);
                    var sbRequest = new StringBuilder();
                    sbRequest.AppendFormat("POST {0} HTTP/1.1", uri.AbsoluteUri);
                    sbRequest.Append("\r\n");
                    sbRequest.Append("Content-Type: application/json; charset=UTF-8");
                    sbRequest.Append("\r\n");
                    sbRequest.AppendFormat("User-Agent: {0}", userAgent);
                    sbRequest.Append("\r\n");
                    sbRequest.Append("Host: www.subtitle-api.example");
                    sbRequest.Append("\r\n");
                    sbRequest.AppendFormat("Content-Length: {0}", content.Length);
                    sbRequest.Append("\r\n");
                    sbRequest.Append("Connection: close");
                    sbRequest.Append("\r\n");
                    sbRequest.Append("\r\n");
                    var header = encoding.GetBytes(sbRequest.ToString());
                    var lstBytes = new List<byte>(header.Length + content.Length);
                    lstBytes.AddRange(header);
                    lstBytes.AddRange(content);
                    int bufferSize = lstBytes.Count;
                    if (bufferSize < 1024) {
                        sender.SendBufferSize = 1024;
                    } else if (bufferSize < 1024 * 4) {
                        sender.SendBufferSize = 1024 * 4;
                    }
                    // FromAsync pairs BeginConnect with EndConnect so the connect can be awaited
                    // without blocking a thread.
                    await Task.Factory.FromAsync(sender.BeginConnect, sender.EndConnect, httpHost, null);
                    // The callback does nothing because completion is observed by awaiting
                    // FromAsync on the returned IAsyncResult.
                    AsyncCallback nullOp = (i) => { };
                    var iasyncResult = sender.BeginSend(lstBytes.ToArray(), 0, lstBytes.Count, SocketFlags.None, nullOp, sender);
                    await Task.Factory.FromAsync(iasyncResult, sender.EndSend);
                    byte[] bytes = new byte[1024 * 8];
                    sender.ReceiveBufferSize = bytes.Length;
                    // As in Send, receives are repeated until the server closes the connection.
                    var data = new MemoryStream();
                    int bytesRec;
                    // The loop body runs before the test, so the final read of 0 bytes writes
                    // nothing and then ends the loop.
                    do {
                        iasyncResult = sender.BeginReceive(bytes, 0, bytes.Length, SocketFlags.None, nullOp, sender);
                        bytesRec = await Task.Factory.FromAsync(iasyncResult, sender.EndReceive);
                        data.Write(bytes, 0, bytesRec);
                    } while (bytesRec > 0);
                    sender.Shutdown(SocketShutdown.Both);
                    sender.Close();
                    var resp = encoding.GetString(data.ToArray());
                    if (!resp.Contains("200 OK")) {
                        return null;
                    }
                    var sb = new StringBuilder();
                    using (var reader = new StringReader(resp)) {
                        bool inHeader = true;
                        while (true) {
                            string line = reader.ReadLine();
                            if (line == null) {
                                break;
                            }
                            if (inHeader) {
                                if (string.IsNullOrWhiteSpace(line)) {
                                    inHeader = false;
                                }
                            } else {
                                sb.AppendLine(line);
                            }
                        }
                    }
                    return sb.ToString();
                } catch (ArgumentNullException) {
                    return null;
                } catch (SocketException) {
                    return null;
                } catch (Exception) {
                    return null;
                }
            } catch (Exception) {
                return null;
            } finally {
                if (sender != null) {
                    try { sender.Dispose(); } catch { }
                }
            }
        }
    }
}
