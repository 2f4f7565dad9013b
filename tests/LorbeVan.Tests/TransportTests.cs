using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class TransportTests
{
    public static string ServerLog { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "server.log")); } }

    public static TcpClient Connect(int port)
    {
        for (int i = 0; i < 100; i++)
        {
            try { return new TcpClient("127.0.0.1", port); } catch (SocketException) { System.Threading.Thread.Sleep(200); }
        }
        throw new TimeoutException("port " + port);
    }

    private static int Closes() { return File.ReadAllLines(ServerLog).Count(line => line == "POST transport close"); }

    [Fact]
    public void RelaysBytesThroughATransportSessionAndClosesIt()
    {
        using (var transport = Programs.Start(Programs.Bin("LorbeVanTransport", "LorbeVanTransport.exe"), "--test", Programs.TempDir()))
        {
            try
            {
                int closes;
                using (var client = Connect(2863))
                {
                    closes = Closes();
                    byte[] sent = Encoding.ASCII.GetBytes("VER 1 MSNP12 CVR0\r\n");
                    client.GetStream().Write(sent, 0, sent.Length);
                    client.ReceiveTimeout = 15000;
                    var received = new MemoryStream();
                    byte[] buffer = new byte[256];
                    for (int read; received.Length < sent.Length && (read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0;) received.Write(buffer, 0, read);
                    Assert.Equal(sent, received.ToArray());
                }
                Assert.True(Ui.Pump(() => Closes() > closes, 15));
            }
            finally { transport.Kill(); }
        }
    }

    public static Tuple<int, string> Http(string method, string url, string body = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Proxy = null;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentType = "application/json";
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response) using (var reader = new StreamReader(response.GetResponseStream()))
            return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
    }

    [Fact]
    public void HttpBridgeServesNewsAndPassesServiceErrorsThrough()
    {
        using (var transport = Programs.Start(Programs.Bin("LorbeVanTransport", "LorbeVanTransport.exe"), "--test", Programs.TempDir()))
        {
            try
            {
                Connect(19083).Close();
                var news = Http("GET", "http://127.0.0.1:19083/api/messenger-community-news.php");
                Assert.Equal(200, news.Item1);
                var json = new System.Web.Script.Serialization.JavaScriptSerializer();
                string served = File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServerLog), "news.json"));
                Assert.Equal(json.Serialize(json.DeserializeObject(served)), json.Serialize(json.DeserializeObject(news.Item2)));
                Assert.Equal(400, Http("GET", "http://127.0.0.1:19083/api/other.php").Item1);
                Assert.Equal(400, Http("POST", "http://127.0.0.1:19083/api/messenger-community-news.php", "{}").Item1);
                var refused = Http("POST", "http://127.0.0.1:19083/v1/login", "{\"email\":\"a@lorbevan.example\",\"password\":\"\"}");
                Assert.Equal(401, refused.Item1);
                Assert.Contains("\"error\"", refused.Item2);
                var signedIn = Http("POST", "http://127.0.0.1:19083/v1/login", "{\"email\":\"a@lorbevan.example\",\"password\":\"x\"}");
                Assert.Equal(200, signedIn.Item1);
                Assert.Contains("\"token\"", signedIn.Item2);
            }
            finally { transport.Kill(); }
        }
    }
}
