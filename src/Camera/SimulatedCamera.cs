/*
 * Stands in for a real camera in demo mode, drawing every live-view frame and every capture from
 * scratch as a JPEG with GDI+. A stopwatch started at construction drives the animation, so
 * successive frames differ. Starting and stopping live view and Dispose do nothing, and the
 * battery always reports 100. The font name is looked up once and cached for all renders.
 */
namespace NorlaZa.Borne.Camera;

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

/// <summary>
/// Appareil factice pour le mode démo : animation du viseur et photo de
/// test générées avec GDI+.
/// </summary>
public sealed class SimulatedCamera : ICameraDevice
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _shot;

    public string Description => "Appareil de démonstration";

    public void StartLiveView() { }

    public void StopLiveView() { }

    public byte[] GetLiveViewFrame()
    {
        // The 40 ms pause caps a polling loop at about 25 frames per second, before rendering time
        // is added.
        Thread.Sleep(40);
        return Render(960, 640, _clock.Elapsed.TotalSeconds, "APERÇU – MODE DÉMO", 80);
    }

    public byte[] Capture()
    {
        Thread.Sleep(400);
        // The counter is incremented before rendering, so the first photo is labelled number 1.
        _shot++;
        return Render(3000, 2000, _clock.Elapsed.TotalSeconds, $"PHOTO DE DÉMO N° {_shot}", 92);
    }

    public int? GetBatteryLevel() => 100;

    public void Dispose() { }

    /// <summary>
    /// Lazy runs FindFont only on first use, and its default mode also runs it only once across
    /// threads.
    /// </summary>
    private static readonly Lazy<string> FontName = new(FindFont);

    public static byte[] Render(int width, int height, double t, string label = "", long quality = 85)
    {
        using var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            // Fond dégradé turquoise.
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                       new Rectangle(0, 0, width, height),
                       Color.FromArgb(255, 31, 181, 174), Color.FromArgb(255, 13, 59, 58), 35f))
                g.FillRectangle(brush, 0, 0, width, height);

            // Cercles flottants.
            Color[] colors =
            [
                Color.FromArgb(150, 246, 196, 83),
                Color.FromArgb(120, 255, 255, 255),
                Color.FromArgb(140, 240, 120, 110),
                Color.FromArgb(110, 120, 220, 210),
            ];
            for (var i = 0; i < 9; i++)
            {
                // Each circle gets its own speed (0.35 + 0.07·i) and phase offset (1.7·i): for i =
                // 2 at t = 10 s, s = 10 × 0.49 + 3.4 = 8.3.
                var s = t * (0.35 + i * 0.07) + i * 1.7;
                // i % 3 cycles the radius through 8%, 11% and 14% of the height.
                var r = height * (0.08 + 0.03 * (i % 3));
                // The centre sweeps up to 42% of the width either side of the middle. Subtracting
                // r turns it into the top-left corner that FillEllipse expects.
                var cx = (float)(width * (0.5 + 0.42 * Math.Sin(s)) - r);
                var cy = (float)(height * (0.5 + 0.38 * Math.Cos(s * 1.3)) - r);
                using var brush = new SolidBrush(colors[i % colors.Length]);
                g.FillEllipse(brush, cx, cy, (float)(2 * r), (float)(2 * r));
            }

            // Smiley doré.
            var d = height * 0.34f;
            // The face diameter is 34% of the height, centred: on a 960×640 frame, d = 217.6 and
            // the top-left corner is (371.2, 211.2).
            var x = width / 2f - d / 2;
            var y = height / 2f - d / 2;
            using (var bodyBrush = new SolidBrush(Color.FromArgb(255, 252, 214, 90)))
                g.FillEllipse(bodyBrush, x, y, d, d);
            using (var eyeBrush = new SolidBrush(Color.FromArgb(255, 40, 40, 40)))
            {
                g.FillEllipse(eyeBrush, x + d * 0.28f, y + d * 0.30f, d * 0.12f, d * 0.16f);
                g.FillEllipse(eyeBrush, x + d * 0.60f, y + d * 0.30f, d * 0.12f, d * 0.16f);
            }
            // GDI+ measures angles clockwise from the x axis, so a 140° sweep starting at 20°
            // traces the lower curve that forms the mouth.
            using (var pen = new Pen(Color.FromArgb(255, 40, 40, 40), d * 0.05f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                g.DrawArc(pen, x + d * 0.22f, y + d * 0.30f, d * 0.56f, d * 0.50f, 20, 140);

            // Étiquette.
            var fontSize = height * 0.055f;
            // The size is set in pixels at 5.5% of the height, so 35.2 px on the 640-high preview
            // and 110 px on the 2000-high photo.
            using var font = new Font(PickFont(), fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            using (var textBrush = new SolidBrush(Color.White))
            {
                var size = g.MeasureString(label, font);
                // The label is centred horizontally, with its vertical middle at 88% of the
                // height.
                g.DrawString(label, font, textBrush, (width - size.Width) / 2f, height * 0.88f - size.Height / 2);

                var now = DateTime.Now.ToString("HH:mm:ss");
                g.DrawString(now, font, textBrush, width * 0.03f, height * 0.04f);
            }
        }

        using var ms = new MemoryStream();
        // First throws if no JPEG encoder is registered on the system.
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        // The caller picks the quality: 80 for preview frames, 92 for captures, 85 by default.
        ep.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        bmp.Save(ms, codec, ep);
        return ms.ToArray();
    }

    private static string PickFont() => FontName.Value;

    private static string FindFont()
    {
        using var fonts = new System.Drawing.Text.InstalledFontCollection();
        // The first installed name wins, in the order Segoe UI then Arial; the generic sans-serif
        // family is the fallback.
        foreach (var name in new[] { "Segoe UI", "Arial" })
            if (fonts.Families.Any(f => f.Name == name)) return name;
        return FontFamily.GenericSansSerif.Name;
    }
}
