/*
 * Starts the kiosk's main window and takes a guest from the attract screen to a chosen format. The
 * constructor wires camera events, attract-screen taps, a hold-to-open PIN corner, the looping
 * result video and activity tracking. On Loaded it starts the AI monitor, restores credit, loads
 * the event, then shows the attract screen and starts the USB watch. LoadEvent rebuilds the
 * templates, session store and appearance from the event file. A tap runs OnAttractTouched, then
 * StartFormatAsync (AI style, template, ticket credit, payment, session), and each step can end
 * the flow. Form helpers build consent toggles, validate steps and feed on-screen keys into the
 * current step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;
using NorlaZa.Borne.UI;

namespace NorlaZa.Borne;

public partial class MainWindow
{
    /// <summary>
    /// Shared camera instance from the application; the constructor subscribes to its live-view
    /// frames and status changes.
    /// </summary>
    private readonly CameraService _camera = App.Camera;
    private EventConfig _event = new();
    private TemplateConfig _template = new();
    private string _pin = "";
    private int _copies = 1;

    /// <summary>
    /// Fires only after three seconds of uninterrupted press on the hot corner, because release or
    /// leaving the corner stops it first.
    /// </summary>
    private readonly DispatcherTimer _hotCornerTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private DateTime _resultCancelArmed = DateTime.MinValue;
    /// <summary>
    /// Volatile, so a filter written on one thread is seen by reads on any other thread without a
    /// lock.
    /// </summary>
    private volatile PhotoFilter _filter = PhotoFilter.Couleur;

    private DateTime _filterPickedAt = DateTime.MinValue;
    private readonly StringBuilder _scanBuffer = new();
    private readonly Stopwatch _scanClock = Stopwatch.StartNew();
    private long _scanLastMs = -1000;

    /// <summary>
    /// Refreshed by every mouse or touch press on the window and by each on-screen keyboard key.
    /// </summary>
    private DateTime _lastActivity = DateTime.UtcNow;
    private readonly OnScreenKeyboard _keyboard = new();
    private readonly DispatcherTimer _formTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Checkbox state keyed by case Id; a case with no entry counts as unchecked in
    /// RequiredCasesChecked.
    /// </summary>
    private Dictionary<string, bool> _caseValues = new();
    private List<CaseConfig> _shownCases = new();
    /// <summary>
    /// The value "qr" bypasses the consent and required-case checks in both UpdateSendButton and
    /// Validate.
    /// </summary>
    private string _channel = "";
    private List<FormStep> _formSteps = new();
    private List<string> _shownConsentTexts = new();
    private List<TemplateConfig> _offeredTemplates = new();

    private readonly DispatcherTimer _usbTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Case-insensitive, so two entries that differ only by letter case count as one.
    /// </summary>
    private readonly HashSet<string> _usbSeen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads App.Config on every access, so each use sees whatever configuration the application
    /// currently holds.
    /// </summary>
    private static BorneConfig Cfg => App.Config;

    public MainWindow()
    {
        InitializeComponent();
        BuildPinPad();

        _camera.LiveViewFrame += OnLiveViewFrame;
        // BeginInvoke queues UpdateCameraStatus on the window's dispatcher instead of running it
        // on the thread that raised the event.
        _camera.StatusChanged += () => Dispatcher.BeginInvoke(UpdateCameraStatus);

        // Doigt ou clic sur l'écran d'accueil : lancer / choisir l'animation.
        AttractLayer.PreviewMouseLeftButtonUp += (_, e) => { e.Handled = true; OnAttractTouched(); };
        AttractLayer.PreviewTouchUp += (_, e) => { e.Handled = true; OnAttractTouched(); };

        // Coin de secours : maintenir appuyé plusieurs secondes pour ouvrir le code PIN.
        HotCorner.PreviewMouseLeftButtonDown += (_, e) => { _hotCornerTimer.Start(); e.Handled = true; };
        HotCorner.PreviewMouseLeftButtonUp += (_, e) => { _hotCornerTimer.Stop(); e.Handled = true; };
        HotCorner.MouseLeave += (_, _) => _hotCornerTimer.Stop();
        HotCorner.PreviewTouchDown += (_, e) => { _hotCornerTimer.Start(); e.Handled = true; };
        HotCorner.PreviewTouchUp += (_, e) => { _hotCornerTimer.Stop(); e.Handled = true; };
        HotCorner.TouchLeave += (_, _) => _hotCornerTimer.Stop();
        // The timer stops itself before opening the PIN, so one long hold opens it once rather
        // than every three seconds.
        _hotCornerTimer.Tick += (_, _) => { _hotCornerTimer.Stop(); ShowPin(); };

        // Vidéo de résultat : lecture en boucle.
        ResultVideo.MediaEnded += (_, _) =>
        {
            // Rewinding to zero before Play on each end makes the result video loop with no limit.
            ResultVideo.Position = TimeSpan.Zero;
            ResultVideo.Play();
        };
        ResultVideo.MediaFailed += (_, e) => Log.Error("Lecture de la vidéo impossible", e.ErrorException);

        KeyDown += OnKeyDown;
        PreviewMouseDown += (_, _) => _lastActivity = DateTime.UtcNow;
        PreviewTouchDown += (_, _) => _lastActivity = DateTime.UtcNow;

        InitShare();
        InitScanner();
        // Any close request is cancelled until _allowClose is true.
        Closing += (_, e) => { if (!_allowClose) e.Cancel = true; };
        // The handler is subscribed before StartMonitor, so reachability changes from the monitor
        // reach UpdateFormatPrices. LoadEvent runs before ShowAttract, so the attract screen
        // already has the event's texts and image when it appears.
        Loaded += (_, _) =>
        {
            AiService.ReachabilityChanged += () =>
                Dispatcher.BeginInvoke(UpdateFormatPrices);
            AiService.StartMonitor();
            RestoreCredit();
            LoadEvent();
            StartIdleAnimations();
            ShowAttract();
            StartUsbWatch();
        };
    }

    /// <summary>
    /// Returns a tappable card bound to a boolean through get and set. A tap flips the value,
    /// redraws the box and re-evaluates the send button. An optional item gets " (facultatif)"
    /// after its text.
    /// </summary>
    private FrameworkElement BuildToggle(string text, Func<bool> get, Action<bool> set, bool required)
    {
        var check = new TextBlock
        {
            Text = "✓",
            FontSize = 40,
            FontWeight = FontWeights.Black,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var box = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(4),
            Margin = new Thickness(0, 0, 26, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = check,
        };
        // A resource reference rather than a fixed brush, so a later change to PrimaryBrush in the
        // resources recolours the box.
        box.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");

        var label = new TextBlock
        {
            Text = text + (required ? "" : " (facultatif)"),
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var row = new DockPanel();
        DockPanel.SetDock(box, Dock.Left);
        row.Children.Add(box);
        row.Children.Add(label);

        var card = new Border
        {
            Padding = new Thickness(26, 20, 26, 20),
            Margin = new Thickness(0, 0, 0, 16),
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(2),
            Child = row,
            Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.MouseLeftButtonUp += (_, _) =>
        {
            set(!get());
            Refresh();
            UpdateSendButton();
        };
        // Initial draw, so the card matches the value that get returns before any tap.
        Refresh();
        return card;

        void Refresh()
        {
            var on = get();
            check.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            // When off, ClearValue drops the PrimaryBrush reference so the box falls back to its
            // default background.
            if (on) box.SetResourceReference(Border.BackgroundProperty, "PrimaryBrush");
            else box.ClearValue(Border.BackgroundProperty);
        }
    }

    /// <summary>
    /// True when every shown case marked Obligatoire has a true entry; with no required cases it is
    /// true. Example: cases A (required, true) and B (required, missing) give false.
    /// </summary>
    private bool RequiredCasesChecked =>
        _shownCases.Where(c => c.Obligatoire).All(c => _caseValues.TryGetValue(c.Id, out var on) && on);

    private void UpdateSendButton()
    {
        // && binds tighter than ||, so the qr channel enables the button alone; any other channel
        // needs both the consent flag and the required cases.
        FormSendButton.IsEnabled = _channel == "qr" || _consentSend && RequiredCasesChecked;
    }

    /// <summary>
    /// Returns the French error to display, or null when the step passes. A consent step checks
    /// only the flags. Other steps trim the value: an empty value fails only when required, and a
    /// filled one is checked by type. Example: a required email of "  " returns "Merci de remplir
    /// ce champ."
    /// </summary>
    private string? Validate(FormStep step)
    {
        var value = step.Value.Trim();
        if (step.Type == "consentement")
        {
            if (_channel == "qr") return null;
            if (!_consentSend) return "Cochez la case d'accord pour recevoir votre création.";
            if (!RequiredCasesChecked) return "Cochez les cases obligatoires pour recevoir votre création.";
            return null;
        }
        if (value.Length == 0)
        {
            return step.Required ? "Merci de remplir ce champ." : null;
        }
        return step.Type switch
        {
            "email" when !ShareService.IsValidEmail(value) => "Cette adresse email ne semble pas valide.",
            "telephone" when ShareService.NormalizePhone(value) == null => "Ce numéro ne semble pas valide.",
            "codepostal" when !ShareService.IsValidPostalCode(value) => "Le code postal doit comporter 5 chiffres.",
            _ => null,
        };
    }

    private void OnKeyboardKey(string key)
    {
        if (_step == null) return;
        _lastActivity = DateTime.UtcNow;
        // Any key clears the previous error message.
        FormError.Text = " ";
        // Length cap per step type. A key is appended only if all of it fits. Example: a postal
        // code "7500" accepts "1" (length 5), but "75001" refuses any further key.
        var max = _step.Type switch
        {
            "codepostal" => 5,
            "telephone" => 20,
            "email" => 120,
            _ => 80,
        };
        if (key == "⌫")
        {
            if (_step.Value.Length > 0)
            {
                // The range drops the last character; an empty value is left unchanged.
                _step.Value = _step.Value[..^1];
            }
        }
        else if (_step.Value.Length + key.Length <= max)
        {
            // Email keys are lowercased before they are appended, so the stored address holds no
            // capitals.
            if (_step.Type == "email")
            {
                key = key.ToLowerInvariant();
            }
            _step.Value += key;
        }
        // The summary names the contact value as typed, so the displayed text stored with the
        // consent names the real recipient.
        if (_step.Id == "_email") FormConsentSummary.Text = $"Votre création sera envoyée à {_step.Value.Trim()}.";
        if (_step.Id == "_telephone") FormConsentSummary.Text = $"Votre création sera envoyée par SMS au {_step.Value.Trim()}.";
        RenderFields();
    }

    /// <summary>
    /// TrySetResult makes a second tap after the form has completed do nothing, and the null check
    /// ignores taps when no form is waiting.
    /// </summary>
    private void OnFormSend(object sender, RoutedEventArgs e) => _formAction?.TrySetResult(1);

    private void OnFormCancel(object sender, RoutedEventArgs e) => _formAction?.TrySetResult(0);

    private static string ThumbnailPath(TemplateConfig t) =>
        Path.Combine(Paths.Root, "vignettes", t.Identifiant + ".jpg");

    private void LoadOfferedTemplates(IReadOnlyList<TemplateConfig> all)
    {
        // The current template always comes first. The event's listed identifiers follow in their
        // order, matched case-insensitively; unknown identifiers and duplicates are skipped.
        var list = new List<TemplateConfig> { _template };
        foreach (var id in _event.ModelesProposes)
        {
            var t = all.FirstOrDefault(x => string.Equals(x.Identifiant, id, StringComparison.OrdinalIgnoreCase));
            if (t != null && list.All(x => !string.Equals(x.Identifiant, t.Identifiant, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(t);
            }
        }
        _offeredTemplates = list;
        // With a single template there is no choice screen, so no thumbnails are rendered.
        if (list.Count < 2) return;

        // Name and date are copied to locals before the background task, so a later event reload
        // does not change what that task draws.
        var name = _event.Nom;
        var date = _event.Date;
        Task.Run(() =>
        {
            foreach (var template in list)
            {
                try
                {
                    // One synthetic 900x600 frame per photo slot; the third argument changes with
                    // the slot index, so the frames differ.
                    var photos = Enumerable.Range(1, template.Photos.Count)
                        .Select(i => SimulatedCamera.Render(900, 600, i * 2.7, "", 85L))
                        .ToList();
                    Compositor.Compose(template, photos, false, ThumbnailPath(template), null, null, "bas_droite", name, date);
                }
                catch (Exception e)
                {
                    // A failed thumbnail is only logged, and the loop moves on to the next
                    // template.
                    Log.Warn("Vignette du modèle « " + template.Nom + " » impossible : " + e.Message);
                }
            }
        });
    }

    private static string TemplateDescription(TemplateConfig t)
    {
        // Example: a template of any other print type with Largeur 1200 and Hauteur 1800 and three
        // slots gives "10x15 portrait · 3 photos".
        var photos = t.Photos.Count > 1 ? $"{t.Photos.Count} photos" : "1 photo";
        return t.TypeTirage switch
        {
            "bandelette" => "2 bandelettes 5x15 · " + photos,
            "panoramique" => "Grand format panoramique · " + photos,
            _ => (t.Largeur < t.Hauteur ? "10x15 portrait" : "10x15 paysage") + " · " + photos,
        };
    }

    private async Task<TemplateConfig?> ChooseTemplateAsync()
    {
        TemplateChoices.Children.Clear();
        // With three or fewer templates the cards, images and titles use the larger sizes.
        var large = _offeredTemplates.Count <= 3;
        foreach (var template in _offeredTemplates)
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var thumb = ThumbnailPath(template);
            content.Children.Add(new Image
            {
                Source = File.Exists(thumb) ? LoadBitmapFile(thumb, 700) : null,
                Height = large ? 360 : 280,
                MaxWidth = large ? 470 : 360,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 20),
            });
            var title = new TextBlock
            {
                Text = template.Nom,
                FontSize = 36,
                FontWeight = FontWeights.Black,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = large ? 470 : 360,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            content.Children.Add(title);
            var description = new TextBlock
            {
                Text = TemplateDescription(template),
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            description.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            content.Children.Add(description);

            var card = new Button
            {
                Style = (Style)FindResource("FormatCard"),
                Width = large ? 540 : 410,
                Margin = new Thickness(16),
                Content = content,
            };
            card.Click += (_, _) =>
            {
                if (!ChoiceTooSoon)
                {
                    _templateChosen?.TrySetResult(template);
                }
            };
            TemplateChoices.Children.Add(card);
        }

        _choiceShownAt = DateTime.UtcNow;
        ShowLayer(TemplateChoiceLayer);
        // Continuations run asynchronously, so a card's TrySetResult returns before the awaiting
        // code resumes, not inside the click handler.
        _templateChosen = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var finished = await Task.WhenAny(_templateChosen.Task, Task.Delay(TimeSpan.FromSeconds(45)));
        var timedOut = finished != _templateChosen.Task;
        // The pick task has already completed when it wins WhenAny, so reading Result does not
        // block.
        var picked = timedOut ? null : _templateChosen.Task.Result;
        // Cleared so taps that arrive after this point find no pending choice and are ignored.
        _templateChosen = null;
        if (picked == null)
        {
            // Back, or a timeout with paid credit, returns to the format choice. A timeout without
            // credit returns to the attract screen.
            if (!timedOut || PaidCredit)
            {
                ShowFormatChoice();
            }
            else
            {
                ShowAttract();
            }
            return null;
        }
        Log.Info($"Tirage choisi : « {picked.Nom} » ({picked.TypeTirage}).");
        return picked;
    }

    /// <summary>
    /// Completes the pending choice with null, which ChooseTemplateAsync treats as going back.
    /// </summary>
    private void OnTemplateChoiceBack(object sender, RoutedEventArgs e) => _templateChosen?.TrySetResult(null);

    /// <summary>
    /// Charge l'événement, le modèle de tirage choisi, la session du jour et l'apparence.
    /// </summary>
    public void LoadEvent()
    {
        _event = EventConfig.Load();
        var all = TemplateConfig.LoadAll();
        // Uses the template named by the event if one is found, or the first loaded one, and
        // otherwise a built-in full-frame template.
        _template = all.ByIdOrFirst(_event.Modele) ?? FallbackTemplate();
        // Must follow the assignment of _template, because the offered list starts with it.
        LoadOfferedTemplates(all);
        _store = new SessionStore(_event);
        ComptoirFeed.SetEvent(_store.EventFolder, _event);

        Theme.Apply(_event);
        AttractTitle.Text = _event.Accueil.Titre;
        AttractSubtitle.Text = _event.Accueil.SousTitre;
        AttractSmiley.Source = Theme.Smiley(Theme.Primary);
        MessageSmiley.Source = Theme.Smiley(Theme.Primary);

        var imagePath = EventConfig.AssetPath(_event.Accueil.Image);
        AttractImage.Source = imagePath != null ? LoadBitmapFile(imagePath, 2560) : null;
        // "entiere" shows the whole image with possible bars; any other value fills the screen and
        // crops.
        AttractImage.Stretch = _event.Accueil.Ajustement == "entiere"
            ? Stretch.Uniform
            : Stretch.UniformToFill;
        // Texts are hidden only when an image exists and the event does not put the texts over it.
        AttractTexts.Visibility = imagePath != null && !_event.Accueil.TextesSurImage
            ? Visibility.Collapsed : Visibility.Visible;

        LiveMirror.ScaleX = _event.MiroirLiveView ? -1 : 1;
        // 0 % = compte à rebours caché.
        var opacity = Math.Clamp(_event.CompteAReboursOpacite, 0, 100) / 100.0;
        CountdownDisc.Opacity = opacity;
        CountdownRing.Visibility = opacity > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShotMirror.ScaleX = _event.MiroirLiveView ? -1 : 1;

        // With ForceCursor set, the window's empty cursor overrides cursors set on child elements;
        // null restores the default.
        Cursor = Cfg.MasquerCurseur ? Cursors.None : null;
        ForceCursor = Cfg.MasquerCurseur;

        var gallery = ShareService.GalleryLink(_event);
        // The QR box needs both a gallery link and the event option; the QR image is still built
        // whenever a link exists.
        GalleryQrBox.Visibility = gallery != null && _event.Partage.GalerieSurAccueil
            ? Visibility.Visible : Visibility.Collapsed;
        if (gallery != null)
        {
            GalleryQrImage.Source = QrBitmap(gallery);
        }

        BuildFormatCards();
        PauseSmiley.Source = Theme.Smiley(Theme.Primary);
        ApplyPauseState();
        Log.Info($"Événement chargé : « {_event.Nom} » – modèle « {_template.Nom} » – formats : {string.Join(", ", EnabledFormats())}.");
        UpdateCameraStatus();
    }

    private static TemplateConfig FallbackTemplate()
    {
        Log.Warn("Aucun modèle trouvé : photo plein cadre sans décor.");
        // One slot covering the whole 1800x1200 canvas, so the photo fills the print.
        return new TemplateConfig
        {
            Nom = "Plein cadre",
            Largeur = 1800,
            Hauteur = 1200,
            Photos = { new PhotoSlot { X = 0, Y = 0, Largeur = 1800, Hauteur = 1200 } },
        };
    }

    private List<GuestFormat> EnabledFormats()
    {
        var list = new List<GuestFormat>();
        if (_event.Formats.Photo) list.Add(GuestFormat.Photo);
        if (_event.Formats.Gif) list.Add(GuestFormat.Gif);
        if (_event.Formats.Boomerang) list.Add(GuestFormat.Boomerang);
        if (_event.Formats.Video) list.Add(GuestFormat.Video);
        // Photo is the fallback when the event enables no format. Example: all formats off with AI
        // conditions met gives [Photo, PhotoIa].
        if (list.Count == 0) list.Add(GuestFormat.Photo);
        // AI photo needs the machine option, a configured service, at least one event style and
        // the "ia" licence. Reachability is checked by the callers.
        if (Cfg.OptionIa && AiService.Configured && _event.Ia.Styles.Count > 0 && Core.Licensing.Has("ia"))
        {
            list.Add(GuestFormat.PhotoIa);
        }
        return list;
    }

    /// <summary>Première pression sur l'accueil (ticket : d'abord le scan du ticket).</summary>
    private async void OnAttractTouched()
    {
        // Ignored while a session, payment, maintenance, the PIN pad or a remote pause is active.
        if (_busy || _paying || _maintenance || PinLayer.Visibility == Visibility.Visible || Cfg.Distance.PauseActive) return;
        // A second tap after the format screen has opened does nothing.
        if (AttractLayer.Visibility != Visibility.Visible || FormatLayer.Visibility == Visibility.Visible) return;

        if (TicketRequired && !PaidCredit)
        {
            await ShowMessageAsync("Scannez votre ticket",
                "Présentez votre ticket devant le lecteur pour commencer.", 3000);
            ShowAttract();
            return;
        }
        var enabled = EnabledFormats();
        // AI photo counts only while the service is reachable. Example: Photo plus PhotoIa with AI
        // unreachable leaves one format, which starts directly.
        var enabledUsable = enabled.Where(f => f != GuestFormat.PhotoIa || AiService.Available).ToList();
        if (enabledUsable.Count == 1)
        {
            await StartFormatAsync(enabledUsable[0]);
        }
        else
        {
            ShowFormatChoice();
        }
    }

    /// <summary>
    /// Lance la session d'un format.
    /// </summary>
    private async Task StartFormatAsync(GuestFormat format)
    {
        // Each step below returns early when the guest backs out, so no later step runs.
        if (_busy || _paying || _maintenance) return;

        // Photo IA : style d'abord.
        if (format == GuestFormat.PhotoIa)
        {
            _iaStyle = await ChooseIaStyleAsync();
            if (_iaStyle == null) return;
        }

        // Avant l'argent : on propose le choix du modèle.
        _sessionTemplate = null;
        // The template choice is offered only for the plain photo format and only when more than
        // one template is on offer.
        if (format == GuestFormat.Photo && _offeredTemplates.Count > 1)
        {
            _sessionTemplate = await ChooseTemplateAsync();
            if (_sessionTemplate == null) return;
        }

        // Price and credit are both in cents. A ticket that does not cover this format sends the
        // guest back to the format choice.
        if (TicketRequired && PriceFor(format) > CreditCents)
        {
            await ShowMessageAsync("Pas compris dans votre ticket",
                "Choisissez une autre animation, ou demandez un ticket « photo IA ».", 3500);
            ShowFormatChoice();
            return;
        }

        if (Cfg.Paiement.Actif)
        {
            var paid = await RunPaymentAsync(format);
            if (!paid) return; // abandon ou échec
            // Pause and maintenance are checked again because either can start while payment is in
            // progress.
            if (Cfg.Distance.PauseActive || _maintenance)
            {
                // Borne mise en pause pendant le paiement : on ne tire pas.
                ShowAttract();
                return;
            }
        }

        await RunSessionAsync(format);
    }

    /// <summary>
    /// Taps on template cards within 600 ms of the choice screen appearing are ignored.
    /// </summary>
    private bool ChoiceTooSoon => DateTime.UtcNow - _choiceShownAt < TimeSpan.FromMilliseconds(600);

    private async void ShowFormatChoice()
    {
        UpdateFormatPrices();
        _choiceShownAt = DateTime.UtcNow;
        ShowLayer(FormatLayer);
        // Each showing gets a new version number, so only the latest delay may act.
        var version = ++_formatScreenVersion;
        await Task.Delay(TimeSpan.FromSeconds(30));
        // Example: the screen is shown as version 5 and shown again 20 seconds later as version 6.
        // When the first delay ends at 30 seconds, 5 no longer matches, so nothing happens.
        if (version == _formatScreenVersion &&
            FormatLayer.Visibility == Visibility.Visible && !_busy && !PaidCredit)
        {
            ShowAttract();
        }
    }
}
