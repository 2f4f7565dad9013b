using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using LorbeVan.Winks;
using Xunit;

public class WinkControlTests
{
    // A three-frame movie: 200x200 stage, 12 frames per second, no tags but End.
    private static readonly byte[] Body = { 0x78, 0x00, 0x01, 0xF4, 0x00, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x0C, 0x03, 0x00, 0x00, 0x00 };

    private static byte[] Movie(bool compressed)
    {
        byte[] body = Body;
        if (compressed)
            using (var output = new MemoryStream())
            {
                output.WriteByte(0x78); output.WriteByte(0x9C);
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(Body, 0, Body.Length);
                body = output.ToArray();
            }
        return new byte[] { (byte)(compressed ? 'C' : 'F'), (byte)'W', (byte)'S', 6 }.Concat(BitConverter.GetBytes(8 + Body.Length)).Concat(body).ToArray();
    }

    [Fact]
    public void AMovieFileIsAcceptedWithTheFrameCountOfItsHeader()
    {
        string dir = Programs.TempDir();
        using (var control = new WinkControl())
        {
            IFlash flash = control;
            string assets = Path.Combine(Path.GetDirectoryName(typeof(WinkControl).Assembly.Location), "web", "assets");
            foreach (bool compressed in new[] { false, true })
            {
                string path = Path.Combine(dir, compressed ? "c.swf" : "f.swf");
                File.WriteAllBytes(path, Movie(compressed));
                DateTime before = DateTime.UtcNow.AddSeconds(-1);
                flash.Movie = path;
                Assert.Equal(1, flash.ReadyState);
                Assert.Equal(3, flash.TotalFrames);
                Assert.Equal(path, flash.Movie);
                Assert.Contains(Directory.GetFiles(assets, "*.swf"), file => File.GetLastWriteTimeUtc(file) >= before && File.ReadAllBytes(file).SequenceEqual(Movie(compressed)));
            }
        }
    }

    [Fact]
    public void RefusesWhatItCannotPlayOrDo()
    {
        string dir = Programs.TempDir();
        using (var control = new WinkControl())
        {
            IFlash flash = control;
            Assert.Throws<COMException>(() => flash.Movie = Path.Combine(dir, "absent.swf"));
            File.WriteAllText(Path.Combine(dir, "text.swf"), "not a movie at all");
            Assert.Throws<COMException>(() => flash.Movie = Path.Combine(dir, "text.swf"));
            Assert.Throws<COMException>(() => flash.Movie = "http://example.com/wink.swf");
            Assert.Throws<COMException>(() => flash.Movie = "https://127.0.0.1/wink.swf");
            Assert.Equal(0, flash.ReadyState);
            flash.AllowNetworking = "none";
            Assert.Throws<COMException>(() => flash.AllowNetworking = "all");
            Assert.Equal("none", flash.AllowNetworking);
            Assert.Throws<COMException>(() => flash.Zoom(2));
            Assert.Throws<COMException>(() => flash.DisableLocalSecurity());
            flash.SetVariable("greeting", "bonjour");
            Assert.Equal("bonjour", flash.GetVariable("greeting"));
            Assert.Equal("", flash.GetVariable("absent"));
        }
    }
}
