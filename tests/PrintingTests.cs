/*
 * Tests print routing for a composed session: one test composes a strip template, sends it to a
 * hot folder and checks the files, copies and sheet size; the other checks the refusal text a
 * route gives.
 */
using System.Drawing;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Printing;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class PrintingTests
{
    [Fact]
    public void HotFolderTemplateGetsThePrintFileWithTheCopiesAsked()
    {
        using var data = new DataFolder();
        var hot = Directory.CreateDirectory(Path.Combine(data.Root, "chaud")).FullName;
        // The configured folder ends in a space, yet the files are looked for in hot itself, so
        // sending has to reach that folder from the padded value.
        var template = new TemplateConfig { Largeur = 600, Hauteur = 1800, Bandelette = true, DossierHotFolder = hot + " ",
            Photos = { new PhotoSlot { X = 30, Y = 30, Largeur = 540, Hauteur = 400 } } };
        var composite = Path.Combine(data.Root, "seance.jpg");
        Compositor.Compose(template, [ImagingTests.Jpeg(300, 200, Color.Red)], false, composite, null, null, "bas_droite", "", null);

        var route = PrintRouting.For(new BorneConfig { Imprimante = "DNP DS620" }, template);
        Assert.Null(route.Refusal(template));
        PrintRouting.Send(route, composite, 3);

        var files = Directory.GetFiles(hot);
        Assert.Equal(3, files.Length);
        // One file per copy asked, each named from the composite's base name, _impression_, nine
        // digits and a copy index from 1 to 3.
        Assert.All(files, f => Assert.Matches(@"seance_impression_\d{9}_[123]\.jpg$", f));
        // Une bandelette part en double, côte à côte, sur la feuille.
        using var sheet = new Bitmap(files[0]);
        // A 600×1800 strip placed twice side by side gives a 1200×1800 sheet.
        Assert.Equal((1200, 1800), (sheet.Width, sheet.Height));
    }

    [Fact]
    public void RouteRefusesAPaperItCannotPrintWithItsReason()
    {
        var panorama = new TemplateConfig { Largeur = 1800, Hauteur = 600, Panoramique = true };
        var cfg = new BorneConfig { Imprimante = "DNP DS620", FormatPapier = "10x15" };
        Assert.Contains("ne tient pas sur ce format papier", PrintRouting.For(cfg, panorama).Refusal(panorama));
        // Giving the panoramic print its own paper format lifts the refusal while the main format
        // stays 10x15.
        cfg.ImpressionPanoramique.FormatPapier = "6x20 (15x50)";
        Assert.Null(PrintRouting.For(cfg, panorama).Refusal(panorama));
        Assert.Equal("aucune imprimante choisie", PrintRouting.For(new BorneConfig(), "standard").Refusal(panorama));
    }
}
