/*
 * Configures the operator window's two extra print outputs, "Bande" (strips) and "Pano"
 * (panoramas), along with the payment and remote-management settings. Each output has a printer
 * combo whose MainPrinterLabel entry means "follow the main printer", plus a paper combo, a
 * hot-folder box and a status text, all reached through Secondary(prefix). LoadSecondaryPrinters
 * fills these controls from the saved outputs, and ReadSortie turns them back into
 * SortieImpression values. PrintConfigFromUi builds an unsaved BorneConfig that PrintRouting turns
 * into a route for status lines and test prints. Driver settings captured for Pano live in
 * _capturedDevMode and _capturedInfo until ReadSortie picks them up.
 */
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Printing;
using NorlaZa.Borne.Remote;
using MessageBox = System.Windows.MessageBox;
using System.IO.Ports;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>
    /// Fills both outputs from saved settings, then refreshes status and printer info once
    /// everything is in place.
    /// </summary>
    private void LoadSecondaryPrinters()
    {
        // Setting ItemsSource and SelectedItem below raises OnSecondaryPrinterChanged, which
        // returns early while this flag is set. The finally block clears the flag even if loading
        // throws.
        _loadingSecondary = true;
        try
        {
            // MainPrinterLabel comes first, so an output with no saved printer shows the "use main
            // printer" choice.
            var printers = new List<string> { MainPrinterLabel };
            printers.AddRange(PrintService.GetPrinters());
            foreach (var sortie in new[] { "Bande", "Pano" })
            {
                var (combo, _, hotFolder, _, _) = Secondary(sortie);
                var saved = SavedSortie(sortie);
                combo.ItemsSource = printers;
                // A saved printer that is no longer installed finds no match and falls back to
                // MainPrinterLabel.
                combo.SelectedItem = printers.FirstOrDefault(p => p == saved.Imprimante) ?? MainPrinterLabel;
                hotFolder.Text = saved.DossierChaud ?? "";
                if (sortie == "Pano")
                {
                    PanoRotate.IsChecked = saved.PivoterVertical;
                    PanoHotFolderApp.Text = saved.LogicielHotFolder ?? "";
                    // Restoring the captured driver settings into the fields lets ReadSortie write
                    // them back on the next save instead of nulling them.
                    _capturedDevMode = saved.ReglagesCopies;
                    _capturedInfo = saved.ReglagesCopiesInfo;
                    PanoCaptureStatus.Text = _capturedDevMode is null ? "" : $"  ✓ Réglages copiés : {_capturedInfo}";
                }
                // Papers are loaded after the printer is selected because LoadSecondaryPapers
                // reads the combo's SelectedItem.
                LoadSecondaryPapers(sortie, saved.FormatPapier);
            }
        }
        finally { _loadingSecondary = false; }
        RefreshSecondaryStatus();
        UpdatePrinterInfo();
    }

    /// <summary>
    /// Builds the paper list for the printer an output really uses, which is the main printer when
    /// its combo is empty or on MainPrinterLabel. Entry 0 is always a placeholder label meaning
    /// "leave the paper to the default". Pano also gets the copied-settings entry and the custom
    /// panorama sizes.
    /// </summary>
    private void LoadSecondaryPapers(string prefix, string? selected)
    {
        var (combo, paperCombo, _, _, _) = Secondary(prefix);
        var printer = combo.SelectedItem as string;
        if (printer is null || printer == MainPrinterLabel)
        {
            printer = PrinterCombo.SelectedItem as string;
        }
        var printerPapers = PrintService.GetPaperNames(printer);
        // This is tested on the combo rather than on printer, because printer has already been
        // replaced by the main printer's name.
        var usesMainPaper = (combo.SelectedItem as string) is null or MainPrinterLabel;
        var papers = new List<string>
        {
            prefix == "Bande"
                ? usesMainPaper
                    ? "(format bandelettes de l'imprimante principale)"
                    : "(réglages enregistrés dans l'imprimante — conseillé)"
                : "(réglage par défaut du pilote)"
        };
        papers.AddRange(printerPapers);
        if (prefix == "Pano")
        {
            papers.Add(PrintService.CopiedSettingsPaper);
            papers.AddRange(PrintService.CustomPanoramaPapers);
        }
        paperCombo.ItemsSource = papers;
        // Selection order: the exact requested value if listed; for Pano, the first driver paper
        // containing "6x8" or "8x6" (case-insensitive); otherwise the placeholder. Example: Pano
        // with selected null and driver papers ["4x6", "6x8"] ends on "6x8".
        paperCombo.SelectedItem = papers.FirstOrDefault(p => p == selected)
            ?? (prefix == "Pano"
                ? printerPapers.FirstOrDefault(p => p.Contains("6x8", StringComparison.OrdinalIgnoreCase) || p.Contains("8x6", StringComparison.OrdinalIgnoreCase))
                : null)
            ?? papers[0];
    }

    /// <summary>
    /// Printer info is updated even while loading. The paper list is rebuilt with null so a paper
    /// chosen for the previous printer is not carried over. Any sender other than BandePrinterCombo
    /// is treated as Pano.
    /// </summary>
    private void OnSecondaryPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePrinterInfo();
        if (_loading || _loadingSecondary)
        {
            return;
        }
        var prefix = sender == BandePrinterCombo ? "Bande" : "Pano";
        LoadSecondaryPapers(prefix, null);
        RefreshSecondaryStatus();
    }

    /// <summary>
    /// A secondary output that follows the main printer shows empty info, so the main printer's
    /// description is not repeated.
    /// </summary>
    private void UpdatePrinterInfo()
    {
        PrinterInfo.Text = PrinterQueues.Describe(PrinterCombo.SelectedItem as string);
        foreach (var prefix in new[] { "Bande", "Pano" })
        {
            var printer = Secondary(prefix).Printer.SelectedItem as string;
            var text = printer is null || printer == MainPrinterLabel ? "" : PrinterQueues.Describe(printer);
            (prefix == "Bande" ? BandePrinterInfo : PanoPrinterInfo).Text = text;
        }
    }

    /// <summary>
    /// Maps a button tag to a real queue name. An unknown tag, a null selection or MainPrinterLabel
    /// all resolve to the main printer, which can itself be null.
    /// </summary>
    private string? PrinterFor(string tag) => (tag switch
    {
        "Bande" => BandePrinterCombo.SelectedItem as string,
        "Pano" => PanoPrinterCombo.SelectedItem as string,
        _ => PrinterCombo.SelectedItem as string
    }) is string printer && printer != MainPrinterLabel
        ? printer
        : PrinterCombo.SelectedItem as string;

    /// <summary>
    /// Whether the preferences dialog succeeds or fails, all paper lists are reloaded afterwards.
    /// Each output passes its current paper through PaperValue so that choice stays selected if it
    /// is still offered.
    /// </summary>
    private async void OnPrinterPreferences(object sender, RoutedEventArgs e)
    {
        var tag = (string)((Button)sender).Tag;
        var printer = PrinterFor(tag);
        if (printer is null)
        {
            return;
        }
        try
        {
            await PrinterQueues.OpenPreferencesAsync(this, printer);
        }
        catch (Exception exception)
        {
            Log.Error("Options d'impression impossibles à ouvrir", exception);
            MessageBox.Show(this, exception.Message, "Espace opérateur");
        }
        LoadPapers();
        foreach (var sortie in new[] { "Bande", "Pano" })
        {
            LoadSecondaryPapers(sortie, PaperValue(Secondary(sortie).Paper));
        }
        RefreshSecondaryStatus();
    }

    /// <summary>
    /// Creates a virtual queue named after the main printer, makes it the strip output, then opens
    /// its preferences so the operator can pick the 2-inch cut.
    /// </summary>
    private async void OnCreateStripPrinter(object sender, RoutedEventArgs e)
    {
        if (PrinterCombo.SelectedItem is not string source || string.IsNullOrWhiteSpace(source))
        {
            VirtualPrinterResult.Text = "Choisissez d'abord l'imprimante principale.";
            return;
        }
        var name = $"{source} - bandelettes 5x15";
        VirtualPrinterResult.Text = "Création… acceptez la demande d'autorisation de Windows.";
        var error = await PrinterQueues.CreateVirtualAsync(this, source, name);
        if (error is not null)
        {
            VirtualPrinterResult.Text = $"Création impossible : {error}.";
            return;
        }
        LoadPrinters(source);
        // Secondary combos are reloaded so the new queue is in their list before it is selected on
        // the next line.
        LoadSecondaryPrinters();
        BandePrinterCombo.SelectedItem = name;
        VirtualPrinterResult.Text = $"« {name} » est prête. Dans la fenêtre qui s'ouvre, choisissez la coupe 2 pouces (ou le format « (6x4)x2 »), puis OK.";
        try
        {
            await PrinterQueues.OpenPreferencesAsync(this, name);
        }
        catch (Exception exception)
        {
            Log.Error("Options d'impression impossibles à ouvrir", exception);
            VirtualPrinterResult.Text = $"« {name} » est prête, mais ses options d'impression n'ont pas pu s'ouvrir : {exception.Message}";
            return;
        }
        // After the preferences are closed, the strip papers are rebuilt with no requested value,
        // so the default choice applies to the newly configured queue.
        LoadSecondaryPapers("Bande", null);
        RefreshSecondaryStatus();
        VirtualPrinterResult.Text = $"« {name} » réglée. Faites une impression test.";
    }

    /// <summary>
    /// Turns one output's controls into a SortieImpression. MainPrinterLabel becomes a null
    /// printer, and a blank hot folder becomes null; otherwise it is trimmed. The rotation, copied
    /// settings and hot-folder program are set only for Pano and are null for Bande.
    /// </summary>
    private SortieImpression ReadSortie(string prefix)
    {
        var (combo, paperCombo, hotFolder, _, _) = Secondary(prefix);
        var printer = combo.SelectedItem as string;
        return new SortieImpression
        {
            Imprimante = printer is null || printer == MainPrinterLabel ? null : printer,
            FormatPapier = PaperValue(paperCombo),
            DossierChaud = string.IsNullOrWhiteSpace(hotFolder.Text) ? null : hotFolder.Text.Trim(),
            PivoterVertical = prefix == "Pano" && PanoRotate.IsChecked == true,
            ReglagesCopies = prefix == "Pano" ? _capturedDevMode : null,
            LogicielHotFolder = prefix == "Pano" && !string.IsNullOrWhiteSpace(PanoHotFolderApp.Text) ? PanoHotFolderApp.Text.Trim() : null,
            ReglagesCopiesInfo = prefix == "Pano" ? _capturedInfo : null
        };
    }

    /// <summary>
    /// Builds a config holding only the print fields from the current controls. It is used to
    /// compute routes before anything is saved.
    /// </summary>
    private BorneConfig PrintConfigFromUi() => new()
    {
        Imprimante = PrinterCombo.SelectedItem as string,
        FormatPapier = PaperValue(PaperCombo),
        FormatPapierBandelette = PaperValue(StripPaperCombo),
        ImpressionBandelette = ReadSortie("Bande"),
        ImpressionPanoramique = ReadSortie("Pano")
    };

    /// <summary>
    /// Writes both outputs into an existing config object, replacing its previous values.
    /// </summary>
    private void SaveSecondaryPrinters(BorneConfig cfg)
    {
        cfg.ImpressionBandelette = ReadSortie("Bande");
        cfg.ImpressionPanoramique = ReadSortie("Pano");
    }

    /// <summary>
    /// Computes each output's route from the unsaved controls. Hot-folder routes show the folder
    /// description and flag a missing directory; printer routes show the printer's status instead.
    /// </summary>
    private void RefreshSecondaryStatus()
    {
        var current = PrintConfigFromUi();
        foreach (var (prefix, type) in new[] { ("Bande", "bandelette"), ("Pano", "panoramique") })
        {
            var route = PrintRouting.For(current, type);
            var (_, _, _, status, _) = Secondary(prefix);
            status.Text = route.HotFolder is not null
                ? $"→ {route.Describe}" + (Directory.Exists(route.HotFolder) ? "" : " (dossier introuvable)")
                : $"→ {route.Describe} : {PrintService.GetStatus(route.Printer)}";
            // A panorama sent to a printer with a non-long paper gets a warning listing every
            // panoramic template that PrintRouting.IsLongPanorama flags. Templates are reloaded
            // from storage on each refresh.
            if (type == "panoramique" && route.HotFolder is null && !PrintRouting.IsLongPaper(route.Paper))
            {
                var templates = TemplateConfig.LoadAll().Where(t => t.Panoramique && PrintRouting.IsLongPanorama(t))
                    .Select(t => t.Nom).ToList();
                if (templates.Count > 0)
                {
                    status.Text += $"\n⚠ {string.Join(", ", templates)} : choisissez un format 6x14 / 6x20, l'« Essai personnalisé » ou le dossier Hot Folder.";
                }
            }
        }
    }

    /// <summary>
    /// Waits up to 60 seconds for a job on the Pano printer (or the main printer) and keeps its
    /// DEVMODE as Base64. The button is disabled during the wait and re-enabled in finally on every
    /// path.
    /// </summary>
    private async void OnCaptureHotFolderSettings(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var printer = PanoPrinterCombo.SelectedItem as string;
        if (printer is null or MainPrinterLabel)
        {
            printer = PrinterCombo.SelectedItem as string;
        }
        if (string.IsNullOrWhiteSpace(printer))
        {
            PanoCaptureStatus.Text = "  Choisissez d'abord l'imprimante.";
            return;
        }
        button.IsEnabled = false;
        PanoCaptureStatus.Text = "  En attente… imprimez MAINTENANT un panoramique avec Hot Folder Print (60 s).";
        try
        {
            var captured = await DevModeCapture.WaitForJobAsync(printer, TimeSpan.FromSeconds(60));
            if (captured is null)
            {
                PanoCaptureStatus.Text = "  Aucune impression vue en 60 s. Recommencez, Hot Folder Print ouvert sur la même imprimante.";
                return;
            }
            _capturedDevMode = Convert.ToBase64String(captured.DevMode);
            _capturedInfo = captured.Describe;
            Log.Info($"Réglages d'impression copiés depuis « {captured.Document} » ({captured.Datatype}) : {captured.Describe}, {captured.DevMode.Length} octets.");
            // Clearing the hot folder and choosing the copied-settings paper makes the route go
            // straight to the printer using the captured settings.
            PanoHotFolder.Text = "";
            LoadSecondaryPapers("Pano", PrintService.CopiedSettingsPaper);
            PanoCaptureStatus.Text = $"  ✓ Réglages copiés : {captured.Describe}. Le dossier Hot Folder a été vidé : faites une « Impression test » (sans Hot Folder), puis Enregistrer.";
            RefreshSecondaryStatus();
        }
        catch (Exception exception)
        {
            Log.Error("Copie des réglages Hot Folder impossible", exception);
            PanoCaptureStatus.Text = $"  Copie impossible : {exception.Message}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// If no program is found, the existing path is kept and only the status message changes.
    /// </summary>
    private void OnDetectHotFolderApp(object sender, RoutedEventArgs e)
    {
        var found = PrintRouting.FindHotFolderApp();
        PanoHotFolderApp.Text = found ?? PanoHotFolderApp.Text;
        PanoCaptureStatus.Text = found is null
            ? "  Hot Folder Print introuvable dans Program Files : utilisez « Parcourir… »."
            : "  Hot Folder Print trouvé.";
    }

    private void OnPickHotFolderApp(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Programme DNP Hot Folder Print",
            Filter = "Programme (*.exe)|*.exe"
        };
        if (dialog.ShowDialog(this) == true)
        {
            PanoHotFolderApp.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// The button Tag picks the output. The dialog starts in the current folder only when that
    /// folder exists.
    /// </summary>
    private void OnPickHotFolder(object sender, RoutedEventArgs e)
    {
        var prefix = (string)((Button)sender).Tag;
        var (_, _, hotFolder, _, _) = Secondary(prefix);
        var dialog = new OpenFolderDialog { Title = "Dossier surveillé par DNP Hot Folder Print" };
        if (Directory.Exists(hotFolder.Text))
        {
            dialog.InitialDirectory = hotFolder.Text;
        }
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        hotFolder.Text = dialog.FolderName;
        RefreshSecondaryStatus();
    }

    /// <summary>
    /// Test-prints with the unsaved settings. The template chosen is the one of this type with the
    /// largest long-side to short-side ratio; Math.Max(1, …) keeps a zero side from dividing by
    /// zero. Example: 600x1800 (ratio 3.0) wins over 1200x1800 (1.5).
    /// </summary>
    private async void OnTestSecondaryPrint(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var output = (string)button.Tag;
        var type = output == "Bande" ? "bandelette" : "panoramique";
        var ui = Secondary(output);
        var route = PrintRouting.For(PrintConfigFromUi(), type);
        if (!route.Usable)
        {
            ui.TestResult.Text = "Choisissez une imprimante ou un dossier d'impression.";
            return;
        }
        var templates = TemplateConfig.LoadAll().Where(t => t.TypeTirage == type).ToList();
        var template = templates.OrderByDescending(t => (double)Math.Max(t.Largeur, t.Hauteur) / Math.Max(1, Math.Min(t.Largeur, t.Hauteur))).FirstOrDefault() ?? TestTemplate(type);
        // A route can reject a template, for example a size it cannot print, and the reason is
        // then shown instead of printing.
        var refusal = route.Refusal(template);
        if (refusal is not null)
        {
            ui.TestResult.Text = $"« {template.Nom} » : {refusal}.";
            return;
        }
        button.IsEnabled = false;
        ui.TestResult.Text = "Préparation de l'impression test…";
        // The event name and date are read on the UI thread before the background work starts.
        var eventName = _event.Nom;
        var eventDate = _event.Date;
        try
        {
            await Task.Run(() =>
            {
                // One simulated 1800x1200 photo is rendered for each slot, each numbered "TEST i".
                var photos = Enumerable.Range(1, template.Photos.Count)
                    .Select(i => Camera.SimulatedCamera.Render(1800, 1200, i * 3.1, $"TEST {i}")).ToList();
                // A timestamp in the file name keeps repeated tests from overwriting each other
                // under Paths.Root/tests.
                var file = Path.Combine(Paths.Root, "tests", $"test_{type}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                Imaging.Compositor.Compose(template, photos, false, file, null, null, "bas_droite", eventName, eventDate);
                PrintRouting.Send(route, file);
            });
            ui.TestResult.Text = $"Envoyée ({template.Nom}) → {route.Describe}.";
        }
        catch (Exception exception)
        {
            Log.Error($"Impression test {type} impossible", exception);
            ui.TestResult.Text = $"Échec : {exception.Message}";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a fallback template with three slots. Strip: 600x1800 with 540x530 slots at Y = 30,
    /// 590 and 1150 (560 apart). Panorama: 2400x1800 with 760x1540 slots at X = 30, 820 and 1610
    /// (790 apart).
    /// </summary>
    private static TemplateConfig TestTemplate(string type)
    {
        var template = type == "bandelette"
            ? new TemplateConfig { Nom = "Test bandelette", Largeur = 600, Hauteur = 1800, Bandelette = true }
            : new TemplateConfig { Nom = "Test panoramique 15x20", Largeur = 2400, Hauteur = 1800, Panoramique = true };
        for (var i = 0; i < 3; i++)
        {
            if (type == "bandelette")
            {
                template.Photos.Add(new PhotoSlot { X = 30, Y = 30 + i * 560, Largeur = 540, Hauteur = 530 });
            }
            else
            {
                template.Photos.Add(new PhotoSlot { X = 30 + i * 790, Y = 30, Largeur = 760, Hauteur = 1540 });
            }
        }
        return template;
    }
    /// <summary>
    /// Copies payment and remote settings into the controls. Prices are stored in cents and shown
    /// with French formatting, so 250 becomes "2,50".
    /// </summary>
    private void LoadRemoteValues()
    {
        var pay = App.Config.Paiement;
        PaymentActive.IsChecked = pay.Actif;
        PaymentPriceBox.Text = (pay.PrixCentimes / 100.0).ToString("0.00", CultureInfo.GetCultureInfo("fr-FR"));
        PaymentPriceIaBox.Text = (pay.PrixIaCentimes / 100.0).ToString("0.00", CultureInfo.GetCultureInfo("fr-FR"));
        OptionIaCheck.IsChecked = App.Config.OptionIa;
        var terminals = new List<Choice>
        {
            new("Simulation (tests, aucun encaissement)", "simulation"),
            new("Lecteur Nayax (bientôt)", "nayax")
        };
        PaymentTerminalCombo.ItemsSource = terminals;
        // A saved terminal value that is neither listed choice shows as "simulation".
        PaymentTerminalCombo.SelectedValue = terminals.Any(t => (string)t.Value == pay.Terminal) ? pay.Terminal : "simulation";
        // Ports are sorted by length and then by name, so COM2 comes before COM10. A saved port
        // that is no longer present is inserted at the top so it stays visible.
        var ports = SerialPort.GetPortNames().OrderBy(n => n.Length).ThenBy(n => n).ToList();
        if (!ports.Contains(pay.PortCom))
        {
            ports.Insert(0, pay.PortCom);
        }
        PaymentPortCombo.ItemsSource = ports;
        PaymentPortCombo.Text = pay.PortCom;
        // Test mode comes from the owning MainWindow, not from the config; it shows false when
        // there is no such owner.
        PaymentTestMode.IsChecked = (Owner as MainWindow)?.PaymentTestMode ?? false;
        var distance = App.Config.Distance;
        RemoteActive.IsChecked = distance.Actif;
        RemotePreview.IsChecked = distance.EnvoyerApercu;
        RemoteUrl.Text = distance.Url ?? "https://dashboard.kiosk-remote.example/";
        // The pairing code box starts empty on every load.
        RemoteCode.Text = "";
        ShowRustDeskInfo();
        RefreshRemoteStatus();
    }

    /// <summary>
    /// Shows one of three states: not paired, paired but disabled, or active with an online or
    /// offline indicator.
    /// </summary>
    private void RefreshRemoteStatus()
    {
        var distance = App.Config.Distance;
        var agent = App.Remote;
        if (!distance.Paired)
        {
            RemoteStatus.Text = "Non connectée au tableau de bord";
            RemoteStatus.Foreground = Warning;
            RemoteDetail.Text = "";
            return;
        }
        if (!distance.Actif)
        {
            RemoteStatus.Text = $"Connectée en tant que « {distance.NomDistant} », gestion à distance désactivée";
            RemoteStatus.Foreground = Warning;
            RemoteDetail.Text = "";
            return;
        }
        var online = agent?.Online == true;
        RemoteStatus.Text = online ? $"En ligne · « {distance.NomDistant} »" : $"Hors ligne · « {distance.NomDistant} »";
        RemoteStatus.Foreground = online ? Ok : Warning;
        // With a last-contact time, the detail shows that time plus any error. Without one, it
        // shows only the error, or nothing.
        RemoteDetail.Text = agent?.LastContact is { } last
            ? $"Dernier contact : {last:HH:mm:ss}" + (agent.LastError.Length > 0 ? " · " + agent.LastError : "")
            : agent?.LastError ?? "";
    }

    /// <summary>
    /// Returns false before changing anything if either price fails to parse. Otherwise it writes
    /// the values straight into App.Config.
    /// </summary>
    private bool SaveRemoteValues()
    {
        if (!TryParsePrice(PaymentPriceBox.Text, out var price)
            || !TryParsePrice(PaymentPriceIaBox.Text, out var priceIa))
        {
            MessageBox.Show(this, "Tarif invalide (entre 0,10 € et 500 €).", "Paiement");
            return false;
        }
        var pay = App.Config.Paiement;
        pay.Actif = PaymentActive.IsChecked == true;
        // Euros are converted to rounded cents, so 2.5 becomes 250.
        pay.PrixCentimes = (int)Math.Round(price * 100);
        pay.PrixIaCentimes = (int)Math.Round(priceIa * 100);
        App.Config.OptionIa = OptionIaCheck.IsChecked == true;
        // Only "nayax" or "simulation" can be stored.
        pay.Terminal = (PaymentTerminalCombo.SelectedValue as string) == "nayax" ? "nayax" : "simulation";
        var port = (PaymentPortCombo.Text ?? "").Trim().ToUpperInvariant();
        // The port is trimmed and upper-cased, then accepted only as COM plus 1–3 digits, so "
        // com3 " becomes "COM3". Anything else silently keeps the previous port.
        if (System.Text.RegularExpressions.Regex.IsMatch(port, @"^COM\d{1,3}$"))
        {
            pay.PortCom = port;
        }
        if (Owner is MainWindow main)
        {
            main.PaymentTestMode = PaymentTestMode.IsChecked == true;
            if (main.PaymentTestMode)
            {
                Log.Warn("Paiement : mode test activé par l'opérateur.");
            }
        }
        var distance = App.Config.Distance;
        distance.Actif = RemoteActive.IsChecked == true;
        distance.EnvoyerApercu = RemotePreview.IsChecked == true;
        // A blank URL keeps the previously stored address.
        if (RemoteUrl.Text.Trim().Length > 0)
        {
            distance.Url = RemoteUrl.Text.Trim();
        }
        return true;
    }
}
