using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class UpdateNoticeTests
{
    [Fact]
    public void RenderPreviewWritesTheNoticeAtItsSize()
    {
        string image = Path.Combine(Programs.TempDir(), "notice.png");
        Assert.Equal(0, Programs.Run(Programs.Bin("LorbeVanUpdates", "LorbeVanUpdates.exe"), "--render-preview \"" + image + "\""));
        using (var notice = new UpdateNotice("0.2.3-beta"))
        using (var bitmap = new Bitmap(image))
            Assert.Equal(notice.Size, bitmap.Size);
    }

    // The stand-in's feed announces 0.2.3-beta.
    [Fact]
    public void NoticeShowsANewerFeedVersionOnceADay()
    {
        string dir = Programs.TempDir();
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Programs.Bin("LorbeVanUpdates", "x")))) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        string exe = Path.Combine(dir, "LorbeVanUpdates.exe"), state = Path.Combine(dir, "update-notice-state.json");
        File.WriteAllText(Path.Combine(dir, "distribution.json"), "{\"product\":\"LorbeVan Messenger\",\"version\":\"0.2.2-beta\"}");
        using (var notice = Programs.Start(exe, ""))
        {
            try { Assert.True(Ui.Pump(() => Ui.Window("jour LorbeVan") != "", 30)); }
            finally { notice.Kill(); }
        }
        var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(state));
        Assert.Equal("0.2.3-beta", saved["version"]);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), saved["day"]);

        Assert.Equal(0, Programs.Run(exe, "", null, 30));

        File.Delete(state);
        File.WriteAllText(Path.Combine(dir, "distribution.json"), "{\"product\":\"LorbeVan Messenger\",\"version\":\"0.2.3-beta\"}");
        Assert.Equal(0, Programs.Run(exe, "", null, 30));
        Assert.False(File.Exists(state));
    }

    [Fact]
    public void FeedAndVersionRules()
    {
        Assert.Equal(new Version(0, 2, 3), UpdateCheck.Parse("0.2.3-beta"));
        foreach (string bad in new[] { null, "0.2.3", "0.2-beta", "0.2.3-beta1", "123456.0.0-beta", "v0.2.3-beta" })
            Assert.Throws<FormatException>(() => UpdateCheck.Parse(bad));
        const string feed = "{{\"product\":\"{0}\",\"channel\":\"{1}\",\"protocol\":{2},\"version\":\"{3}\"}}";
        Assert.Equal("0.10.0-beta", UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "beta", 1, "0.10.0-beta"), "0.9.9-beta"));
        Assert.Null(UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "beta", 1, "0.2.2-beta"), "0.2.2-beta"));
        Assert.Null(UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "beta", 1, "0.2.1-beta"), "0.2.2-beta"));
        Assert.Throws<FormatException>(() => UpdateCheck.Newer(string.Format(feed, "Other Messenger", "beta", 1, "0.3.0-beta"), "0.2.2-beta"));
        Assert.Throws<FormatException>(() => UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "stable", 1, "0.3.0-beta"), "0.2.2-beta"));
        Assert.Throws<FormatException>(() => UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "beta", 2, "0.3.0-beta"), "0.2.2-beta"));
        Assert.Throws<FormatException>(() => UpdateCheck.Newer(string.Format(feed, "LorbeVan Messenger", "beta", 1, "0.3.0"), "0.2.2-beta"));
    }
}
