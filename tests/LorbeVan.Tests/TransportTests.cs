using System;
using System.IO;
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
                    while (received.Length < sent.Length) received.Write(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length));
                    Assert.Equal(sent, received.ToArray());
                }
                Assert.True(Ui.Pump(() => Closes() > closes, 15));
            }
            finally { transport.Kill(); }
        }
    }
}
