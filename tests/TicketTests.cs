/*
 * Checks tickets end to end. A generated sheet of two is parsed and its QR and bar code SVGs are
 * redrawn as pixels and decoded with ZXing. Redemption is then tried with lower case, a second
 * use, AZERTY-typed input and an unknown code. A corrupt tickets.json must make generation throw
 * and leave the file unchanged. Each test gets its own DataFolder, and the shared "data"
 * collection keeps these tests from running in parallel.
 */
using System.Text.RegularExpressions;
using NorlaZa.Borne.Core;
using ZXing;
using ZXing.Common;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class TicketTests : IDisposable
{
    private readonly DataFolder _data = new();
    public void Dispose() => _data.Dispose();

    /// <summary>Reads an SVG path of unit rectangles back as an image, scaled, and decodes it.</summary>
    private static string Decode(Match svg, int scale)
    {
        int w = int.Parse(svg.Groups["w"].Value), h = int.Parse(svg.Groups["h"].Value);
        // The image starts all white (255) at the scaled size, and each rectangle is then painted
        // black (0).
        var pixels = Enumerable.Repeat((byte)255, w * h * scale * scale).ToArray();
        foreach (Match r in Regex.Matches(svg.Groups["d"].Value, @"M(\d+) (\d+)h(\d+)v(\d+)"))
        {
            int x0 = int.Parse(r.Groups[1].Value), y0 = int.Parse(r.Groups[2].Value);
            // Each unit cell becomes a scale-by-scale block with a row stride of w*scale: M2 3h1v2
            // at scale 4 fills x 8..11 and y 12..19.
            for (int y = y0 * scale; y < (y0 + int.Parse(r.Groups[4].Value)) * scale; y++)
                for (int x = x0 * scale; x < (x0 + int.Parse(r.Groups[3].Value)) * scale; x++)
                    pixels[y * w * scale + x] = 0;
        }
        // Gray8 reads one byte per pixel, which matches the array laid out above.
        var image = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(pixels, w * scale, h * scale, RGBLuminanceSource.BitmapFormat.Gray8)));
        // A drawn code is clean and square: PURE_BARCODE reads it as such, without hunting for finder patterns.
        return new MultiFormatReader().decode(image, new Dictionary<DecodeHintType, object> { [DecodeHintType.PURE_BARCODE] = true }).Text;
    }

    [Fact]
    public void SheetCodesDecodeBack_AndAScannedTicketIsAcceptedOnce()
    {
        var html = File.ReadAllText(Tickets.Generate(2, "photo", "Gala"));
        var codes = Tickets.All().Select(t => t.Code).ToList();
        Assert.Equal(2, codes.Count);
        // Captures each svg's kind (qr or bc), its viewBox width and height, and the first d
        // attribute after it, which Decode parses.
        var svgs = Regex.Matches(html, "<svg class=\"(?<k>qr|bc)\"[^>]*viewBox=\"0 0 (?<w>\\d+) (?<h>\\d+)\".*?d=\"(?<d>[^\"]*)\"");
        // The QR is upscaled by 4 and the bar code by 2, and both must decode to the first
        // ticket's code.
        Assert.Equal(codes[0], Decode(svgs.First(m => m.Groups["k"].Value == "qr"), 4));
        Assert.Equal(codes[0], Decode(svgs.First(m => m.Groups["k"].Value == "bc"), 2));

        // The lower-cased code is still Valide, so the lookup ignores case for this code.
        Assert.Equal(TicketCheck.Valide, Tickets.Redeem(codes[0].ToLowerInvariant(), out var ticket));
        Assert.Equal(codes[0], ticket!.Code);
        Assert.Equal(TicketCheck.DejaUtilise, Tickets.Redeem(codes[0], out _));

        // A tickets.json with one malformed entry makes a new batch fail, and the printed tickets stay.
        var file = Path.Combine(Paths.Root, "tickets.json");
        // Drops the closing bracket and appends an entry whose Code is a number, so the file must
        // end in ].
        File.WriteAllText(file, File.ReadAllText(file).TrimEnd().TrimEnd(']') + ",{\"Code\":5}]");
        var kept = File.ReadAllText(file);
        Assert.ThrowsAny<Exception>(() => Tickets.Generate(1, "photo", "Gala"));
        Assert.Equal(kept, File.ReadAllText(file));
    }

    [Fact]
    public void CodeTypedThroughAnAzertyKeyboardIsStillFound()
    {
        Tickets.Generate(1, "ia", "Gala");
        var code = Tickets.All()[0].Code;
        // Maps characters to what the same keys give on an AZERTY layout: A and Q and Z and W are
        // swapped, M becomes ?, and digits 2 to 9 become the unshifted top row. Other characters
        // pass through.
        var azerty = new Dictionary<char, char> { ['A'] = 'Q', ['Q'] = 'A', ['Z'] = 'W', ['W'] = 'Z', ['M'] = '?', ['2'] = 'é', ['3'] = '"', ['4'] = '\'', ['5'] = '(', ['6'] = '-', ['7'] = 'è', ['8'] = '_', ['9'] = 'ç' };
        var scanned = new string(code.Select(c => azerty.GetValueOrDefault(c, c)).ToArray());

        Assert.Equal(TicketCheck.Valide, Tickets.Redeem(scanned, out var ticket));
        Assert.Equal((code, "ia"), (ticket!.Code, ticket.Type));
        // A code that matches no ticket is reported as Inconnu.
        Assert.Equal(TicketCheck.Inconnu, Tickets.Redeem("BASXXXXXXXX", out _));
    }
}
