/*
 * Runs a local bridge on the loopback interface that carries client traffic to one remote HTTPS
 * API. Two raw TCP listeners hand each accepted socket to Relay, which opens a remote session and
 * then polls it. Every poll sends at most one chunk read from the socket and writes back whatever
 * bytes the server returns. A third listener parses minimal HTTP/1.1 requests, maps three fixed
 * routes onto remote service names, and forwards the body and Authorization header. Main holds a
 * named mutex so only one instance per port set runs, and it blocks on all three listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal class PublicTransport
{
    const string Endpoint = "https://lorbevan.fr/messenger-client-api.php";

    /// <summary>
    /// A new serializer is built on every call. The length cap is 2 MiB (2 × 1024 × 1024), which
    /// raises the limit on both the outgoing and incoming JSON text.
    /// </summary>
    static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 2097152 };
    }

    /// <summary>
    /// Sends one request to the fixed endpoint with the service name as a query parameter and
    /// returns the response body decoded as UTF-8. The bytes are written only for POST, so GET
    /// callers may pass any body. With HttpWebRequest, a non-success status surfaces as a
    /// WebException, which Http turns back into a reply.
    /// </summary>
    static string Request(string service, string method, byte[] bytes, string authorization = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + "?service=" + service);
        request.Method = method;
        request.Proxy = null;
        request.Timeout = 12000;
        request.ReadWriteTimeout = 12000;
        // Redirects are not followed, so a 3xx reaches the caller as a WebException carrying the
        // response.
        request.AllowAutoRedirect = false;
        request.KeepAlive = true;
        if (authorization != null) request.Headers["Authorization"] = authorization;
        if (method == "POST")
        {
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Per-connection state that Relay, ReadLoop and ExchangeData share. The stop token is the
    /// single signal that ends both the read loop and the poll loop.
    /// </summary>
    sealed class RelayState
    {
        public string session;
        public ConcurrentQueue<byte[]> queue;
        public CancellationTokenSource stop;
        public string kind;

        /// <summary>
        /// Asks the server to open a session of this kind. Relay expects the reply to contain a
        /// string "session".
        /// </summary>
        public Dictionary<string, object> Open()
        {
            return Rpc(new Dictionary<string, object> {
                { "op", "open" },
                { "kind", kind }
            });
        }
    }

    sealed class ReadLoop
    {
        public RelayState state;
        public NetworkStream stream;

        /// <summary>
        /// Copies each socket read into its own exactly sized array before queueing it, because the
        /// buffer is reused. Reaching end of stream or any read error cancels stop, and that ends
        /// Relay's poll loop too.
        /// </summary>
        public async Task Run()
        {
            try
            {
                byte[] buffer = new byte[16384];
                while (!state.stop.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    byte[] data = new byte[read];
                    Buffer.BlockCopy(buffer, 0, data, 0, read);
                    state.queue.Enqueue(data);
                }
            }
            catch { }
            finally { state.stop.Cancel(); }
        }
    }

    /// <summary>
    /// Every transport operation (open, exchange, close) goes through this one POST to the
    /// "transport" service, without an Authorization header.
    /// </summary>
    static Dictionary<string, object> Rpc(Dictionary<string, object> d)
    {
        return Json().Deserialize<Dictionary<string, object>>(Request("transport", "POST", Encoding.UTF8.GetBytes(Json().Serialize(d)), null));
    }

    /// <summary>
    /// Control flow: open a session, start ReadLoop, then poll with exchange until the server
    /// reports closed or the client side stops. When the session id is known, the finally block
    /// always sends a best-effort close, even after an exception.
    /// </summary>
    static async Task Relay(TcpClient client, string kind)
    {
        RelayState state = new RelayState();
        state.kind = kind;
        state.session = null;
        state.queue = new ConcurrentQueue<byte[]>();
        state.stop = new CancellationTokenSource();
        Dictionary<string, object> response;
        try
        {
            ReadLoop reader = new ReadLoop();
            reader.state = state;
            response = await Task.Run(state.Open);
            state.session = (string)response["session"];
            // The stream is assigned only after the open succeeds. If the open fails, no read loop
            // is started and the catch logs the error.
            reader.stream = client.GetStream();
            Task readTask = Task.Run(reader.Run);
            while (!state.stop.IsCancellationRequested)
            {
                byte[] outgoing;
                // When the queue is empty, outgoing stays null and the exchange sends an empty
                // string. That turns this iteration into a pure poll for server-to-client data.
                state.queue.TryDequeue(out outgoing);
                ExchangeData data = new ExchangeData();
                data.reader = reader;
                data.state = state;
                data.data = outgoing;
                response = await Task.Run(data.Exchange);
                // Expects "data" to be base64; an empty string decodes to zero bytes.
                byte[] bytes = Convert.FromBase64String((string)response["data"]);
                if (bytes.Length > 0) await reader.stream.WriteAsync(bytes, 0, bytes.Length);
                if (Convert.ToBoolean(response["closed"])) break;
                // The wait happens only when nothing moved in either direction, so active traffic
                // keeps polling without delay. Idle sessions poll about three times a second.
                if (outgoing == null && bytes.Length == 0) await Task.Delay(350);
            }
            state.stop.Cancel();
            client.Close();
            await readTask;
        }
        catch (Exception e) { Log(e); }
        finally
        {
            state.stop.Cancel();
            client.Close();
            if (state.session != null)
            {
                try
                {
                    Rpc(new Dictionary<string, object> {
                        { "op", "close" },
                        { "session", state.session }
                    });
                }
                catch { }
            }
        }
    }

    sealed class ExchangeData
    {
        public ReadLoop reader;
        public RelayState state;
        public byte[] data;

        /// <summary>
        /// Base64-encodes one queued chunk or sends "" for a poll. The reply must carry "data" and
        /// "closed".
        /// </summary>
        public Dictionary<string, object> Exchange()
        {
            return Rpc(new Dictionary<string, object> {
                { "op", "exchange" },
                { "session", state.session },
                { "data", data == null ? "" : Convert.ToBase64String(data) }
            });
        }
    }

    static async Task Listen(int port, string kind)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(16);
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            client.NoDelay = true;
            // The relay task is not awaited, so each connection runs on its own. Its exceptions
            // are logged inside Relay.
            var _ = Relay(client, kind);
        }
    }

    static async Task Http(TcpClient c, int port)
    {
        try
        {
            c.ReceiveTimeout = c.SendTimeout = 10000;
            NetworkStream s = c.GetStream();
            MemoryStream head = new MemoryStream();
            int tail = 0;
            // Reads the header one byte at a time so that no body bytes are consumed early. tail
            // keeps the last four bytes (older bits shift out), and it equals 0x0d0a0d0a exactly
            // when the bytes CR LF CR LF have arrived. Reading stops at 16384 bytes even if no
            // terminator was found.
            while (head.Length < 16384)
            {
                int value = s.ReadByte();
                if (value < 0) return;
                head.WriteByte((byte)value);
                tail = (tail << 8) | value;
                if (tail == 0x0d0a0d0a) break;
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) throw new IOException();
            string method = first[0];
            string path = first[1].Split('?')[0];
            string auth = null;
            int length = 0;
            // The request line contains no colon-separated key here, so it is skipped. A
            // non-numeric Content-Length throws from int.Parse and is logged.
            foreach (string line in lines)
            {
                int at = line.IndexOf(':');
                if (at < 0) continue;
                string key = line.Substring(0, at).Trim();
                string value = line.Substring(at + 1).Trim();
                if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value);
                if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) auth = value;
                // Chunked bodies are refused outright, so the connection closes without any reply.
                if (key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) throw new IOException();
            }
            // Route table: a GET of the news path is allowed only on the HTTP port (18083, or
            // 19083 in test mode). POST /v1/game maps to "games" and POST /v1/login maps to
            // "games-login". Any other combination gives null and a 400.
            string service = (port == 18083 || port == 19083) && method == "GET" && path == "/api/messenger-community-news.php" ? "news" : method == "POST" && path == "/v1/game" ? "games" : method == "POST" && path == "/v1/login" ? "games-login" : null;
            if (service == null || length < 0 || length > 65536)
            {
                await Reply(s, 400, "{\"error\":\"route\"}");
                return;
            }
            byte[] body = new byte[length];
            int completed = 0;
            // Loops because ReadAsync may return fewer bytes than requested. A zero-length read
            // before the body is complete counts as a truncated request.
            while (completed < length)
            {
                int received = await s.ReadAsync(body, completed, length - completed);
                if (received == 0) throw new IOException();
                completed += received;
            }
            try
            {
                string response = await Task.Run(() => Request(service, method, body, auth));
                await Reply(s, 200, response);
            }
            catch (WebException e)
            {
                // A null Response means no HTTP answer was received (timeout, DNS or connection
                // failure), so a fixed 503 is returned. Otherwise the upstream status and body are
                // relayed unchanged.
                if (e.Response == null) { await Reply(s, 503, "{\"error\":\"Serveur indisponible\"}"); return; }
                using (StreamReader r = new StreamReader(e.Response.GetResponseStream()))
                {
                    await Reply(s, (int)((HttpWebResponse)e.Response).StatusCode, r.ReadToEnd());
                }
            }
        }
        catch (Exception e) { Log(e); }
        finally { if (c != null) c.Dispose(); }
    }

    static async Task Reply(NetworkStream s, int code, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        // The reason phrase is always "Response" whatever the code. Content-Length counts UTF-8
        // bytes, not characters.
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " Response\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
        await s.WriteAsync(head, 0, head.Length);
        await s.WriteAsync(body, 0, body.Length);
    }

    static async Task ListenHttp(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(16);
        while (true) { TcpClient c = await listener.AcceptTcpClientAsync(); var _ = Http(c, port); }
    }

    static void Log(Exception e)
    {
        // Records only the UTC timestamp and the exception type name. Any failure, for example a
        // missing LorbeVan folder, is swallowed.
        try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan", "public-transport.log"), DateTime.UtcNow.ToString("o") + " " + e.GetType().Name + Environment.NewLine); } catch { }
    }

    static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 48;
        ServicePointManager.Expect100Continue = false;
        // "--test" shifts all three ports and the mutex name by 1000, so a test instance can run
        // beside the normal one.
        int adjust = args.Length > 0 && args[0] == "--test" ? 1000 : 0;
        bool owner;
        using (Mutex instance = new Mutex(true, @"Local\LorbeVanPublicTransport" + adjust, out owner))
        {
            if (!owner) return;
            // The listeners loop forever, so WaitAll returns only through an exception, such as a
            // port already in use. In that case the process exits with code 1.
            try { Task.WaitAll(Listen(1863 + adjust, "NS"), Listen(1864 + adjust, "SB"), ListenHttp(18083 + adjust)); }
            catch (Exception e) { Log(e); Environment.ExitCode = 1; }
        }
    }
}
