/*
 * Fills the operator window's controls from the current event settings and App.Config, and keeps
 * the printer, paper and status displays in step with what the operator picks. LoadValues
 * populates everything while _loading is true, so that OnPrinterChanged skips its reload work
 * during the load. Picking a printer leads through LoadPrinters to LoadPapers, which fills the
 * paper lists for that printer. RefreshStatus reads the camera state directly and queries the
 * printer on a background task guarded by _statusPending. The camera diagnostic and the test print
 * do their heavy work off the UI thread and disable their button until it finishes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Printing;
using NorlaZa.Borne.Updates;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DockPanel = System.Windows.Controls.DockPanel;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Size = System.Windows.Size;
using Task = System.Threading.Tasks.Task;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    private void LoadValues()
    {
        // Assigning ItemsSource and selections below raises selection and text events; the flag
        // lets handlers such as OnPrinterChanged tell a load apart from an operator change until
        // it is cleared at the end.
        _loading = true;
        var config = App.Config;

        HeaderSmiley.Source = Theme.WellarioIcon();
        HeaderBorne.Text = config.NomBorne;
        VersionText.Text = "Boothéo " + App.Version + "\n" + Paths.Root;

        var modes = new List<Choice>
        {
            new("Automatique (Nikon, Canon, Sony…)", "auto"),
            new("Nikon (reflex D3xxx, D5xxx, D7xxx, Z…)", "nikon"),
            new("Canon EOS (reflex et hybrides)", "canon"),
            new("Sony Alpha (mode PC Remote)", "sony"),
            new("Autre marque PTP (Fujifilm, Panasonic… sans aperçu)", "ptp"),
            new("Webcam ou carte de capture HDMI", "webcam"),
            new("Démonstration (sans appareil)", "demo"),
        };
        ModeCombo.ItemsSource = modes;
        // A stored mode that matches none of the listed values, such as an empty or unknown
        // string, is shown as "auto".
        ModeCombo.SelectedValue = modes.Any(m => (string)m.Value == _camera.Mode) ? _camera.Mode : "auto";

        EventInfo.Text = string.IsNullOrWhiteSpace(_event.Date)
            ? "Événement en cours : " + _event.Nom
            : $"Événement en cours : {_event.Nom} — {_event.Date}";
        WelcomeTitle.Text = _event.Accueil.Titre;
        WelcomeSubtitle.Text = _event.Accueil.SousTitre;
        _welcomeImage = _event.Accueil.Image;
        // Any value other than "entiere", including null or empty, checks the fill option, so
        // exactly one of the two radio buttons is checked.
        WelcomeFill.IsChecked = _event.Accueil.Ajustement != "entiere";
        WelcomeWhole.IsChecked = _event.Accueil.Ajustement == "entiere";
        WelcomeTextsOnImage.IsChecked = _event.Accueil.TextesSurImage;
        ShowWelcomeImage();
        ColorPrimary.Text = _event.Couleurs.Principale;
        ColorBackground.Text = _event.Couleurs.Fond;
        ColorText.Text = _event.Couleurs.Texte;
        // A stored countdown outside the list is shown as the fallback, e.g. 4 becomes 3.
        Select(CountdownCombo, new[] { 3, 5, 7, 10 }, _event.CompteARebours, 3);
        // Le réglage est stocké en opacité, mais l'opérateur choisit un « estompage » ;
        // réglages antérieurs proches d'un palier : on les ramène sur la valeur la plus proche.
        var opacities = new[] { 90, 55, 35, 15, 0 };
        // Picks the step with the smallest distance, e.g. a stored 50 gives distances 40, 5, 15,
        // 35 and 50, so 55 is chosen. On a tie, such as 25 (10 from both 35 and 15), the stable
        // OrderBy keeps the earlier array entry, 35.
        int opacity = opacities.OrderBy(o => Math.Abs(o - _event.CompteAReboursOpacite)).First();
        CountdownOpacityCombo.SelectedValue = opacity.ToString();
        MirrorLive.IsChecked = _event.MiroirLiveView;
        FormatPhoto.IsChecked = _event.Formats.Photo;
        FormatGif.IsChecked = _event.Formats.Gif;
        FormatBoomerang.IsChecked = _event.Formats.Boomerang;
        FormatVideo.IsChecked = _event.Formats.Video;
        FilterDefaultCombo.ItemsSource = PhotoFilter.All;
        // The stored id goes through PhotoFilter.ById and that result's Id is selected, not the
        // raw stored string.
        FilterDefaultCombo.SelectedValue = PhotoFilter.ById(_event.Filtres.ParDefaut).Id;
        FilterGuestChoice.IsChecked = _event.Filtres.ChoixInvite;
        FilterOffered.Children.Clear();
        foreach (var filter in PhotoFilter.All)
        {
            FilterOffered.Children.Add(new CheckBox
            {
                Content = filter.Nom, Tag = filter.Id,
                IsChecked = _event.Filtres.Proposes.Contains(filter.Id),
                Margin = new Thickness(0, 6, 28, 0),
            });
        }
        // Offered template ids compare case-insensitively, and duplicates collapse into one entry.
        _offeredIds = new HashSet<string>(_event.ModelesProposes, StringComparer.OrdinalIgnoreCase);
        ReloadTemplates(_event.Modele);
        var anim = _event.Animations;
        Select(GifCountCombo, new[] { 2, 3, 4, 5, 6, 8 }, anim.GifPhotos, 4);
        // Matching allows a difference of 0.01, so a stored 450 matches no choice and the 500 ms
        // choice is selected.
        SelectChoice(GifSpeedCombo, new() { new("Rapide (0,3 s)", 300), new("Normale (0,5 s)", 500), new("Lente (0,8 s)", 800) },
            anim.GifDelaiMs, 500);
        SelectChoice(BoomerangCombo, new() { new("1,5 seconde", 1.5), new("2 secondes", 2.0), new("3 secondes", 3.0) },
            anim.BoomerangSecondes, 2);
        SelectChoice(VideoDurationCombo, new() { new("10 secondes", 10), new("15 secondes", 15), new("20 secondes", 20), new("30 secondes", 30), new("60 secondes", 60) },
            anim.VideoSecondesMax, 15);
        VideoSound.IsChecked = anim.VideoSon;

        LoadPrinters(config.Imprimante);
        LoadSecondaryPrinters();
        ShowLicence();
        LoadUpdateValues();
        PrintEnabled.IsChecked = _event.Impression.Active;
        PrintAuto.IsChecked = _event.Impression.Automatique;
        Select(CopiesMaxCombo, new[] { 1, 2, 3, 4, 5, 6 }, _event.Impression.CopiesMax, 2);
        Select(RetakesCombo, new[] { 0, 1, 2, 3 }, _event.Impression.ReprisesMax, 1);
        // A limit of zero or below is shown as an empty box.
        PrintLimitBox.Text = _event.Impression.LimiteEvenement > 0 ? _event.Impression.LimiteEvenement.ToString() : "";
        UpdatePrintCount();

        BorneName.Text = config.NomBorne;
        PinBox.Text = config.CodeOperateur;
        HideCursor.IsChecked = config.MasquerCurseur;
        AutoStart.IsChecked = AutoStartHelper.IsEnabled();
        LiveViewAlways.IsChecked = config.LiveViewPermanent;
        try
        {
            // Any exception from creating the store or counting sessions is shown in place of the
            // count, so the rest of the load still runs.
            var store = new SessionStore(_event);
            PhotosInfo.Text = $"{store.CountSessions()} création(s) enregistrée(s) pour « {_event.Nom} » dans {store.EventFolder}";
        }
        catch (Exception ex)
        {
            PhotosInfo.Text = ex.Message;
        }
        LoadShareValues();
        LoadRemoteValues();
        LoadComptoirValues();
        LoadIaValues();
        LoadScannerValues();
        ShowSavedSettingsInfo();
        _loading = false;
        // UpdateSwatches runs once more after every color box holds its final text.
        UpdateSwatches();
    }

    /// <summary>
    /// The list holds boxed ints, so the selection matches by value. A current value outside the
    /// list falls back, and if the fallback is also absent nothing is selected.
    /// </summary>
    private static void Select(ComboBox combo, int[] values, int current, int fallback)
    {
        combo.ItemsSource = values;
        combo.SelectedItem = values.Contains(current) ? current : fallback;
    }

    private static void SelectChoice(ComboBox combo, List<Choice> choices, double current, double fallback)
    {
        combo.ItemsSource = choices;
        combo.SelectedItem = choices.FirstOrDefault(c => Math.Abs(Convert.ToDouble(c.Value) - current) < 0.01)
            ?? choices.FirstOrDefault(c => Math.Abs(Convert.ToDouble(c.Value) - fallback) < 0.01);
    }

    /// <summary>
    /// Selection order is an exact match of the saved name, then PrintService.GuessPhotoPrinter,
    /// then the first printer. With no printers and no guess, nothing is selected.
    /// </summary>
    private void LoadPrinters(string? selected)
    {
        var printers = PrintService.GetPrinters();
        PrinterCombo.ItemsSource = printers;
        PrinterCombo.SelectedItem = printers.FirstOrDefault(p => p == selected)
                                    ?? PrintService.GuessPhotoPrinter()
                                    ?? printers.FirstOrDefault();
        // Paper names depend on the selected printer, so they load only after the selection is
        // set.
        LoadPapers();
    }

    private void LoadPapers()
    {
        // Entry 0 of the list is the driver-default placeholder, which PaperValue turns into null.
        // Both combos share the same list.
        var papers = PrintService.GetPaperNames(PrinterCombo.SelectedItem as string);
        var options = new List<string> { "(réglage par défaut du pilote)" };
        options.AddRange(papers);
        PaperCombo.ItemsSource = options;
        StripPaperCombo.ItemsSource = options;
        var config = App.Config;
        // A saved name that this printer does not offer falls back to GuessPaper and then to the
        // placeholder.
        PaperCombo.SelectedItem = options.FirstOrDefault(p => p == config.FormatPapier)
                                   ?? GuessPaper(papers, strip: false) ?? options[0];
        StripPaperCombo.SelectedItem = options.FirstOrDefault(p => p == config.FormatPapierBandelette)
                                        ?? GuessPaper(papers, strip: true) ?? options[0];
    }

    /// <summary>
    /// For strips, a paper that is both strip and postcard is preferred, then any postcard paper. For the
    /// main paper, a strip paper that is not postcard is taken. Null lets the caller fall back to the
    /// driver default.
    /// </summary>
    private static string? GuessPaper(IReadOnlyList<string> papers, bool strip) => strip
        ? papers.FirstOrDefault(p => IsStripPaper(p) && IsPostcardPaper(p))
          ?? papers.FirstOrDefault(IsPostcardPaper)
        : papers.FirstOrDefault(p => IsStripPaper(p) && !IsPostcardPaper(p));

    private void RefreshStatus()
    {
        // The camera part is read synchronously. Only the printer query below goes to the
        // background.
        var cameraReady = _camera.State == CameraState.Ready;
        CameraStatus.Text = _camera.StatusText;
        CameraStatus.Foreground = cameraReady ? Ok : Error;
        CameraBattery.Text = _camera.BatteryLevel is { } level ? $"Batterie : {level} %" : "";
        CameraDot.Fill = cameraReady ? Ok : _camera.State == CameraState.Searching ? Warning : Error;
        CameraChip.Text = cameraReady ? _camera.DeviceName ?? "Appareil prêt" : "Appareil non détecté";
        RefreshOutboxStatus();
        RefreshRemoteStatus();
        RefreshComptoirStatus();
        RefreshUpdateStatus();

        // L'état des imprimantes interroge le spouleur : on ne le fait jamais sur le thread UI.
        var printer = PrinterCombo.SelectedItem as string;
        // While an earlier printer query is still running, this refresh skips it, but the camera
        // and the other statuses above are already updated.
        if (_statusPending)
            return;
        _statusPending = true;
        // The printer is captured on the UI thread before the task starts. The continuation runs
        // on the UI synchronization context, so it can touch the controls.
        Task.Run(() => PrintService.GetStatus(printer))
            .ContinueWith(t =>
            {
                _statusPending = false;
                // A faulted or cancelled query shows "État inconnu" instead of throwing.
                var status = t.IsCompletedSuccessfully ? t.Result : "État inconnu";
                PrinterStatus.Text = status;
                // Only a status beginning exactly with "Prête" counts as ready. Any other status
                // gives a warning dot, and with no printer selected the dot always shows an error.
                var ready = status.StartsWith("Prête", StringComparison.Ordinal);
                PrinterDot.Fill = printer == null ? Error : ready ? Ok : Warning;
                PrinterChip.Text = printer == null ? "Aucune imprimante" : $"{printer} · {status}";
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void OnColorChanged(object sender, TextChangedEventArgs e) => UpdateSwatches();

    private void UpdateSwatches()
    {
        // Returns early when the swatch controls don't exist yet. Unparsable color text shows a
        // transparent swatch.
        if (SwatchPrimary == null)
            return;
        SwatchPrimary.Background = Theme.Brush(Theme.Parse(ColorPrimary.Text, Colors.Transparent));
        SwatchBackground.Background = Theme.Brush(Theme.Parse(ColorBackground.Text, Colors.Transparent));
        SwatchText.Background = Theme.Brush(Theme.Parse(ColorText.Text, Colors.Transparent));
    }

    private void OnResetColors(object sender, RoutedEventArgs e)
    {
        // A fresh CouleursConfig supplies the default colors. Setting the boxes fires
        // OnColorChanged, which updates the swatches.
        var couleurs = new CouleursConfig();
        ColorPrimary.Text = couleurs.Principale;
        ColorBackground.Text = couleurs.Fond;
        ColorText.Text = couleurs.Texte;
    }

    private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        // UpdatePrinterInfo runs even during loading. The reloads below are skipped then, because
        // LoadValues already loads the papers through LoadPrinters.
        UpdatePrinterInfo();
        if (_loading)
            return;
        LoadPapers();
        RefreshStatus();
        // The secondary paper lists reload for the new printer while keeping the current choice. A
        // placeholder choice is passed as null.
        LoadSecondaryPapers("Bande", PaperValue(BandePaper()));
        LoadSecondaryPapers("Pano", PaperValue(PanoPaperCombo));
        RefreshSecondaryStatus();
    }

    private void OnRefreshPrinters(object sender, RoutedEventArgs e)
    {
        // The current selection is passed back, so it stays selected if the refreshed list still
        // contains that name.
        LoadPrinters(PrinterCombo.SelectedItem as string);
        LoadSecondaryPrinters();
    }

    private void OnReconnect(object sender, RoutedEventArgs e)
    {
        // The chosen mode is applied before reconnecting, so the new connection uses it.
        ApplyCameraMode();
        _camera.Reconnect();
        CameraStatus.Text = "Reconnexion…";
    }

    // Lance le diagnostic de l'appareil photo et affiche son rapport. En arrière-plan :
    // le déclenchement peut prendre quelques secondes.
    private async void OnCameraDiagnostic(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        button.IsEnabled = false;
        CameraStatus.Text = "Diagnostic en cours…";
        try
        {
            // The diagnostic returns the report text and an optional file path. The finally block
            // re-enables the button whether or not it throws.
            var (text, file) = await Task.Run(() => CameraDiagnostic.Run(_camera));
            ShowReport("Diagnostic de l'appareil photo", text, file);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a modal report window with copy and close buttons and the saved-file path. The bar is
    /// added to the DockPanel before the text box, so the text box, as the last child, fills the
    /// remaining space.
    /// </summary>
    private void ShowReport(string title, string text, string? file)
    {
        var textBox = new TextBox
        {
            Text = text, IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12),
        };
        var copy = new Button { Content = "Copier le rapport", Style = (Style)FindResource("OpButton"), Margin = new Thickness(0, 0, 12, 0) };
        var close = new Button { Content = "Fermer", Style = (Style)FindResource("OpButtonSecondary") };
        var path = new TextBlock
        {
            Text = file != null ? "Enregistré aussi dans : " + file : "",
            Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(copy);
        bar.Children.Add(close);
        bar.Children.Add(path);
        DockPanel.SetDock(bar, Dock.Bottom);
        var content = new DockPanel { Margin = new Thickness(18) };
        content.Children.Add(bar);
        content.Children.Add(textBox);
        var window = new Window
        {
            Title = title, Owner = this, Width = 900, Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content, Background = Brushes.White,
        };
        copy.Click += (_, _) =>
        {
            // Any exception from the clipboard is caught and reported on the button itself.
            try { Clipboard.SetText(text); copy.Content = "Copié ✓"; } catch { copy.Content = "Copie impossible"; }
        };
        close.Click += (_, _) => window.Close();
        window.ShowDialog();
    }

    private void ApplyCameraMode()
    {
        var mode = ModeCombo.SelectedValue as string ?? "auto";
        // SetMode is called only on a real change, but the mode is always written to App.Config.
        if (mode != _camera.Mode)
            _camera.SetMode(mode);
        App.Config.ModeAppareil = mode;
    }

    private async void OnTestPrint(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var printer = PrinterCombo.SelectedItem as string;
        var template = MainTemplate();
        // Both a printer and a main template are needed before anything else is checked.
        if (printer == null || template == null)
        {
            TestPrintResult.Text = "Choisissez une imprimante (et un modèle dans « Formats »).";
            return;
        }
        // The route is built from the settings currently in the window, not the saved ones, so a
        // test reflects unsaved changes.
        var route = PrintRouting.For(PrintConfigFromUi(), template);
        // A non-null refusal means this route cannot print this template; it is shown and nothing
        // is sent.
        var refusal = route.Refusal(template);
        if (refusal != null)
        {
            TestPrintResult.Text = $"« {template.Nom} » : {refusal}.";
            return;
        }
        button.IsEnabled = false;
        TestPrintResult.Text = "Préparation de l'impression test…";
        // La feuille porte le nom et la date de l'événement — pour tester la mise en page
        // du modèle comme il s'affichera, pas seulement le papier.
        var eventName = _event.Nom;
        var eventDate = _event.Date;
        try
        {
            // Tout le travail lourd (rendu + planche + envoi) hors du thread UI, pour que la
            // fenêtre reste vivante pendant l'impression.
            await Task.Run(() =>
            {
                // One simulated 1800×1200 photo is rendered for each photo slot in the template,
                // labelled with its index.
                var photos = Enumerable.Range(1, template.Photos.Count)
                    .Select(i => SimulatedCamera.Render(1800, 1200, i * 3.1, $"IMPRESSION TEST {i}", quality: 90))
                    .ToList();
                // Files are named by the second, so two tests within the same second share a path.
                var jpg = Path.Combine(Paths.Root, "tests", $"test_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                Compositor.Compose(template, photos, false, jpg, null, null, "bas_droite", eventName, eventDate);
                // The composed sheet is sent as a single copy through the same route that was
                // checked above.
                PrintRouting.Send(route, jpg, 1);
            });
            TestPrintResult.Text = $"Impression test envoyée ({template.Nom}) → {route.Describe}.";
        }
        catch (Exception ex)
        {
            Log.Error("Impression test impossible", ex);
            TestPrintResult.Text = "Échec : " + ex.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private static string? PaperValue(ComboBox combo)
        => combo.SelectedIndex > 0 ? combo.SelectedItem as string : null;

    private void OnSaveClose(object sender, RoutedEventArgs e)
    {
        // The window closes only when SaveAll reports success.
        if (SaveAll(true))
            Close();
    }
}
