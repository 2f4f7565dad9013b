using System.Drawing;
using System.IO;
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
}
