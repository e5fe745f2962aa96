using System.Drawing;
using System.Drawing.Imaging;
using NorlaZa.Borne.Media;

namespace NorlaZa.Borne.Tests;

public sealed class GifTests
{
    [Fact]
    public void ThreeFramesReadBackWithTheirSizeAndColours()
    {
        const int w = 40, h = 30;
        var colours = new[] { (r: 255, g: 0, b: 0), (r: 0, g: 200, b: 0), (r: 0, g: 0, b: 255) };
        var frames = colours.Select(c =>
        {
            var f = new byte[w * h * 4];
            // Pixels are in BGRA order, so blue is written first.
            for (int i = 0; i < w * h; i++) { f[i * 4] = (byte)c.b; f[i * 4 + 1] = (byte)c.g; f[i * 4 + 2] = (byte)c.r; f[i * 4 + 3] = 255; }
            return f;
        }).ToList();
        var path = Path.Combine(Path.GetTempPath(), $"gif-{Guid.NewGuid():N}.gif");
        try
        {
            GifEncoder.Write(path, frames, w, h, 200);
            var bytes = File.ReadAllBytes(path);
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(bytes, 0, 6));
            // In a GIF, the logical screen width and height are little-endian 16-bit values at
            // bytes 6 and 8.
            Assert.Equal(w, BitConverter.ToUInt16(bytes, 6));
            Assert.Equal(h, BitConverter.ToUInt16(bytes, 8));
            // The file is written through a .tmp file that must be gone once Write returns.
            Assert.False(File.Exists(path + ".tmp"));

            using var gif = Image.FromFile(path);
            Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
            for (int i = 0; i < 3; i++)
            {
                gif.SelectActiveFrame(FrameDimension.Time, i);
                using var bmp = new Bitmap(gif);
                var px = bmp.GetPixel(w / 2, h / 2);
                // The tolerance allows for palette quantisation: the sum of channel differences
                // must stay within 60.
                Assert.InRange(Math.Abs(px.R - colours[i].r) + Math.Abs(px.G - colours[i].g) + Math.Abs(px.B - colours[i].b), 0, 60);
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void NoFrameIsRefused() =>
        Assert.Throws<ArgumentException>(() => GifEncoder.Write(Path.GetTempFileName(), new List<byte[]>(), 2, 2, 100));
}
