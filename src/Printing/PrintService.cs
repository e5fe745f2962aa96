using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;

namespace NorlaZa.Borne.Printing;

/// <summary>
/// DNP photo printing through the standard Windows printing path: the photo is drawn to fill the paper chosen
/// in the driver, or the settings copied from Hot Folder Print.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PrintService
{
    // "Essai personnalisé" sizes, created on demand for long panoramas (15x35 on 6x14, 15x50 on 6x20).
    public static readonly string[] CustomPanoramaPapers = ["Essai personnalisé 6x14 (15x35)", "Essai personnalisé 6x20 (15x50)"];
    public const string CopiedSettingsPaper = "Réglages copiés de Hot Folder Print";
    public const string CustomPaperPrefix = "Essai personnalisé ";

    public static IReadOnlyList<string> GetPrinters()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(p => p).ToList();
        }
        catch (Exception ex)
        {
            Log.Error("Liste des imprimantes impossible", ex);
            return Array.Empty<string>();
        }
    }

    public static IReadOnlyList<string> GetPaperNames(string printer)
    {
        if (string.IsNullOrWhiteSpace(printer))
            return Array.Empty<string>();
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            if (!settings.IsValid)
                return Array.Empty<string>();
            return settings.PaperSizes.Cast<PaperSize>().Select(p => p.PaperName).Distinct().ToList();
        }
        catch (Exception ex)
        {
            Log.Error($"Formats papier de {printer} illisibles", ex);
            return Array.Empty<string>();
        }
    }

    public static string? GuessPhotoPrinter() => GetPrinters().FirstOrDefault(p =>
        p.Contains("DNP", StringComparison.OrdinalIgnoreCase)
        || p.Contains("DS620", StringComparison.OrdinalIgnoreCase)
        || p.Contains("DS-RX1", StringComparison.OrdinalIgnoreCase)
        || p.Contains("RX1", StringComparison.OrdinalIgnoreCase)
        || p.Contains("QW410", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prints an image. When <paramref name="devMode"/> holds the copied settings of Hot Folder Print, the driver
    /// uses exactly that DevMode and the image is rotated to match the driver's orientation; otherwise the chosen
    /// paper name is looked for and the page orientation follows the image.
    /// </summary>
    public static void Print(string imagePath, string printer, string? paperName, int copies, byte[]? devMode = null)
    {
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException("Aucune imprimante choisie (espace opérateur).");
        if (copies < 1)
            return;
        // The image is loaded from bytes, so the composite file is not kept locked while printing.
        using var image = Compositor.LoadImage(File.ReadAllBytes(imagePath));
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printer;
        if (!doc.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Imprimante « {printer} » introuvable.");
        doc.DocumentName = "Boothéo";
        doc.OriginAtMargins = false;
        // Without this the default controller shows a progress dialog; a kiosk has nobody to
        // dismiss it.
        doc.PrintController = new StandardPrintController(); // silent: no print dialog waits for an operator

        if (devMode is not null)
        {
            // The HGLOBAL is freed right after both SetHdevmode calls, which copy the settings
            // into the managed objects.
            var hDevMode = DevModeCapture.ToHGlobal(devMode);
            try
            {
                // Both are set because drivers differ in whether they read the paper format from
                // printer settings or from page settings.
                doc.PrinterSettings.SetHdevmode(hDevMode); // printer + default page: whichever API the driver reports the DNP format through
                doc.DefaultPageSettings.SetHdevmode(hDevMode);
            }
            finally { DevModeCapture.Free(hDevMode); }
        }
        else
        {
            var chosen = FindPaper(doc.PrinterSettings, paperName);
            if (chosen != null)
                doc.DefaultPageSettings.PaperSize = chosen;
        }
        // Zero margins only request borderless printing; the hard margins are still offset in
        // PrintPage.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        var dims = doc.DefaultPageSettings.PaperSize;
        var paperIsLandscape = dims.Width > dims.Height;
        var imageIsLandscape = image.Width > image.Height;
        // With the chosen paper the orientation is free, so it is flipped to match the image. With
        // copied settings it is fixed, so the image is rotated instead.
        if (devMode is null)
            doc.DefaultPageSettings.Landscape = paperIsLandscape != imageIsLandscape;
        else if ((doc.DefaultPageSettings.Landscape ? !paperIsLandscape : paperIsLandscape) != imageIsLandscape)
            image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone); // the driver's orientation disagrees with composite+paper
        var printed = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            var bounds = e.PageBounds; // the physical sheet, in hundredths of an inch
            // Shifting by the hard margins places the drawing on the whole physical sheet rather
            // than the printable area, so the photo bleeds to the edges.
            var physical = new System.Drawing.RectangleF(-e.PageSettings!.HardMarginX, -e.PageSettings.HardMarginY, bounds.Width, bounds.Height);
            // The source rectangle is a crop of the image matching the sheet's aspect ratio, so
            // the page is filled without distortion.
            var source = Compositor.CoverSource(image.Width, image.Height, (int)Math.Round(physical.Width), (int)Math.Round(physical.Height));
            g.DrawImage(image, physical, source, System.Drawing.GraphicsUnit.Pixel);
            // Each copy is printed as one more page of the same document, so the spooler gets a
            // single job.
            e.HasMorePages = ++printed < copies;
        };
        doc.Print();
        Log.Info($"Impression envoyée : {Path.GetFileName(imagePath)} × {copies} sur {printer} ({dims.PaperName}, {dims.Width / 100.0:0.##} × {dims.Height / 100.0:0.##} po).");
    }

    private static PaperSize? FindPaper(PrinterSettings settings, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // a custom test size, created on demand (6 in wide, 14 or 20 in long)
        if (name.StartsWith(CustomPaperPrefix, StringComparison.Ordinal))
        {
            // Only 6x20 is detected; any other custom name falls back to 6x14, at 600 × 1400
            // hundredths of an inch.
            var height = name.Contains("6x20") ? 2000 : 1400; // hundredths of an inch, paper long side
            return new PaperSize(name.Contains("6x20") ? "6x20" : "6x14", 600, height) { RawKind = (int)PaperKind.Custom }; // width 600 (6 in)
        }
        var sizes = settings.PaperSizes.Cast<PaperSize>().ToList();
        return sizes.FirstOrDefault(p => string.Equals(p.PaperName, name, StringComparison.OrdinalIgnoreCase)) // exact: "10x15" must not take "10x15.5cm (W)"
            ?? sizes.FirstOrDefault(p => p.PaperName.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Printer state from the Windows print queue, including printer-side alarms that only the
    /// driver/monitor reports (ruban vide, maintenance, clapet…).</summary>
    [SupportedOSPlatform("windows")]
    public static string GetStatus(string? printer)
    {
        if (string.IsNullOrWhiteSpace(printer))
            return "Aucune imprimante choisie";
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            using var queue = server.GetPrintQueue(printer);
            // Refresh re-reads the queue so that status flags set by the driver since the queue
            // was opened are included.
            queue.Refresh();
            var alerts = new List<string>();
            if (queue.IsOffline)
                alerts.Add("hors ligne / débranchée");
            if (queue.IsNotAvailable)
                alerts.Add("indisponible");
            if (queue.IsOutOfPaper)
                alerts.Add("plus de papier");
            if (queue.IsPaperJammed)
                alerts.Add("bourrage papier");
            if (queue.HasPaperProblem)
                alerts.Add("problème de papier ou de ruban");
            if (queue.IsDoorOpened)
                alerts.Add("capot ouvert");
            if (queue.IsInError)
                alerts.Add("en erreur");
            if (queue.IsPaused)
                alerts.Add("en pause");
            var jobs = queue.NumberOfJobs;
            var state = alerts.Count == 0 ? "Prête" : string.Join(", ", alerts);
            return jobs > 0 ? $"{state} – {jobs} impression(s) en file" : state;
        }
        catch (Exception ex)
        {
            // Unknown or inaccessible queues come back as text rather than an exception, so the
            // caller can show the message as is.
            return "État inconnu (" + ex.Message + ")";
        }
    }
}
