/*
 * Runs the operator window: its startup, page navigation, the welcome-screen image, copying and
 * deleting print templates, barcode-scanner ticket settings and the updates page. When the window
 * loads, it clamps its size to the screen, loads every setting, picks the start page and starts a
 * two-second timer that keeps the status and USB display current. The event configuration is
 * loaded once per window, and the template selection (`_templates`, `_offeredIds`, `_mainId`) is
 * changed here before that configuration is saved. The install and rollback actions save all
 * settings first, then set `QuitRequested` and close the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>Réglages de l'appareil photo et leur liste de choix, par identifiant.</summary>
    private readonly Dictionary<ushort, (CameraSetting Setting, ComboBox Box)> _settingBoxes = new();

    private string _comptoirCode = "";

    // Questionnaire.
    private readonly List<QuestionRow> _questionRows = [];
    private readonly List<CaseRow> _caseRows = [];

    // Tirages (photobooths).
    private List<TemplateConfig> _templates = [];
    /// <summary>
    /// Case-insensitive, like the OrdinalIgnoreCase comparisons that DeleteTemplate uses with
    /// `_mainId` and `_event.Modele`.
    /// </summary>
    private HashSet<string> _offeredIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read from App.Camera once, when the window is constructed.
    /// </summary>
    private readonly CameraService _camera = App.Camera;
    /// <summary>
    /// Loaded once per window. DeleteTemplate changes `Modele` on this same object and saves it
    /// right away.
    /// </summary>
    private readonly EventConfig _event = EventConfig.Load();

    /// <summary>Fond de la page d'accueil : image importée.</summary>
    private void ShowWelcomeImage()
    {
        // A null path means no image is chosen. The preview is then cleared and the "no image"
        // label is shown instead.
        var path = EventConfig.AssetPath(_welcomeImage);
        WelcomeImagePreview.Source = path != null ? MainWindow.LoadBitmapFile(path, 400) : null;
        // "Image entière" checked gives Uniform (the whole picture, with bands). Otherwise
        // UniformToFill fills the area and crops.
        WelcomeImagePreview.Stretch = WelcomeWhole.IsChecked == true ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.UniformToFill;
        WelcomeImageNone.Visibility = path == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Mode d'affichage changé (Remplir / Image entière) : ré-affiche l'image déjà choisie.</summary>
    private void OnWelcomeFitChanged(object sender, RoutedEventArgs e) => ShowWelcomeImage();

    private void OnPickWelcomeImage(object sender, RoutedEventArgs e)
    {
        // The filter only narrows the dialog. A typed file name can still have any extension, so
        // the extension is checked again below.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Image de l'écran d'accueil", Filter = "Images (JPG, PNG)|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var source = dialog.FileName;
            var ext = Path.GetExtension(source).ToLowerInvariant();
            if (ext is not (".jpg" or ".jpeg" or ".png")) throw new InvalidDataException("seules les images JPG et PNG sont acceptées");
            // The limit is 40 × 1024 × 1024 = 41,943,040 bytes.
            if (new FileInfo(source).Length > 40L * 1024 * 1024) throw new InvalidDataException("image trop lourde (40 Mo maximum)");
            int width, height;
            using (var stream = File.OpenRead(source))
            {
                // Only the size is needed. A file that cannot be opened as an image throws here
                // and goes to the catch. The stream is closed before the copy.
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(
                    stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                width = frame.PixelWidth;
                height = frame.PixelHeight;
            }
            // Does nothing if the event folder already exists.
            Directory.CreateDirectory(Paths.EventDir);
            // Un nom neuf par choix : pas de collision avec l'ancienne image (déjà chargée) ni de cache de l'écran.
            var name = $"accueil-{DateTime.Now:yyyyMMddHHmmss}{(ext == ".jpeg" ? ".jpg" : ext)}";
            // The name has one-second precision, so overwrite only applies when two images are
            // picked within the same second. ".jpeg" is stored as ".jpg".
            File.Copy(source, Path.Combine(Paths.EventDir, name), overwrite: true);
            // Only the file name is kept. ShowWelcomeImage resolves it through
            // EventConfig.AssetPath.
            _welcomeImage = name;
            ShowWelcomeImage();

            // Remplir rogne l'image (cadrage centré), Image entière ajoute des bandes : on prévient avant que le résultat ne surprenne.
            var ratio = (double)width / height;
            // Width is tested first, so a small image only gets the blur warning. For example,
            // 1920 × 1080 gives a ratio of 1.777…, a gap of 0, and is accepted. 1600 × 1200 gives
            // 1.333…, a gap of 0.444 > 0.05, and gets the crop/bands warning.
            WelcomeImageStatus.Text = width < 1280
                ? $"Image de {width} × {height} px : un peu petite, elle risque d'être floue. Idéal : 1920 × 1080."
                : Math.Abs(ratio - 16.0 / 9) > 0.05
                    ? $"Image de {width} × {height} px (pas au format 16/9) : « Remplir » la rognera, « Image entière » ajoutera des bandes."
                    : $"Image de {width} × {height} px ✓ Elle s'affichera à la fermeture de l'espace opérateur.";
            Log.Info($"Image d'accueil choisie ({width} × {height}).");
        }
        catch (Exception ex)
        {
            // Any failure before the copy, such as a bad extension, the size limit, decoding or
            // I/O, leaves the previous image selected.
            Log.Warn("Image d'accueil refusée : " + ex.Message);
            WelcomeImageStatus.Text = "Image refusée : " + ex.Message;
        }
    }

    private void OnRemoveWelcomeImage(object sender, RoutedEventArgs e)
    {
        // L'ancien fichier reste sur le disque.
        _welcomeImage = null;
        ShowWelcomeImage();
        WelcomeImageStatus.Text = "Image retirée.";
    }

    /// <summary>Demandé dans cette fenêtre (sur la page Mises à jour) : le logiciel fermé redémarre, nouveau ou ancien.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>
    /// A DispatcherTimer, so its ticks run on the UI thread. It is started in Loaded and stopped in
    /// Closed.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(2) };

    public OperatorWindow()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            // Une fenêtre opérateur ne doit pas dépasser l'écran.
            var work = SystemParameters.WorkArea;
            // The window is capped at 97% of the work area. For example, a 1366-pixel-wide work
            // area allows at most 1325.02.
            Width = Math.Min(Width, work.Width * 0.97);
            Height = Math.Min(Height, work.Height * 0.97);
            // The settings are loaded before any page is shown, so the pages open already filled.
            LoadValues();
            LoadEventIdentity();
            // StartPage is matched against the Tag of three navigation buttons only. A null or
            // unknown value falls back to NavEvent.
            var start = StartPage == null
                ? null
                : new[] { NavEvent, NavCamera, NavBorne }.FirstOrDefault(n => (string)n.Tag == StartPage);
            (start ?? NavEvent).IsChecked = true;
            // Code par défaut ("1234" ou vide) : on ouvre la page Borne pour le faire changer.
            if (IsDefaultPin(App.Config.CodeOperateur))
            {
                // A default PIN overrides StartPage: the Borne page is forced and the warning is
                // shown.
                NavBorne.IsChecked = true;
                PinWarning.Visibility = Visibility.Visible;
            }
            Activate();
            RefreshStatus();
            _refresh.Start();
        };
        // Stopping the timer keeps ticks from refreshing controls after the window has closed.
        Closed += (_, _) => _refresh.Stop();
        _refresh.Tick += (_, _) =>
        {
            RefreshStatus();
            // The USB list is only refreshed every two seconds while the event page is visible.
            if (PageEvent.Visibility == Visibility.Visible) RefreshUsb();
        };

        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    /// <summary>Tests UIA : affiche une page sans toucher aux boutons de navigation.</summary>
    internal void ShowPageForTest(string page)
    {
        // Shows the panel whose Name equals `page` and hides the rest. Unlike OnNav, it has no
        // null check and does not scroll.
        foreach (var panel in new UIElement[] { PageCamera, PageEvent, PageFormats, PageShare, PageRgpd, PagePayment, PageComptoir, PageIa, PagePrinter, PageBorne, PageRemote, PageFiles, PageLicence, PageUpdates })
            panel.Visibility = ((FrameworkElement)panel).Name == page ? Visibility.Visible : Visibility.Collapsed;
        UpdateLayout();
    }

    /// <summary>PIN par défaut = "1234" ou vide.</summary>
    private static bool IsDefaultPin(string pin) => pin is "" or "1234" or null;

    private void OnNav(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string equal to a page panel's Name. Any other sender is
        // ignored.
        if (sender is not RadioButton { Tag: string page }) return;
        // Only the panel whose Name matches the Tag stays visible. If no Name matches, every page
        // is hidden. Panels that are still null are skipped.
        foreach (var panel in new UIElement[] { PageCamera, PageEvent, PageFormats, PageShare, PageRgpd, PagePayment, PageComptoir, PageIa, PagePrinter, PageBorne, PageRemote, PageFiles, PageLicence, PageUpdates })
            if (panel is not null) panel.Visibility = ((FrameworkElement)panel).Name == page ? Visibility.Visible : Visibility.Collapsed;
        // Chaque page s'ouvre en haut.
        PageScroll?.ScrollToTop();
    }

    // --- Modèles (tirages / photobooths) ---

    /// <summary>Duplique le tirage sélectionné (nouvel identifiant) pour l'ajuster sans toucher à l'original.</summary>
    private void OnDuplicateTemplate(object sender, RoutedEventArgs e)
    {
        var template = SelectedTemplate();
        if (template is null) return;
        try
        {
            // The folder name comes from the slug of "<name> copie". If it already exists, "-2",
            // "-3", … are tried until a free name is found.
            var id = SessionStore.Slug(template.Nom + " copie");
            var folder = Path.Combine(Paths.TemplatesDir, id);
            var suffix = 2;
            while (Directory.Exists(folder))
                folder = Path.Combine(Paths.TemplatesDir, $"{id}-{suffix++}");

            Directory.CreateDirectory(folder);
            // GetFiles is not recursive: only top-level files are copied, never subfolders. The
            // folder is new, so File.Copy without overwrite does not collide.
            foreach (var file in Directory.GetFiles(template.Dossier))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));

            // The copy is read back from its new folder. A null result is turned into an exception
            // so the catch reports it.
            var copy = TemplateConfig.Load(folder) ?? throw new InvalidDataException("copie illisible");
            copy.Nom = template.Nom + " (copie)";
            // The displayed name gets " (copie)" even though the folder slug was built from "
            // copie".
            Json.Save(Path.Combine(folder, "modele.json"), copy);
            Log.Info($"Modèle « {template.Nom} » dupliqué vers {copy.Identifiant}.");

            // Passing the new identifier makes the copy the selected template after reloading.
            ReloadTemplates(copy.Identifiant);
            TemplateStatus.Text = $"Copie créée : « {copy.Nom} ». Elle est sélectionnée : « Modifier la sélection » pour la personnaliser.";
        }
        catch (Exception ex)
        {
            Log.Error("Duplication du modèle impossible", ex);
            TemplateStatus.Text = "Duplication impossible : " + ex.Message;
        }
    }

    private void OnDeleteTemplate(object sender, RoutedEventArgs e)
    {
        var template = SelectedTemplate();
        if (template is null) return;
        if (MessageBox.Show(this, $"Supprimer définitivement le tirage « {template.Nom} » et ses images ?",
                "Espace opérateur", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        DeleteTemplate(template);
    }

    private void DeleteTemplate(TemplateConfig t)
    {
        // Garde-fou : il faut toujours au moins un tirage.
        if (TemplateConfig.LoadAll().Count <= 1)
        {
            TemplateStatus.Text = "Impossible de supprimer le dernier tirage : créez-en un autre d'abord.";
            return;
        }
        var wasMain = string.Equals(t.Identifiant, _mainId, StringComparison.OrdinalIgnoreCase);

        // Réglages : on sort les références au tirage supprimé.
        // Le prochain tirage proposé (à défaut : le premier restant) prend le relais.
        _offeredIds.Remove(t.Identifiant);
        // Example: the main template A is deleted while {A, B} are offered, so B takes over. If no
        // other template is offered, the first remaining one is used and added to the offered set.
        if (wasMain || string.Equals(t.Identifiant, _event.Modele, StringComparison.OrdinalIgnoreCase))
        {
            var next = _templates.FirstOrDefault(x => x.Identifiant != t.Identifiant && _offeredIds.Contains(x.Identifiant))
                       ?? _templates.First(x => x.Identifiant != t.Identifiant);
            _mainId = next.Identifiant;
            _offeredIds.Add(next.Identifiant);
            _event.Modele = next.Identifiant;
            // The event is saved before the folder is removed. If the deletion fails, the settings
            // already point to the replacement.
            _event.Save();
        }

        try
        {
            // The full path must start with the templates folder followed by a separator. This
            // refuses the templates folder itself and any sibling folder whose name only starts
            // the same way.
            var folder = Path.GetFullPath(t.Dossier);
            if (!folder.StartsWith(Path.GetFullPath(Paths.TemplatesDir) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("dossier inattendu");
            Directory.Delete(folder, recursive: true);
            Log.Info($"Modèle « {t.Nom} » supprimé.");
            ReloadTemplates(null);
            // MainTemplate is read after the reload, so it names the replacement chosen above.
            TemplateStatus.Text = $"Tirage « {t.Nom} » supprimé." +
                (wasMain ? $" « {MainTemplate()?.Nom} » devient le tirage par défaut." : "");
        }
        catch (Exception ex)
        {
            Log.Error("Suppression du modèle impossible", ex);
            TemplateStatus.Text = "Suppression impossible : " + ex.Message;
        }
    }

    private void LoadScannerValues()
    {
        ScannerMode.ItemsSource = new List<Choice>
        {
            new("Désactivée", "desactive"),
            new("Déclenchement : tout code scanné lance la séance", "declenchement"),
            new("Tickets : une séance offerte par ticket imprimé", "tickets"),
        };
        // A stored mode outside the three known values is shown as "desactive".
        ScannerMode.SelectedValue = App.Config.Douchette.Mode is "desactive" or "declenchement" or "tickets"
            ? App.Config.Douchette.Mode : "desactive";
        TicketType.ItemsSource = new List<Choice> { new("Photo", "photo"), new("Photo IA", "ia") };
        // The ticket type is not read from the configuration: it always starts as "photo".
        TicketType.SelectedValue = "photo";
        RefreshTicketStatus();
    }

    private void RefreshTicketStatus()
    {
        var all = Tickets.All();
        // A ticket counts as used when its `Utilise` is not null.
        var used = all.Count(t => t.Utilise is not null);
        TicketStatus.Text = all.Count == 0 ? "Aucun ticket." : $"{all.Count} ticket(s), dont {used} utilisé(s).";
    }

    /// <summary>
    /// With nothing selected, "desactive" is stored.
    /// </summary>
    private void SaveScannerValues() => App.Config.Douchette.Mode = ScannerMode.SelectedValue as string ?? "desactive";

    private void OnTicketsGenerate(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are allowed. Anything that is not an integer from 1 to 500 is refused
        // before generating.
        if (!int.TryParse(TicketCount.Text.Trim(), out var count) || count is < 1 or > 500)
        {
            MessageBox.Show(this, "Nombre de tickets : entre 1 et 500.", "Tickets");
            return;
        }
        try
        {
            var html = Tickets.Generate(count, TicketType.SelectedValue as string ?? "photo", _event.Nom);
            RefreshTicketStatus();
            // UseShellExecute opens the returned path with the application associated with that
            // file type.
            Process.Start(new ProcessStartInfo(html) { UseShellExecute = true });
            // Only a reminder: the scanner mode is not changed here.
            if (ScannerMode.SelectedValue as string != "tickets")
                MessageBox.Show(this, "Tickets créés. Pensez à choisir l'utilisation « Tickets » puis à enregistrer.", "Tickets");
        }
        catch (Exception ex)
        {
            Log.Error("Création des tickets impossible", ex);
            MessageBox.Show(this, "Création des tickets impossible : " + ex.Message, "Tickets");
        }
    }

    private void OnTicketsDelete(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Supprimer tous les tickets ? Ceux déjà imprimés ne fonctionneront plus.", "Tickets",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Not wrapped in a try, unlike generation: an exception from DeleteAll is not caught here.
        Tickets.DeleteAll();
        RefreshTicketStatus();
    }

    // --- Page Mises à jour : automatique / manuelle et bouton Installer ---

    private void LoadUpdateValues()
    {
        // Any stored value other than "manuel" is shown as automatic.
        var manual = App.Config.Maj.Mode == "manuel";
        UpdateModeAuto.IsChecked = !manual;
        UpdateModeManual.IsChecked = manual;
        RefreshUpdateStatus();
    }

    private void SaveUpdateValues() => App.Config.Maj.Mode = UpdateModeManual.IsChecked == true ? "manuel" : "auto";

    private void RefreshUpdateStatus()
    {
        if (UpdateState is null) return;      // page pas encore construite
        var offer = Updates.Updater.Available;
        var ready = Updates.Updater.Ready;
        var readyIsNew = ready is not null && Updates.Updater.IsReady(ready.Version);
        var progress = Updates.Updater.Progress;
        // The state is chosen in priority order: ready, then downloading, then refused, then
        // available, then up to date. For example, if a package is known but IsReady is false and
        // Progress is 42, the text shows "Téléchargement … 42 %".
        if (readyIsNew)
        {
            UpdateState.Text = "Version " + ready!.Version + " prête à installer";
            UpdateState.Foreground = Ok;
        }
        else if (progress is { } percent)
        {
            // When there is no offer, the version is left blank in the text.
            UpdateState.Text = $"Téléchargement de la version {offer?.Version} : {percent} %";
            UpdateState.Foreground = Warning;
        }
        else if (offer is not null && Updates.Updater.IsRefused(offer.Version))
        {
            UpdateState.Text = "Version " + offer.Version + " écartée sur cette borne";
            UpdateState.Foreground = Warning;
        }
        else if (offer is not null)
        {
            UpdateState.Text = "Version " + offer.Version + " disponible";
            UpdateState.Foreground = Warning;
        }
        else
        {
            UpdateState.Text = "✓ Boothéo " + App.Version + " est à jour";
            UpdateState.Foreground = Ok;
        }

        var lines = new List<string> { "Version installée : " + App.Version };
        // The notes come from the ready package if there is one, otherwise from the offer.
        var notes = (ready ?? offer)?.Notes;
        if (!string.IsNullOrWhiteSpace(notes)) lines.Add("Nouveautés : " + notes.Trim());
        // The automatic-install wording needs the "auto" mode and an offer whose Auto flag is
        // true. With no offer, `Auto` counts as true.
        if (readyIsNew)
            lines.Add(App.Config.Maj.Mode == "auto" && (offer?.Auto ?? true)
                ? "Elle s'installera toute seule au prochain démarrage de la borne, ou tout de suite avec « Installer maintenant »."
                : "Elle s'installera quand vous cliquerez sur « Installer maintenant » (ou depuis le tableau de bord).");
        else if (offer is not null && Updates.Updater.IsRefused(offer.Version))
            lines.Add("Elle a été retirée de cette borne (échec au démarrage ou retour en arrière) : installez-la depuis le tableau de bord pour réessayer.");
        // The last error is hidden while a download runs or a version is ready, so it never
        // contradicts the current state.
        if (Updates.Updater.LastError.Length > 0 && progress is null && !readyIsNew)
            lines.Add("Dernier essai : " + Updates.Updater.LastError);
        if (Updates.Updater.LastResult is { } result) lines.Add("Dernière installation : " + result);
        if (Updates.Updater.PreviousVersion is { } previous) lines.Add("Version précédente gardée en secours : " + previous);
        // Shown only when there is no offer, no pairing with the dashboard and no current licence.
        if (offer is null && !App.Config.Distance.Paired && Licensing.Current is null)
            lines.Add("Cette borne n'est reliée ni au tableau de bord ni à une licence : les mises à jour se font avec un nouveau Bootheo.exe.");
        UpdateDetails.Text = string.Join("\n", lines);

        // Install stays disabled until a downloaded version passes IsReady. Rollback is shown only
        // when a previous version exists.
        UpdateInstallButton.IsEnabled = readyIsNew;
        UpdateRollbackButton.Visibility = Updates.Updater.PreviousVersion is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateRollbackButton.Content = Updates.Updater.PreviousVersion is { } back ? "Revenir à la version " + back : "Revenir à la version précédente";
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // The button is disabled while searching so checks cannot overlap. The finally block
        // always re-enables it and refreshes the status.
        UpdateCheckButton.IsEnabled = false;
        UpdateResult.Text = "Recherche…";
        try { UpdateResult.Text = await Updates.Updater.CheckNowAsync(); }
        catch (Exception ex) { UpdateResult.Text = "Recherche impossible : " + ex.Message; }
        finally { UpdateCheckButton.IsEnabled = true; RefreshUpdateStatus(); }
    }

    private void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        var ready = Updates.Updater.Ready;
        // Readiness is checked again at click time, because the status shown may be up to two
        // seconds old.
        if (ready is null || !Updates.Updater.IsReady(ready.Version)) return;
        if (MessageBox.Show(this,
                $"Installer la version {ready.Version} maintenant ?\n\nLe logiciel se ferme et redémarre tout seul (environ 30 secondes). Si la nouvelle version ne démarre pas correctement, l'ancienne revient d'elle-même.",
                "Mise à jour", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // If saving fails, the install does not start. This way the settings entered are on disk
        // before the software closes.
        if (!SaveAll(showMessages: false)) return;
        try { Updates.Updater.StartInstall(ready.Version, "depuis l'espace opérateur"); }
        catch (Exception ex)
        {
            Log.Error("Installation de la mise à jour impossible", ex);
            UpdateResult.Text = ex.Message;
            return;
        }
        // Set only after StartInstall returns without throwing. A failure keeps the window open
        // and shows the message.
        QuitRequested = true;
        Close();
    }

    private void OnRollbackUpdate(object sender, RoutedEventArgs e)
    {
        // With no previous version kept, the click does nothing.
        if (Updates.Updater.PreviousVersion is not { } previous) return;
        if (MessageBox.Show(this,
                $"Revenir à la version {previous} ?\n\nLa version {App.Version} ne sera plus installée d'elle-même sur cette borne. Le logiciel se ferme et redémarre tout seul.",
                "Mise à jour", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Settings are saved before the rollback, for the same reason as before an install.
        if (!SaveAll(showMessages: false)) return;
        try { Updates.Updater.StartRollback("depuis l'espace opérateur"); }
        catch (Exception ex)
        {
            Log.Error("Retour à la version précédente impossible", ex);
            UpdateResult.Text = ex.Message;
            return;
        }
        // Like the install, the window closes only once StartRollback has succeeded.
        QuitRequested = true;
        Close();
    }

}
