/*
 * Gathers the station's live status for the dashboard, carries out its remote commands, and runs
 * three kiosk features on the main window: a filter choice on the result screen, a keyboard-style
 * barcode scanner that either starts a session or redeems a prepaid ticket, and the share buttons.
 * Dashboard calls that touch the window or settings go through Dispatcher.Invoke, while slower
 * work such as installing an event pack or reading printer and disk state stays on the caller's
 * thread. Filter variants live in _variants: StartFilterVariants fills it, the chip builders
 * redraw as each render finishes, PickResultFilterAsync swaps the chosen render in, and
 * CleanupFilterVariants deletes the files.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Payment;
using NorlaZa.Borne.Printing;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;
using NorlaZa.Borne.UI;
using NorlaZa.Borne.Updates;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace NorlaZa.Borne;

/// <summary>Tableau de bord : état et commandes du poste (page web locale, distante ou en local).</summary>
public partial class MainWindow
{
    /// <summary>Indicateurs en direct pour le bureau et la page web du tableau de bord.</summary>
    public Dictionary<string, object?> CollectStatus()
    {
        // Reloads the event configuration and builds a session store from it on every call, so the
        // event id, name and session counts reported below come from this fresh copy.
        var evt = EventConfig.Load();
        var store = new SessionStore(evt);
        var printerName = Cfg.Imprimante;
        // Printer status text is judged by its "Prête" prefix; any other wording counts as not
        // ready and raises an alert, but only while printing is enabled for the event.
        var printStatus = PrintService.GetStatus(printerName);
        var box = App.Share.Outbox;
        var alerts = new List<string>();

        if (_camera.State != CameraState.Ready)
            alerts.Add("Appareil photo : " + _camera.StatusText);
        // Only a known battery level at or below 20 raises an alert; a null level reports nothing.
        if (_camera.BatteryLevel is { } bat && bat <= 20)
            alerts.Add($"Batterie de l'appareil faible ({bat} %)");
        if (evt.Impression.Active && !printStatus.StartsWith("Prête", StringComparison.Ordinal))
            alerts.Add("Imprimante : " + printStatus);
        // The strip and panoramic outputs are checked only when printing is on, a printer is named
        // for them and no hot folder is set; an output that uses a hot folder is never queried
        // here.
        foreach (var (nom, sortie) in new[] { ("bandelettes", Cfg.ImpressionBandelette), ("panoramique", Cfg.ImpressionPanoramique) })
            if (evt.Impression.Active && !string.IsNullOrWhiteSpace(sortie.Imprimante) && string.IsNullOrWhiteSpace(sortie.DossierChaud))
            {
                var st = PrintService.GetStatus(sortie.Imprimante);
                if (!st.StartsWith("Prête", StringComparison.Ordinal))
                    alerts.Add("Imprimante " + nom + " : " + st);
            }
        // Every failed send adds one combined alert giving the count, not one alert per message.
        if (box.Failed > 0) alerts.Add($"{box.Failed} envoi(s) en échec");
        // The terminal fields, test mode and idle state are read on the display thread; only that
        // tuple crosses threads.
        var (terminalName, isSim, terminalReady, testMode, idle) = Dispatcher.Invoke(
            () => (Terminal.Name, Terminal is SimulatedTerminal, Terminal.Ready, PaymentTestMode, IsIdle));
        // With payment on, a simulated terminal gives one of two alerts depending on test mode,
        // and the check on the next condition requires a real terminal, so at most one payment
        // alert is ever added.
        if (Cfg.Paiement.Actif && isSim)
            alerts.Add(testMode
                ? "Paiement en MODE TEST : bouton « Simuler » visible, séances non encaissées"
                : "Paiement activé sans lecteur réel : séances bloquées (« paiement indisponible »)");
        if (Cfg.Paiement.Actif && !terminalReady && !isSim)
            alerts.Add("Lecteur de paiement indisponible");
        // The two AI checks are exclusive: a missing key is reported first and hides the
        // reachability alert.
        if (Cfg.OptionIa && !AiService.Configured)
            alerts.Add("Option IA activée mais clé fal.ai manquante");
        else if (Cfg.OptionIa && !AiService.Reachable)
            alerts.Add("Service d'IA injoignable : photo IA masquée");
        // An empty operator code is treated the same as the default code.
        if (string.IsNullOrEmpty(Cfg.CodeOperateur) || Cfg.CodeOperateur == "1234")
            alerts.Add("Code opérateur par défaut (1234) : changez-le");
        double? freeGb = null;
        try
        {
            // Free space is measured on the drive holding Paths.Root, with C:\ as fallback.
            // Example: 8,589,934,592 free bytes gives 8.0 GB and no alert; below 5 an alert is
            // added. Any failure leaves freeGb null, which is reported as is.
            var drive = new DriveInfo(Path.GetPathRoot(Paths.Root) ?? "C:\\");
            freeGb = Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024 / 1024, 1);
            if (freeGb < 5) alerts.Add($"Disque presque plein ({freeGb} Go libres)");
        }
        catch { /* disque indisponible : pas d'alerte */ }

        // These keys form the status shape the dashboard reads, so renaming one changes what it
        // receives. Camera state becomes one of three French words, every state other than Ready
        // and Searching being reported as not detected; the start time is sent as Unix seconds.
        return new()
        {
            ["version"] = App.Version,
            ["nom"] = Cfg.NomBorne,
            ["evenement"] = new Dictionary<string, object?> { ["id"] = evt.Id, ["nom"] = evt.Nom },
            ["appareil"] = new Dictionary<string, object?>
            {
                ["etat"] = _camera.State switch { CameraState.Ready => "prêt", CameraState.Searching => "recherche", _ => "non détecté" },
                ["nom"] = _camera.DeviceName,
                ["batterie"] = _camera.BatteryLevel,
            },
            ["imprimante"] = new Dictionary<string, object?> { ["nom"] = printerName, ["statut"] = printStatus },
            ["envois"] = new Dictionary<string, object?>
            {
                ["en_ligne"] = box.Online,
                ["album"] = box.PendingAlbum,
                ["messages"] = box.PendingMessages,
                ["echecs"] = box.Failed,
            },
            ["seances_jour"] = CountToday(store),
            ["seances_evenement"] = store.CountSessions(),
            ["paiement"] = new Dictionary<string, object?> { ["actif"] = Cfg.Paiement.Actif, ["prix_centimes"] = Cfg.Paiement.PrixCentimes, ["prix_ia_centimes"] = Cfg.Paiement.PrixIaCentimes, ["terminal"] = terminalName },
            ["pause"] = Cfg.Distance.PauseActive,
            ["option_ia"] = Cfg.OptionIa,
            ["occupe"] = !idle,
            ["disque_libre_go"] = freeGb,
            ["demarrage"] = new DateTimeOffset(Started).ToUnixTimeSeconds(),
            ["ip_locale"] = LocalShareServer.DetectLocalAddress(),
            ["maj"] = Updater.Report(),
            ["alertes"] = alerts,
        };
    }

    /// <summary>Nombre de séances commencées aujourd'hui (lignes du carnet du jour).</summary>
    private static int CountToday(SessionStore store)
    {
        // Any read failure, such as a locked or missing file, reports 0 so the status call still
        // succeeds.
        try
        {
            var file = Path.Combine(store.EventFolder, "seances.csv");
            // No session log yet for this event means no sessions today.
            if (!File.Exists(file)) return 0;
            // Today is the local date in invariant yyyy-MM-dd form; only rows beginning with that
            // exact text count, so rows from other days and any header line are ignored.
            var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return File.ReadLines(file).Count(l => l.StartsWith(today, StringComparison.Ordinal));
        }
        catch { return 0; }
    }

    /// <summary>Applique les réglages reçus depuis le tableau de bord (sur le fil d'affichage).</summary>
    public void ApplySettings(RemoteSettings settings)
    {
        // The whole update runs on the display thread so settings and screen state change together
        // with the window's own code.
        Dispatcher.Invoke(() =>
        {
            Cfg.Paiement.Actif = settings.PaymentActive;
            // Clamping keeps the price between 10 and 50,000 cents. Example: 5 becomes 10 and
            // 60,000 becomes 50,000; the AI price below follows the same range.
            Cfg.Paiement.PrixCentimes = Math.Clamp(settings.PriceCents, 10, 50000);
            Cfg.Distance.PauseActive = settings.PauseActive;
            // A blank pause message keeps the previous one instead of erasing it.
            if (!string.IsNullOrWhiteSpace(settings.PauseMessage))
                Cfg.Distance.PauseMessage = settings.PauseMessage;

            Cfg.Paiement.PrixIaCentimes = Math.Clamp(settings.PriceIaCents, 10, 50000);
            Cfg.OptionIa = settings.IaActive;
            // Settings are saved before the credit reset and pause handling, so those later steps
            // do not depend on the save.
            App.TrySaveConfig();

            // Désactiver le paiement à la volée rend les crédits caducs (le tableau
            // de bord n'envoie pas CreditCents et écraserait le crédit existant).
            if (!settings.PaymentActive) CreditCents = 0;

            // Pausing only interrupts the kiosk when no session is running (_busy false): a
            // pending payment wait is cancelled and the format choice screen falls back to the
            // attract screen; a session in progress finishes normally.
            ApplyPauseState();
            if (settings.PauseActive && !_busy)
            {
                _paymentCts?.Cancel();
                if (FormatLayer.Visibility == Visibility.Visible) ShowAttract();
            }
        });
    }

    /// <summary>Installe un dossier événement reçu du poste d'accueil (sur le fil d'affichage).</summary>
    public string InstallEvent(string zipPath)
    {
        // The pack is installed on the caller's thread; if Install throws, the screen is left
        // unchanged and the exception reaches the caller.
        var name = EventPack.Install(zipPath);
        Dispatcher.Invoke(() =>
        {
            // LoadEvent runs before ShowAttract so the attract screen shows the newly installed
            // event.
            LoadEvent();
            ShowAttract();
        });
        return name;
    }

    /// <summary>Relance le logiciel (pour appliquer une mise à jour) puis le ferme.</summary>
    public void RestartApp()
    {
        Log.Info("Redémarrage du logiciel demandé par le tableau de bord.");
        Dispatcher.Invoke(() =>
        {
            try
            {
                // A new instance of the same executable starts with the --redemarrage argument
                // before this one quits; if that start throws, the error is logged and the
                // application stays open. A null path starts nothing, and the application still
                // quits.
                var exe = Environment.ProcessPath;
                if (exe != null)
                    Process.Start(new ProcessStartInfo(exe, "--redemarrage") { UseShellExecute = false });
            }
            catch (Exception ex) { Log.Error("Relance du logiciel impossible", ex); return; }
            QuitApplication();
        });
    }

    /// <summary>Ferme le logiciel pour laisser l'installeur de mise à jour s'exécuter.</summary>
    public void QuitForUpdate()
    {
        // Quitting is marshalled to the display thread because QuitApplication works on the
        // window.
        Log.Info("Fermeture du logiciel pour la mise à jour.");
        Dispatcher.Invoke(QuitApplication);
    }

    /// <summary>Redémarre le PC (shutdown /r planifié).</summary>
    public void RebootPc()
    {
        Log.Info("Redémarrage du PC demandé par le tableau de bord.");
        try
        {
            // Asks Windows to restart in 10 seconds with a visible reason, and the application
            // quits inside that delay; if shutdown cannot be launched, the error is logged and the
            // application keeps running.
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 10 /c \"Redémarrage demandé par le tableau de bord\"")
            { CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception ex) { Log.Error("Redémarrage du PC impossible", ex); return; }
        Dispatcher.Invoke(QuitApplication);
    }

    // ---------------------------------------------------------------
    // Aperçu en direct (tableau de bord) — dernière photo vue par l'invité
    // ---------------------------------------------------------------

    /// <summary>
    /// Dernière photo du visiteur réduite pour le tableau de bord, ou null si rien
    /// de neuf.
    /// </summary>
    public byte[]? NewPreview()
    {
        // Null is returned when there is no photo, when the same path was already sent, or when
        // the file is gone, so a polling dashboard receives each photo once.
        var path = LastPhotoPath;
        if (path is null || path == _lastPreviewSent || !File.Exists(path)) return null;
        using var src = Compositor.LoadImage(File.ReadAllBytes(path));
        const int w = 480;
        // Width is fixed at 480 and height keeps the aspect ratio. Example: a 4000×3000 photo
        // gives round(3000 × 480 / 4000) = 360.
        var h = (int)Math.Round(src.Height * (double)w / src.Width);
        using var small = new System.Drawing.Bitmap(src, new System.Drawing.Size(w, h));
        // A single fixed temporary file is overwritten on each call and read straight back as the
        // JPEG bytes.
        var file = Path.Combine(Path.GetTempPath(), "boite-apercu.jpg");
        Compositor.SaveJpeg(small, file, 70);
        var bytes = File.ReadAllBytes(file);
        // The sent path is recorded only after encoding succeeded; an exception earlier leaves it
        // unchanged, so the next call tries the same photo again.
        _lastPreviewSent = path;
        return bytes;
    }

    /// <summary>Identifiant RustDesk du poste (tableau de bord), ou "" si indisponible.</summary>
    public string RustDeskId() => RustDeskBridge.Id() ?? "";

    // ---------------------------------------------------------------
    // Choix du filtre — proposés à l'invitée (accueil OU tableau de bord)
    // ---------------------------------------------------------------

    /// <summary>Les filtres proposés à l'invitée, dans l'ordre de la borne.</summary>
    private List<PhotoFilter> GuestFilters()
    {
        // With guest choice off the list is empty, which makes StartFilterVariants offer nothing.
        if (!_event.Filtres.ChoixInvite) return [];
        // Distinct drops repeated entries that map to equal filters while keeping the configured
        // order.
        return _event.Filtres.Proposes.Select(PhotoFilter.ById).Distinct().ToList();
    }

    /// <summary>
    /// Lance en arrière-plan le rendu de la séance appliqué à chaque filtre proposé :
    /// l'écran de résultat s'affiche tout de suite sur le premier, les autres
    /// apparaissent dès qu'ils sont prêts. Les fichiers sont supprimés en fermant le résultat.
    /// </summary>
    private void StartFilterVariants(TemplateConfig template, List<byte[]> photos, bool mirror, string composite, PhotoFilter current, string? stamp, string stampPosition, string eventName, string eventDate)
    {
        // Cleared first so a session with nothing to offer leaves no variants from the previous
        // session.
        _variants = null;
        var filters = GuestFilters();
        if (filters.Count < 2) return;
        // The current filter is put first when it is not offered, so the guest can always return
        // to it. Example: offered [A, B] with current C gives [C, A, B].
        if (!filters.Contains(current)) filters.Insert(0, current);
        var variants = new FilterVariants { Composite = composite, Offered = filters, Current = current.Id };
        // The semaphore lets at most two compositions run at once; the remaining tasks wait inside
        // their own Task.Run.
        var gate = new SemaphoreSlim(2); // rendus en parallèle, 2 images RVB à la fois
        var dir = Path.GetDirectoryName(composite)!;
        var stem = Path.GetFileNameWithoutExtension(composite);
        foreach (var filter in filters)
        {
            // Each variant sits next to the composite: "x.jpg" gives "x_filtre_<id>.jpg".
            var file = Path.Combine(dir, $"{stem}_filtre_{filter.Id}.jpg");
            variants.Files[filter.Id] = file;
            if (filter == current)
            {
                // The current filter is not rendered again: its variant is a copy of the
                // composite. Because a later pick overwrites the composite, this copy is what lets
                // the guest switch back to the original.
                variants.Ready[filter.Id] = Task.Run(() => { File.Copy(composite, file, true); return true; });
                continue;
            }
            // A composition error is logged and returned as false rather than thrown, so a chip
            // can show the render as failed.
            variants.Ready[filter.Id] = Task.Run(async () =>
            {
                await gate.WaitAsync();
                try
                {
                    Compositor.Compose(template, photos, mirror, file, filter, stamp, stampPosition, eventName, eventDate);
                    return true;
                }
                catch (Exception ex) { Log.Warn("Filtre " + filter.Nom + " impossible : " + ex.Message); return false; }
                finally { gate.Release(); }
            });
        }
        // Published only after every task has started and every file path is mapped, so readers
        // never see a partial Files or Ready map.
        _variants = variants;
    }

    /// <summary>Affiche la miniature du résultat et la rangée de choix (sur le fil d'affichage).</summary>
    private void ShowFilterChoice()
    {
        var v = _variants;
        ResultFilterPanel.Visibility = v is null ? Visibility.Collapsed : Visibility.Visible;
        if (v is null) return;
        BuildFilterChoiceChips(v);
        foreach (var filter in v.Offered)
        {
            var id = filter.Id;
            // The continuation is bound to the display thread's context captured here, so this
            // method must run on that thread. It runs whether the task succeeded or failed; the
            // reference check skips redrawing once the result was closed or a newer session
            // replaced _variants.
            v.Ready[id].ContinueWith(_ =>
            {
                if (ReferenceEquals(_variants, v)) BuildFilterChoiceChips(v);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>Rangée de filtres : le toucher bascule aussitôt le résultat et la miniature.</summary>
    private void BuildFilterChoiceChips(FilterVariants v)
    {
        // The row is rebuilt from scratch each time, so it always reflects the current readiness
        // and selection.
        ResultFilterChips.Children.Clear();
        foreach (var filter in v.Offered)
        {
            // A chip is ready only when its task finished successfully and returned true. A
            // pending or failed render shows "…" at reduced opacity but stays tappable, and
            // PickResultFilterAsync then waits for it.
            var ok = v.Ready[filter.Id].IsCompletedSuccessfully && v.Ready[filter.Id].Result;
            // The active filter is marked by a 5-pixel border in the primary brush; the others
            // have none.
            var active = filter.Id == v.Current;
            var card = new StackPanel { Width = 150 };
            var thumb = new Border { Height = 100, CornerRadius = new CornerRadius(12), ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(230, 236, 236)) };
            thumb.Child = ok
                ? new Image { Source = LoadBitmapFile(v.Files[filter.Id], 220), Stretch = Stretch.UniformToFill }
                : new TextBlock { Text = "…", FontSize = 40, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
            card.Children.Add(thumb);
            var name = new TextBlock { Text = filter.Nom, FontSize = 24, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            // Resource references follow the theme brushes instead of copying their current value.
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            card.Children.Add(name);
            var frame = new Border
            {
                Child = card, Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(active ? 5 : 0), Cursor = Cursors.Hand, Opacity = ok ? 1 : 0.6,
                Background = Brushes.Transparent
            };
            frame.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
            // Copies the id into a local so each chip's handlers pick their own filter.
            var chosen = filter.Id;
            frame.MouseLeftButtonUp += (_, _) => _ = PickResultFilterAsync(chosen);
            // Marking the touch as handled stops WPF from promoting it to a mouse event, so one
            // tap calls PickResultFilterAsync once, not twice.
            frame.TouchUp += (_, e) => { e.Handled = true; _ = PickResultFilterAsync(chosen); };
            ResultFilterChips.Children.Add(frame);
        }
    }

    private async Task PickResultFilterAsync(string id)
    {
        var v = _variants;
        // Ignored when the filter is already current, no variants exist, no result choice is
        // pending, or a share is in progress.
        if (v is null || id == v.Current || _resultChoice is null || _shareBusy) return;
        // Le temps d'attendre un rendu n'allège pas le délai de l'écran résultat.
        _filterPickedAt = DateTime.UtcNow;
        // Awaiting waits for a render still in progress; a false result keeps the current filter.
        if (!await v.Ready[id]) return; // rendu raté : le choix reste inchangé
        // Checked again after the await because during the wait the result may have closed, a new
        // session may have started, or a share may have begun.
        if (!ReferenceEquals(_variants, v) || _resultChoice is null || _shareBusy) return;
        try
        {
            // The chosen render overwrites the composite under its own name, and Current changes
            // only after the copy succeeds, so a failed copy leaves the previous choice in place.
            File.Copy(v.Files[id], v.Composite, true);
            v.Current = id;
            _filter = PhotoFilter.ById(id);
            ResultImage.Source = LoadBitmapFile(v.Composite, 1400);
            // The pick time is stamped again after the swap, so the result screen's delay counts
            // from the moment the new image appears.
            _filterPickedAt = DateTime.UtcNow;
            BuildFilterChoiceChips(v);
            Log.Info("Filtre choisi après la photo : " + _filter.Nom + ".");
        }
        catch (Exception ex) { Log.Warn("Changement de filtre impossible : " + ex.Message); }
    }

    /// <summary>Supprime les montages filtrés des seconds plans (sur le fil d'affichage).</summary>
    private void CleanupFilterVariants()
    {
        // Clearing _variants first makes pending chip continuations see a different reference and
        // stop redrawing.
        var v = _variants;
        _variants = null;
        ResultFilterPanel.Visibility = Visibility.Collapsed;
        if (v is null) return;
        // Un rendu encore en cours doit finir avant de supprimer son fichier.
        Task.WhenAll(v.Ready.Values).ContinueWith(_ =>
        {
            // Deletion runs after every render has finished, failed ones included, so no file is
            // removed while being written. Each file is deleted on its own so one failure does not
            // stop the rest; the composite itself is not among these files.
            foreach (var file in v.Files.Values)
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception ex) { Log.Warn("Montage de filtre non supprimé : " + ex.Message); }
        });
    }

    /// <summary>Ticket obligatoire : tickets + paiement désactivé (tarif offert = un ticket).</summary>
    private bool TicketRequired => Cfg.Douchette.Mode == "tickets" && !Cfg.Paiement.Actif;

    // ---------------------------------------------------------------
    // Douchette (scanner USB clavier) : déclencheur de séance ou ticket pré-vendu
    // ---------------------------------------------------------------

    private void InitScanner()
    {
        // Tunnel : la douchette n'est pas forcément le périphérique clavier actif.
        PreviewTextInput += OnScannerText;
        // Enter arrives through PreviewKeyDown while characters arrive through PreviewTextInput;
        // both handlers are needed for a scan to complete.
        PreviewKeyDown += OnScannerKey;
    }

    /// <summary>Le scanner agit seulement sur l'accueil (pas pendant une séance en cours).</summary>
    private bool ScannerActive =>
        Cfg.Douchette.Mode is "declenchement" or "tickets"
        && !_operatorOpen
        && PinLayer.Visibility != Visibility.Visible
        && FormLayer.Visibility != Visibility.Visible;

    /// <summary>Empile les caractères du scanner au lieu de les diffuser (pas de frappe dans les champs).</summary>
    private void OnScannerText(object sender, TextCompositionEventArgs e)
    {
        if (!ScannerActive || string.IsNullOrEmpty(e.Text)) return;
        var now = _scanClock.ElapsedMilliseconds;
        // A gap of more than 80 ms since the last character starts a new code, dropping stray
        // keystrokes that came before it.
        if (now - _scanLastMs > 80) { _scanBuffer.Clear(); _scanStartMs = now; }
        _scanLastMs = now;
        // The buffer is capped at 64 characters; extra characters are dropped but still swallowed.
        if (_scanBuffer.Length < 64) _scanBuffer.Append(e.Text);
        // Marked handled so scanned text never reaches a focused field.
        e.Handled = true;
    }

    /// <summary>Entrée marque la fin du code : seules les frappes du scanner passent le test de rapidité.</summary>
    private void OnScannerKey(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return)) return;
        if (!ScannerActive || _scanBuffer.Length == 0) return;
        var now = _scanClock.ElapsedMilliseconds;
        var code = _scanBuffer.ToString();
        var span = now - _scanStartMs;
        // The buffer is emptied before the checks, so a rejected attempt leaves nothing behind.
        _scanBuffer.Clear();
        // A code is rejected when it is under 4 characters, when Enter comes more than 150 ms
        // after the last character, or when the whole burst took longer than 50 ms per character
        // plus 100. Example: a 12-character code must arrive within 700 ms.
        if (code.Length < 4 || now - _scanLastMs > 150 || span > code.Length * 50 + 100) return;
        // Enter is swallowed only for an accepted code; otherwise it continues as a normal key
        // press.
        e.Handled = true;
        _ = OnCodeScannedAsync(code.Trim());
    }

    private async Task OnCodeScannedAsync(string code)
    {
        if (_busy || _paying || _maintenance) return;
        // Scans act only on the attract screen or the format choice screen.
        if (AttractLayer.Visibility != Visibility.Visible && FormatLayer.Visibility != Visibility.Visible) return;

        if (Cfg.Douchette.Mode == "declenchement")
        {
            Log.Info("Séance déclenchée par la douchette.");
            // In trigger mode a scan on the format choice screen does nothing further.
            if (AttractLayer.Visibility == Visibility.Visible) OnAttractTouched();
            return;
        }

        // Ticket pré-vendu : valide la séance (paiement inclus dans le ticket).
        if (PaidCredit)
        {
            // With a credit already present, no second ticket is redeemed and the guest is sent to
            // the format choice.
            await ShowMessageAsync("Un ticket est déjà validé", "Choisissez votre animation !", 2000);
            ShowFormatChoice();
            return;
        }
        // _paying blocks another scan at the first check while the ticket is checked, and the
        // finally clears it even if the check throws.
        _paying = true;
        TicketCheck check;
        Ticket? ticket;
        try
        {
            // The ticket is redeemed on a thread-pool thread; the tuple carries the ticket out of
            // the lambda along with the check result.
            ShowMessage("Vérification du ticket…", "Un instant", true);
            (check, ticket) = await Task.Run(() => (Tickets.Redeem(code, out var t), t));
        }
        finally { _paying = false; }
        switch (check)
        {
            case TicketCheck.Valide:
                var iaTicket = ticket!.Type == "ia";
                _paidAt = DateTime.UtcNow;
                // An AI ticket credits the larger of the two prices. Example: 500 and 800 cents
                // give 800; an AI price of 300 would give 500.
                CreditCents = iaTicket ? Math.Max(Cfg.Paiement.PrixIaCentimes, Cfg.Paiement.PrixCentimes) : Cfg.Paiement.PrixCentimes;
                // Only the first five characters of the code are logged.
                Log.Info($"Ticket {ticket.Code[..5]}… validé ({ticket.Type}).");
                await ShowMessageAsync("Ticket validé !", iaTicket ? "Une photo IA offerte, c'est parti !" : "Une photo offerte, c'est parti !", 1500);
                var formats = EnabledFormats();
                // With exactly one format enabled, the session starts directly without the choice
                // screen.
                if (formats.Count == 1) await StartFormatAsync(formats[0]);
                else ShowFormatChoice();
                break;
            case TicketCheck.DejaUtilise:
                Log.Info("Ticket " + ticket!.Code[..5] + "… refusé : déjà utilisé.");
                // The date of use is shown as day/month and time when the ticket records one.
                await ShowMessageAsync("Ticket déjà utilisé", ticket?.Utilise is { } u ? $"Ce ticket a servi le {u:dd/MM à HH:mm}." : "Ce ticket a déjà servi.", 3000);
                ShowAttract();
                break;
            case TicketCheck.Annule:
                await ShowMessageAsync("Ticket annulé", "Ce ticket n'est plus valable. Renseignez-vous à l'accueil.", 3000);
                ShowAttract();
                break;
            case TicketCheck.TropTot:
                await ShowMessageAsync("Un peu tôt !", "Votre ticket n'est pas encore valable : revenez à l'heure de votre créneau.", 3500);
                ShowAttract();
                break;
            case TicketCheck.Expire:
                await ShowMessageAsync("Ticket expiré", "La date de validité de ce ticket est dépassée.", 3000);
                ShowAttract();
                break;
            // Covers every other check result, including a code not found.
            default:
                Log.Info("Code scanné inconnu.");
                await ShowMessageAsync("Ticket non reconnu", "Ce code n'est pas un ticket de cette borne.", 3000);
                ShowAttract();
                break;
        }
    }

    // ---------------------------------------------------------------
    // Partage de la photo
    // ---------------------------------------------------------------

    private void InitShare()
    {
        // The on-screen keyboard is hosted once here, and its key presses feed the share form.
        KeyboardHost.Child = _keyboard;
        _keyboard.KeyPressed += OnKeyboardKey;

        // The timer blinks the active field's caret, and it completes a pending form with 0 once
        // the guest has been idle past FormInactivitySeconds, so an abandoned address form ends
        // the session.
        _formTimer.Tick += (_, _) =>
        {
            if (_caret is not null)
                _caret.Opacity = _caret.Opacity > 0.5 ? 0 : 1; // curseur du champ actif
            // Formulaire d'adresse abandonné : la séance se termine seule.
            if (_formAction is not null && DateTime.UtcNow - _lastActivity > TimeSpan.FromSeconds(FormInactivitySeconds))
                _formAction.TrySetResult(0);
        };

        // Outbox changes may be raised off the display thread; BeginInvoke queues the button
        // refresh without blocking the sender.
        App.Share.Outbox.StatusChanged += () => Dispatcher.BeginInvoke(UpdateShareAvailability);
    }

    private void PrepareShareButtons()
    {
        ShareEmailText.Text = "Email";
        ShareSmsText.Text = "SMS";
        UpdateShareAvailability();
    }

    /// <summary>
    /// A share button shows only when the event allows it and the service can deliver it; the row
    /// and its label hide when no button is left.
    /// </summary>
    private void UpdateShareAvailability()
    {
        var s = _event.Partage;
        var showQr = s.Qr && App.Share.CanShowQr;
        var showEmail = s.Email && ShareService.CanSendEmail;
        var showSms = s.Sms && ShareService.CanSendSms;
        ShareQrButton.Visibility = showQr ? Visibility.Visible : Visibility.Collapsed;
        ShareEmailButton.Visibility = showEmail ? Visibility.Visible : Visibility.Collapsed;
        ShareSmsButton.Visibility = showSms ? Visibility.Visible : Visibility.Collapsed;
        var any = showQr || showEmail || showSms;
        ShareRow.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        ShareLabel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The handlers are async void because button events cannot await a Task.
    /// </summary>
    private async void OnShareQr(object sender, RoutedEventArgs e) => await RunShareAsync("qr");
    private async void OnShareEmail(object sender, RoutedEventArgs e) => await RunShareAsync("email");
    private async void OnShareSms(object sender, RoutedEventArgs e) => await RunShareAsync("sms");
    /// <summary>
    /// Closing the QR code frees the share lock and restarts the inactivity clock.
    /// </summary>
    private void OnCloseQr(object sender, RoutedEventArgs e) { QrLayer.Visibility = Visibility.Collapsed; _shareBusy = false; _lastActivity = DateTime.UtcNow; }
    private void CloseShareOverlays()
    {
        QrLayer.Visibility = Visibility.Collapsed;
        // Completing any pending form with 0 releases the code waiting on it; TrySetResult does
        // nothing if that result was already set.
        _formAction?.TrySetResult(0);
        _formTimer.Stop();
        // Clearing _shareBusy lets filter picks on the result screen work again, since
        // PickResultFilterAsync refuses them while it is set.
        _shareBusy = false;
    }
}
