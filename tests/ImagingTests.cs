using System.Drawing;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;

namespace NorlaZa.Borne.Tests;

public sealed class ImagingTests
{
    /// <summary>
    /// Encodes a solid-colour JPEG; other test classes use it as well.
    /// </summary>
    internal static byte[] Jpeg(int w, int h, Color c)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp)) g.Clear(c);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    private static TemplateConfig TwoSlots() => new()
    {
        Largeur = 1200, Hauteur = 800, CouleurFond = "#103060",
        Photos = { new PhotoSlot { X = 50, Y = 50, Largeur = 500, Hauteur = 400 }, new PhotoSlot { X = 650, Y = 50, Largeur = 500, Hauteur = 400 } },
        Textes = { new TemplateText { Texte = "{evenement}", X = 200, Y = 550, Largeur = 800, Couleur = "#FFFFFF" } },
    };

    /// <summary>
    /// Neither photo has a slot's 5:4 shape, so Compose must fit them. The tests sample only slot
    /// centres, (300,250) and (900,250).
    /// </summary>
    private static readonly byte[][] Photos = [Jpeg(900, 400, Color.FromArgb(220, 40, 40)), Jpeg(300, 600, Color.FromArgb(40, 60, 220))];

    private static int Distance(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

    [Fact]
    public void TwoSlotTemplateComposesEachPhotoInItsSlot()
    {
        var file = Path.Combine(Path.GetTempPath(), $"montage-{Guid.NewGuid():N}.jpg");
        try
        {
            Compositor.Compose(TwoSlots(), Photos, false, file, PhotoFilter.Couleur, "code 1234", "bas_droite", "Mariage", null);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(file)[..2]);
            using var bmp = new Bitmap(file);
            Assert.Equal((1200, 800), (bmp.Width, bmp.Height));
            Assert.InRange(Distance(bmp.GetPixel(300, 250), Color.FromArgb(220, 40, 40)), 0, 30);
            Assert.InRange(Distance(bmp.GetPixel(900, 250), Color.FromArgb(40, 60, 220)), 0, 30);
            // (20,780) lies outside both slots, so it must show the #103060 background.
            Assert.InRange(Distance(bmp.GetPixel(20, 780), Color.FromArgb(0x10, 0x30, 0x60)), 0, 30);
            // Le texte et le code discret sont posés sur le fond.
            Assert.Contains(Enumerable.Range(200, 800), x => Distance(bmp.GetPixel(x, 590), Color.FromArgb(0x10, 0x30, 0x60)) > 200);
            // The bottom-right strip, x = 900 to 1189 at y = 780, is where the code is drawn for
            // "bas_droite".
            Assert.Contains(Enumerable.Range(900, 290), x => Distance(bmp.GetPixel(x, 780), Color.FromArgb(0x10, 0x30, 0x60)) > 200);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task EachOfferedFilterRendersItsVariantAsFiltersSays()
    {
        // ById maps every id, even "inconnu", onto a member of All. After Distinct, the offered
        // list is exactly All.
        var offered = new FiltresConfig().Proposes.Concat(["sepia", "inconnu"]).Select(PhotoFilter.ById).Distinct().ToList();
        Assert.Equal(PhotoFilter.All, offered);
        var variants = new FilterVariants { Composite = "", Offered = offered, Current = "couleur" };
        foreach (var f in offered)
        {
            var file = variants.Files[f.Id] = Path.Combine(Path.GetTempPath(), $"filtre-{Guid.NewGuid():N}_{f.Id}.jpg");
            // The variants are composed in parallel, one task per filter.
            variants.Ready[f.Id] = Task.Run(() => { Compositor.Compose(TwoSlots(), Photos, true, file, f, null, "bas_droite", "", null); return true; });
        }
        await Task.WhenAll(variants.Ready.Values);
        foreach (var f in offered)
        {
            // The red photo's colour as one BGRA pixel, run through the same filter to get the
            // expected result.
            var expected = new byte[] { 40, 40, 220, 255 };
            Filters.Apply(expected, 1, 1, 4, 4, f);
            using (var bmp = new Bitmap(variants.Files[f.Id]))
            {
                Assert.InRange(Distance(bmp.GetPixel(300, 250), Color.FromArgb(expected[2], expected[1], expected[0])), 0, 30);
                Assert.InRange(Distance(bmp.GetPixel(20, 780), Color.FromArgb(0x10, 0x30, 0x60)), 0, 30);
            }
            File.Delete(variants.Files[f.Id]);
        }
    }
}
