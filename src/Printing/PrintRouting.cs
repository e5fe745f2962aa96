using System.Diagnostics;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;

namespace NorlaZa.Borne.Printing;

/// <summary>
/// A resolved print destination: either the OS printing path (driver + paper name) or a hot folder watched by
/// DNP Hot Folder Print (where the copies, the paper format and the one-cut option are the DNP software's own
/// settings). Resolution order: template hot folder, then the borne's printing settings for the template's print type.
/// </summary>
public sealed record PrintRoute(string Type, string? Printer, string? Paper, string? HotFolder,
    bool RotateVertical = false, byte[]? DevMode = null, string? HotFolderApp = null)
{
    /// <summary>
    /// A route is usable with either a hot folder or a printer name; a hot folder wins in Send even
    /// when a printer is also set.
    /// </summary>
    public bool Usable => !string.IsNullOrWhiteSpace(HotFolder) || !string.IsNullOrWhiteSpace(Printer);

    /// <summary>Why the route cannot print (or null when it can). Single source of truth for the home-screen
    /// guard and for the print routine.</summary>
    public string? Refusal(TemplateConfig t)
    {
        if (!Usable)
            return "aucune imprimante choisie";
        // Copied settings only work through the driver path, so the paper label alone is not
        // enough; a missing or undecodable DevMode refuses the print.
        if (HotFolder is null && Paper == PrintService.CopiedSettingsPaper && DevMode is null)
            return "les réglages de Hot Folder Print n'ont pas encore été copiés (Imprimante → Tirages panoramiques)";
        // Only driver routes are checked for long paper: a hot folder leaves the format to the
        // printer software, so no paper name applies.
        if (t.Panoramique && HotFolder is null && PrintRouting.IsLongPanorama(t) && !PrintRouting.IsLongPaper(Paper))
            return "un 15x35 / 15x50 ne tient pas sur ce format papier : choisissez un format 6x14 / 6x20 du pilote, l'« Essai personnalisé », ou le dossier de DNP Hot Folder Print (Imprimante → Tirages panoramiques)";
        return null;
    }

    public string Describe =>
        string.IsNullOrWhiteSpace(HotFolder)
            ? $"{(Printer ?? "aucune imprimante")}{(string.IsNullOrWhiteSpace(Paper) ? "" : $" ({Paper})")}"
            : $"dossier d'impression {HotFolder}";
}

public static class PrintRouting
{
    public static PrintRoute For(BorneConfig cfg, TemplateConfig template)
    {
        var route = For(cfg, template.TypeTirage);
        // Le dossier d'impression du modèle (Modèles → Rendu photo et impression) prime sur les routes borne-wide.
        var hot = template.DossierHotFolder;
        // The template's folder keeps the borne route's type, printer and paper, but takes the
        // panorama launcher executable whatever the print type.
        return !string.IsNullOrWhiteSpace(hot)
            ? route with { HotFolder = hot.Trim(), HotFolderApp = cfg.ImpressionPanoramique.LogicielHotFolder }
            : route;
    }

    /// <summary>Panorama long (plus grand côté &gt; 1.5 × plus petit + 1), tel un 15x35 ou un 15x50.</summary>
    public static bool IsLongPanorama(TemplateConfig t) => Math.Max(t.Largeur, t.Hauteur) > 1.5 * Math.Max(1, Math.Min(t.Largeur, t.Hauteur)) + 1;

    /// <summary>Le format papier accepte un long panorama : essai personnalisé, réglages copiés, ou un nom
    /// 6x14 / 6x20 / 15x35 / 15x50.</summary>
    public static bool IsLongPaper(string? paper) =>
        !string.IsNullOrWhiteSpace(paper)
        && (paper.StartsWith(PrintService.CustomPaperPrefix, StringComparison.Ordinal)
            || paper == PrintService.CopiedSettingsPaper
            || System.Text.RegularExpressions.Regex.IsMatch(paper, @"6\s*[x×]\s*(14|20)\b|\b(14|20)\s*[x×]\s*6\b|15\s*[x×]\s*(35|50)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));

    /// <summary>Printing settings of the borne for a print type.</summary>
    public static PrintRoute For(BorneConfig cfg, string type)
    {
        // Modèle bandelette : routage propre (bac bandelette, format bandelette).
        if (type == "bandelette")
        {
            var s = cfg.ImpressionBandelette;
            // A dedicated strip printer brings its own paper; without one the borne printer is
            // used with the strip paper, falling back to the borne paper.
            var printer = !string.IsNullOrWhiteSpace(s.Imprimante) ? s.Imprimante : cfg.Imprimante;
            var paperBand = !string.IsNullOrWhiteSpace(s.Imprimante) ? s.FormatPapier : cfg.FormatPapierBandelette ?? cfg.FormatPapier;
            return new PrintRoute(type, printer, paperBand, Clean(s.DossierChaud));
        }

        if (type == "panoramique")
        {
            var s = cfg.ImpressionPanoramique;
            byte[]? devMode = null;
            // A corrupt base64 value leaves DevMode null rather than failing routing; Refusal then
            // reports the settings as not copied.
            if (s.FormatPapier == PrintService.CopiedSettingsPaper && !string.IsNullOrWhiteSpace(s.ReglagesCopies))
                try { devMode = Convert.FromBase64String(s.ReglagesCopies); } catch (FormatException) { devMode = null; }
            return new PrintRoute(type,
                string.IsNullOrWhiteSpace(s.Imprimante) ? cfg.Imprimante : s.Imprimante,
                s.FormatPapier, Clean(s.DossierChaud), s.PivoterVertical, devMode, s.LogicielHotFolder);
        }

        // Tirages standard et photomaton : l'imprimante/le papier de la borne (onglet Impression).
        return new PrintRoute("standard", cfg.Imprimante, cfg.FormatPapier, null);
    }

    /// <summary>
    /// Blank folders become null so that Send's HotFolder pattern test and Describe agree on "no
    /// folder".
    /// </summary>
    private static string? Clean(string? folder) => string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();

    /// <summary>Deposits the composite where Hot Folder Print expects its jobs; copies, paper cut and format
    /// are the DNP software's. Without a hot folder, prints through the PC driver.</summary>
    public static void Send(PrintRoute route, string compositePath, int copies = 1)
    {
        // Zero or negative copies print nothing, and the print file is not even prepared.
        if (copies < 1)
            return;
        var file = Compositor.PreparePrintFile(compositePath, route.Type == "bandelette");
        if (route.HotFolder is { } folder)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException($"Dossier d'impression introuvable : {folder}");
            EnsureHotFolderAppRunning(route.HotFolderApp);
            // The base name is taken before rotation so the "_vertical" suffix never reaches the
            // deposited file names.
            var baseName = Path.GetFileNameWithoutExtension(file);
            if (route.RotateVertical)
                file = RotatedCopy(file);
            for (var i = 1; i <= copies; i++)
            {
                // The millisecond timestamp plus the copy index keeps names distinct across jobs,
                // so an earlier job still in the folder is not overwritten.
                var dest = Path.Combine(folder, $"{baseName}_{DateTime.Now:HHmmssfff}_{i}.jpg");
                var temp = dest + ".part";
                // Writing to a ".part" name and then renaming means the watcher only sees complete
                // JPEG files, never a half-copied one.
                File.Copy(file, temp, true);
                File.Move(temp, dest, true);
            }
            Log.Info($"Impression déposée : {Path.GetFileName(file)} × {copies} dans {folder}.");
        }
        else
            PrintService.Print(file, route.Printer!, route.Paper, copies, route.DevMode);
    }

    /// <summary>The hot folder app polls its folder only while it runs; on a tablet nobody watches it, so the
    /// station launches it itself. Skip when it already runs or when no executable is configured.</summary>
    public static void EnsureHotFolderAppRunning(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            return;
        // The check matches by executable name, so any running process with that name counts as
        // the app being up.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0)
            return;
        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe), WindowStyle = ProcessWindowStyle.Minimized });
            Log.Info("DNP Hot Folder Print lancé automatiquement.");
            // Gives the freshly started app time to begin watching before files land in its
            // folder; this blocks the calling thread for 4 s.
            Thread.Sleep(4000);
        }
        catch (Exception ex)
        {
            Log.Warn("Lancement de Hot Folder Print impossible : " + ex.Message);
        }
    }

    public static string? FindHotFolderApp()
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                continue;
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(dir);
                // Only folders whose name contains DNP or Hot are searched in depth, which limits
                // the recursive scan of Program Files.
                if (name.Contains("DNP", StringComparison.OrdinalIgnoreCase) || name.Contains("Hot", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var exe = Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories)
                            .FirstOrDefault(f => Path.GetFileName(f).Contains("hot", StringComparison.OrdinalIgnoreCase)
                                && !Path.GetFileName(f).Contains("unins", StringComparison.OrdinalIgnoreCase));
                        if (exe is not null)
                            return exe;
                    }
                    catch (UnauthorizedAccessException) { /* ignored */ }
                }
            }
        }
        return null;
    }

    /// <summary>Copy of a landscape composite rotated 90° (portrait composites are returned as they are).</summary>
    private static string RotatedCopy(string file)
    {
        using var source = System.Drawing.Image.FromFile(file);
        // Portrait or square images come back as the same path, so the caller must not delete the
        // returned file assuming it is a copy.
        if (source.Height >= source.Width)
            return file;
        var dest = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file) + "_vertical.jpg");
        using var rotated = new System.Drawing.Bitmap(source);
        rotated.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
        // Sets a 300 dpi tag on the saved file; the pixel data is unchanged.
        rotated.SetResolution(300, 300);
        Compositor.SaveJpeg(rotated, dest, 95L);
        return dest;
    }
}
