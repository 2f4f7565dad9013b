using System.IO;
using Xunit;

public class NewsTests
{
    [Fact]
    public void NewsFetchesTheListThroughTheBridgeAndLogsWhenItIsDown()
    {
        string home = Programs.TempDir(), dir = Path.Combine(home, "LorbeVan", "Community-News");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "config.json"), File.ReadAllText(Programs.Bin("LorbeVanCommunityNews", "config.json")).Replace(":18083/", ":19083/"));
        string news = Programs.Bin("LorbeVanCommunityNews", "LorbeVanCommunityNews.exe");
        using (var transport = Programs.Start(Programs.Bin("LorbeVanTransport", "LorbeVanTransport.exe"), "--test", home))
        using (var reader = Programs.Start(news, "", home))
        {
            try
            {
                TransportTests.Connect(19083).Close();
                string log = Path.Combine(dir, "last-refresh.log");
                Assert.True(Ui.Pump(() => File.Exists(log), 20));
                Assert.EndsWith(" items=3", File.ReadAllText(log));
                Assert.False(File.Exists(Path.Combine(dir, "last-error.log")));
            }
            finally { reader.Kill(); transport.Kill(); }
        }
        using (var reader = Programs.Start(news, "", home))
        {
            try { Assert.True(Ui.Pump(() => File.Exists(Path.Combine(dir, "last-error.log")), 20)); }
            finally { reader.Kill(); }
        }
    }
}
