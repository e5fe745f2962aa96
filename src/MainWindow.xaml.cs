/*
 * Manages the kiosk's paid session credit, the card payment flow, the AI-photo flow and the
 * maintenance and pause screens. Credit in cents lives in one property whose setter writes or
 * deletes credit.json. RestoreCredit reloads that file at startup, and an approved payment adds to
 * the credit. Guest choices use TaskCompletionSource fields that button handlers complete and the
 * flow awaits with a timeout, so a tap only counts while such a field is set. Remote maintenance
 * calls go through Dispatcher.Invoke, so the IsIdle check and the switch to the maintenance screen
 * both run on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Payment;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Style taken by RunPhotoIaAsync, which clears it on entry and throws if it is null.
    /// </summary>
    private StyleIa _iaStyle;
    /// <summary>
    /// Set only while ChooseIaStyleAsync is waiting; a card click completes it with a style and the
    /// back button completes it with null.
    /// </summary>
    private TaskCompletionSource<StyleIa> _iaStyleChosen;
    private int _creditCents;          // crédit de séance restant (centimes), repris depuis credit.json au démarrage
    private DateTime _paidAt;          // horodatage de la séance
    /// <summary>Crédit de séance restant, en centimes : peut financer plusieurs formats.</summary>
    private int CreditCents
    {
        get => _creditCents;
        set
        {
            // Negative assignments are stored as 0, which deletes the file.
            value = Math.Max(0, value);
            // An unchanged value returns early, so the file is not rewritten.
            if (_creditCents == value)
                return;
            _creditCents = value;
            try
            {
                // The file holds "<unix seconds> <cents>", the format RestoreCredit parses; when
                // no payment time has been recorded, the current time is used.
                var at = new DateTimeOffset(_paidAt == default ? DateTime.UtcNow : _paidAt).ToUnixTimeSeconds();
                // At zero credit the file is removed, so a restart restores nothing.
                if (value > 0)
                    File.WriteAllText(CreditFile, $"{at} {value}");
                else
                    File.Delete(CreditFile);
            }
            catch (Exception e)
            {
                // A write failure is only logged; the in-memory credit still changes.
                Log.Warn("Crédit de séance non enregistré : " + e.Message);
            }
        }
    }
    /// <summary>
    /// Set for the whole of RunPaymentAsync and cleared in its finally block; while it is set,
    /// IsIdle is false.
    /// </summary>
    private bool _paying;              // paiement en cours : le lecteur est occupé
    /// <summary>Séance de maintenance à distance.</summary>
    private volatile bool _maintenance;
    /// <summary>
    /// Token source of the current payment attempt, so the cancel button can stop the attempt in
    /// progress; it is null between attempts.
    /// </summary>
    private CancellationTokenSource _paymentCts;
    private IPaymentTerminal _terminal;
    private string _lastPreviewSent;
    private volatile bool _operatorOpen;
    private FilterVariants _variants;
    private long _scanStartMs;
    private const int FormInactivitySeconds = 90;
    private SessionStore _store;
    private volatile bool _busy;
    private bool _allowClose;
    private int _frameInFlight;
    private int _formatScreenVersion;
    private TaskCompletionSource<int> _resultChoice;
    private TaskCompletionSource<bool> _stopRecording;
    private FrameRecording _recording;
    private DispatcherTimer _previewTimer;
    private DateTime _choiceShownAt;
    private TaskCompletionSource<bool> _cancel;
    private TaskCompletionSource<bool> _filterChosen;
    private int _pinFailures;
    private DateTime _pinLockedUntil;
    /// <summary>
    /// Only when this is true can a simulated terminal take a paid session and the simulate button
    /// appear.
    /// </summary>
    public bool PaymentTestMode { get; set; }
    private TemplateConfig _sessionTemplate;
    private bool _usbPending;
    private TaskCompletionSource<TemplateConfig> _templateChosen;
    public string LastPhotoPath { get; private set; }
    /// <summary>
    /// Despite the extension, the content is the plain two-number text written by the CreditCents
    /// setter.
    /// </summary>
    private static string CreditFile => Path.Combine(Paths.Root, "credit.json");
    /// <summary>
    /// True as soon as any cents remain, even if they fall short of a format's price.
    /// </summary>
    private bool PaidCredit => CreditCents > 0;

    /// <summary>Code discret d'une nouvelle séance, si l'événement l'active et qu'un album en ligne est configuré.</summary>
    private string NewDiscreetCode()
    {
        // Returns null, meaning no code, when the event disables discreet codes or the album base
        // URL is empty.
        if (!_event.CodeDiscret.Actif || Cfg.Partage.AlbumBaseUrl().Length <= 0)
            return null;
        return ShareService.NewCode();
    }

    /// <summary>Texte imprimé sur la photo pour retrouver la séance en ligne.</summary>
    private string StampText(string code)
    {
        if (code == null)
            return null;
        // With the default text, a site value and a code produce "<site> · code <formatted code>";
        // a custom text may use either placeholder or neither.
        var text = string.IsNullOrWhiteSpace(_event.CodeDiscret.Texte) ? "{site} · code {code}" : _event.CodeDiscret.Texte;
        return text.Replace("{site}", ShareService.CodeSite(_event))
                   .Replace("{code}", ShareService.FormatCode(code));
    }

    private void PublishCode(string code)
    {
        // Nothing to publish until a creation exists.
        if (_creation == null)
            return;
        bool hasGallery = ShareService.GalleryLink(_event) != null;
        // Publishing goes ahead if there is a code or a gallery link; with neither, it stops here.
        if (code == null && !hasGallery)
            return;
        // The code is attached before EnsureShared, so the shared creation carries it.
        if (code != null)
            _creation.Code = code;
        // A sharing error is logged, not thrown, so the guest flow continues.
        try
        {
            App.Share.EnsureShared(_creation, _event);
        }
        catch (Exception e)
        {
            Log.Error("Mise en ligne avec code discret impossible", e);
        }
    }

    private void UpdateResultCode()
    {
        var code = _creation?.Code;
        // The chip is collapsed when the creation has no code or there is no creation.
        ResultCodeChip.Visibility = code != null ? Visibility.Visible : Visibility.Collapsed;
        if (code == null)
            return;
        ResultCode.Text = ShareService.FormatCode(code);
        ResultCodeSite.Text = "sur " + ShareService.CodeSite(_event);
    }

    /// <summary>Choix du style IA ; toucher un style vaut accord d'envoi. Null si aucun style, retour ou délai dépassé.</summary>
    private async Task<StyleIa> ChooseIaStyleAsync()
    {
        // Styles missing a name or an instruction are dropped; if none remain, null comes back and
        // no screen is shown.
        var styles = _event.Ia.Styles
            .Where(s => !string.IsNullOrWhiteSpace(s.Nom) && !string.IsNullOrWhiteSpace(s.Consigne))
            .ToList();
        if (styles.Count == 0)
            return null;

        IaConsentText.Text = "En touchant un style, vous acceptez que votre photo soit envoyée à un service d'intelligence artificielle (fal.ai) uniquement pour la transformer. Elle n'y est pas conservée. "
                             + $"Responsable : {_event.Rgpd.Organisateur} – {_event.Rgpd.ContactDroits}.";
        IaStyles.Children.Clear();
        foreach (var style in styles)
        {
            var label = new TextBlock
            {
                Text = style.Nom,
                FontSize = 44,
                FontWeight = FontWeights.Black,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference, not a fixed brush, so the label follows later changes to
            // TextBrush.
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var card = new Button
            {
                Style = (Style)FindResource("FormatCard"),
                Width = 360,
                Height = 190,
                Margin = new Thickness(18),
                Content = label
            };
            // Each card's lambda captures its own style; taps refused by ChoiceTooSoon are
            // ignored, and taps after the wait ends hit a null field.
            card.Click += (_, _) =>
            {
                if (!ChoiceTooSoon)
                    _iaStyleChosen?.TrySetResult(style);
            };
            IaStyles.Children.Add(card);
        }

        _choiceShownAt = DateTime.UtcNow;
        ShowLayer(IaStyleLayer);
        // Asynchronous continuations keep the rest of this method from running inside the click
        // handler's TrySetResult call.
        _iaStyleChosen = new TaskCompletionSource<StyleIa>(TaskCreationOptions.RunContinuationsAsynchronously);
        var chosenTask = _iaStyleChosen.Task;
        // After 45 s without a choice the result is null, the same as the back button.
        var chosen = await Task.WhenAny(chosenTask, Task.Delay(TimeSpan.FromSeconds(45))) == chosenTask ? chosenTask.Result : null;
        // Cleared at once so taps after the wait change nothing.
        _iaStyleChosen = null;
        if (chosen == null)
        {
            // A guest who still has credit returns to the format choice to spend it; otherwise the
            // attract screen is shown.
            if (PaidCredit)
                ShowFormatChoice();
            else
                ShowAttract();
            return null;
        }
        Log.Info("Photo IA : style « " + chosen.Nom + " » choisi (accord d'envoi donné à l'écran).");
        return chosen;
    }

    private void OnIaStyleBack(object sender, RoutedEventArgs e)
    {
        // A null result takes the same path as the timeout in ChooseIaStyleAsync.
        _iaStyleChosen?.TrySetResult(null);
    }

    /// <summary>Photo IA : une prise de vue, transformée par le service d'IA puis mise en page.</summary>
    private async Task RunPhotoIaAsync()
    {
        // The style is used once; a second call without a new choice throws.
        var style = _iaStyle ?? throw new InvalidOperationException("Aucun style choisi.");
        _iaStyle = null;
        // The AI flow always uses the colour filter, whatever was chosen before.
        _filter = PhotoFilter.Couleur;

        await EnterLiveAsync("Prenez la pose !", false);
        ShowShotBadge(style.Nom);
        ShowLive();
        SetLiveMessage("Regardez l'objectif !");
        // The configured countdown is kept within 1 to 10 s: 0 becomes 1 and 15 becomes 10.
        await CountdownAsync(Math.Clamp(_event.CompteARebours, 1, 10));
        var photo = await TakePictureAsync();
        SetLiveMessage("C'est dans la boîte !");
        await Task.Delay(800);
        // Live view is turned off unless the configuration keeps it permanent.
        if (!Cfg.LiveViewPermanent)
            _camera.SetLiveView(false);

        ShowMessage("L'IA vous transforme…", $"Style « {style.Nom} » : environ 20 secondes", true);
        var store = _store;
        var sessionId = store.NewSessionId();
        // The original is saved before the AI call, so it stays on disk if the transform fails.
        store.SaveOriginals(sessionId, new[] { photo });

        byte[] result;
        try
        {
            var sw = Stopwatch.StartNew();
            // The style instruction is followed by a fixed English suffix asking the service to
            // keep the people unchanged and add no text.
            var prompt = style.Consigne.Trim()
                         + " Keep every person recognizable: same faces, facial features, skin tone, expressions, hairstyle, number of people and poses. Do not add or remove people. No text, no watermark.";
            // CancellationToken.None: the guest cannot abort the transform from here.
            result = await AiService.TransformAsync(photo, prompt, _event.MiroirPhoto, CancellationToken.None);
            Log.Info($"Séance {sessionId} : image IA reçue en {sw.Elapsed.TotalSeconds:0.0} s ({style.Nom}).");
        }
        catch (Exception e)
        {
            Log.Error($"Séance {sessionId} : transformation IA impossible", e);
            // The failure is rethrown as AiServiceException for the caller, with the original as
            // the inner exception.
            throw new AiServiceException("Transformation IA impossible.", e);
        }

        var template = IaTemplate();
        var composite = store.CompositePath(sessionId);
        var code = NewDiscreetCode();
        var stamp = StampText(code);
        // Event values are read here on the UI thread; the background lambda uses only these
        // locals.
        var stampPosition = _event.CodeDiscret.Position;
        var eventName = _event.Nom;
        var eventDate = _event.Date;
        await Task.Run(() =>
        {
            // The AI image is saved as an original under the session id plus "_ia", beside the
            // camera shot.
            store.SaveOriginals(sessionId + "_ia", new[] { result });
            Compositor.Compose(template, new[] { result }, false, composite, null, stamp, stampPosition, eventName, eventDate);
        });

        _creation = new Creation { Type = "photo", Fichiers = { composite } };
        if (code != null)
            _creation.Code = code;
        LastPhotoPath = composite;

        var copies = await ShowPhotoResultAsync(composite, template, false);
        // A negative copy count means the guest deleted the photo: the composite is removed and
        // nothing is published or journaled.
        if (copies < 0)
        {
            _creation = null;
            LastPhotoPath = null;
            try
            {
                File.Delete(composite);
            }
            catch (Exception e)
            {
                Log.Warn("Suppression de la photo IA annulée impossible : " + e.Message);
            }
            await ShowMessageAsync("Photo supprimée", "À tout de suite pour un nouveau sourire", 2000);
            return;
        }
        // Publishing and the journal entry (one photo, the chosen copies) happen only for a kept
        // photo.
        PublishCode(code);
        store.AppendJournal(sessionId, "photo_ia", 1, copies, template.Identifiant);
    }

    /// <summary>Modèle à une seule photo pour l'IA : celui de l'événement s'il convient, sinon le premier trouvé.</summary>
    private TemplateConfig IaTemplate()
    {
        // The event template is used when it has exactly one photo; otherwise the first loaded
        // one-photo template that is not a strip, then the fallback.
        if (_template.Photos.Count == 1)
            return _template;
        return TemplateConfig.LoadAll().FirstOrDefault(t => t.Photos.Count == 1 && !t.Bandelette) ?? FallbackTemplate();
    }

    /// <summary>Reprend une séance payée non utilisée (moins de 24 h) après un redémarrage.</summary>
    private void RestoreCredit()
    {
        try
        {
            if (!File.Exists(CreditFile))
                return;
            // A file with only the timestamp takes the current configured price as its credit.
            var parts = File.ReadAllText(CreditFile).Trim().Split(' ');
            long seconds = long.Parse(parts[0], CultureInfo.InvariantCulture);
            int cents = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : Cfg.Paiement.PrixCentimes;
            var paidAt = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            // Credit survives a restart only within 24 h: paid 23 h ago it is kept, paid 25 h ago
            // or at 0 cents the file is deleted.
            if (DateTime.UtcNow - paidAt < TimeSpan.FromHours(24) && cents > 0)
            {
                _paidAt = paidAt;
                // The field is set directly, skipping the setter's file write, and clamped to
                // 1–50000 cents.
                _creditCents = Math.Clamp(cents, 1, 50000);
                Log.Info("Séance payée non utilisée reprise après redémarrage.");
            }
            else
            {
                File.Delete(CreditFile);
            }
        }
        catch (Exception e)
        {
            // On a parse error the file stays in place and the credit remains 0.
            Log.Warn("Lecture du crédit de séance impossible : " + e.Message);
        }
    }

    /// <summary>Terminal selon la configuration ; si le type configuré change, on en reprend un nouveau au prochain besoin.</summary>
    private IPaymentTerminal Terminal
    {
        get
        {
            // Any configured value other than "nayax" selects the simulation terminal.
            string wanted = Cfg.Paiement.Terminal == "nayax" ? "nayax" : "simulation";
            // The cached terminal is replaced when its Name does not start with the wanted prefix,
            // so a config change takes effect on the next access.
            if (_terminal == null || !_terminal.Name.StartsWith(wanted == "nayax" ? "Nayax" : "Simulation", StringComparison.Ordinal))
                _terminal = PaymentTerminals.Create(wanted);
            return _terminal;
        }
    }

    /// <summary>Prix du format choisi, en centimes, borné de 0,10 € à 500 €. Les formats IA ont leur propre prix.</summary>
    private int PriceFor(GuestFormat format)
        => Math.Clamp(IsIaFormat(format) ? Cfg.Paiement.PrixIaCentimes : Cfg.Paiement.PrixCentimes, 10, 50000);

    private static bool IsIaFormat(GuestFormat format) => format == GuestFormat.PhotoIa;

    /// <summary>Montant en euros, pour l'affichage.</summary>
    public static string Euros(int cents)
        => (cents / 100.0).ToString("0.00", CultureInfo.GetCultureInfo("fr-FR")) + " €";

    /// <summary>True si le paiement passe (éventuellement après réessai). Séance offerte ⇒ toujours True.</summary>
    private async Task<bool> RunPaymentAsync(GuestFormat format)
    {
        // Only the shortfall is charged: a price of 800 with 500 credit asks for 300, and with 900
        // credit nothing is charged.
        var amount = PriceFor(format) - CreditCents;
        if (amount <= 0)
            return true;                    // crédit suffisant : séance offerte
        _paying = true;
        var terminal = Terminal;
        PaymentPrice.Text = Euros(amount);
        PaymentWhat.Text = PaidCredit ? $"complément pour : {Label(format)}" : $"la séance « {Label(format)} »";
        PaymentStatus.Text = " ";
        PaymentHint.Text = "Présentez votre carte ou votre téléphone sur le lecteur";
        // The simulate button appears only for a simulated terminal in test mode.
        PaymentSimulate.Visibility = terminal is SimulatedTerminal && PaymentTestMode ? Visibility.Visible : Visibility.Collapsed;
        ShowLayer(PaymentLayer);

        try
        {
            // Outside test mode, a simulated terminal refuses every paid session.
            if (terminal is SimulatedTerminal && !PaymentTestMode)
            {
                Log.Warn("Séance payante refusée : aucun lecteur de paiement réel n'est configuré.");
                await ShowMessageAsync("Paiement indisponible", "La borne ne peut pas encaisser pour le moment. Prévenez l'équipe, merci !", 4000);
                return false;
            }
            // A real terminal that is not ready gets one request only to obtain its error message
            // for the log; the session is then refused.
            if (!terminal.Ready && terminal is not SimulatedTerminal)
            {
                var probe = await terminal.RequestAsync(amount, CancellationToken.None);
                Log.Warn("Paiement impossible : " + probe.Message);
                await ShowMessageAsync("Paiement indisponible", "Le lecteur de carte ne répond pas. Prévenez l'équipe, merci !", 4000);
                return false;
            }

            // Only a decline leads to another attempt; a cancel or timeout ends at once, and three
            // declines return false.
            const int maxAttempts = 3;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // The timeout is kept within 20–300 s (10 becomes 20), and the countdown uses the
                // same value.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(Cfg.Paiement.DelaiSecondes, 20, 300)));
                _paymentCts = cts;
                var countdown = CountdownPaymentAsync(cts.Token, Math.Clamp(Cfg.Paiement.DelaiSecondes, 20, 300));

                var result = await terminal.RequestAsync(amount, cts.Token);
                // Cleared before cancelling so the cancel button cannot act on a finished attempt.
                _paymentCts = null;
                cts.Cancel();      // arrête le décompte
                // Awaited so the countdown clears its label before the next screen update.
                await countdown;

                switch (result.Outcome)
                {
                    case PaymentOutcome.Approved:
                        // The time is set before the credit so the setter writes this timestamp to
                        // the file.
                        _paidAt = DateTime.UtcNow;
                        // Credit now equals the price: 500 already held plus 300 paid gives 800.
                        CreditCents += amount;
                        Log.Info($"Paiement accepté : {amount / 100.0:0.00} € ({terminal.Name}).");
                        PaymentStatus.Text = " ";
                        await ShowMessageAsync("Merci !", "Paiement accepté, c'est parti !", 1500);
                        return true;
                    case PaymentOutcome.Declined:
                        Log.Info("Paiement refusé : " + result.Message);
                        PaymentStatus.Text = "Paiement refusé, réessayez avec une autre carte.";
                        break;
                    default:    // Cancelled ou Unavailable (délai, arrêt demandé)
                        Log.Info("Paiement annulé ou délai dépassé.");
                        return false;
                }
            }
            return false;
        }
        finally
        {
            _paymentCts = null;
            _paying = false;
            // The attract screen appears only when no credit is left; a guest who has paid or
            // holds partial credit stays where they are.
            if (!PaidCredit)
                ShowAttract();
        }
    }

    /// <summary>Affiche le temps restant avant retour à l'accueil, jusqu'à l'annulation du jeton.</summary>
    private async Task CountdownPaymentAsync(CancellationToken ct, int seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested)
        {
            // Whole seconds left, truncated: with 60 s and 12.6 s elapsed this shows 48.
            int left = Math.Max(0, seconds - (int)sw.Elapsed.TotalSeconds);
            PaymentCountdown.Text = $"Retour à l'accueil dans {left} s";
            try
            {
                // The label refreshes every 500 ms; cancelling the token ends the loop.
                await Task.Delay(500, ct);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
        PaymentCountdown.Text = "";
    }

    private void OnPaymentCancel(object sender, RoutedEventArgs e)
    {
        // Cancels only the current attempt's token; between attempts the field is null and the
        // click does nothing.
        _paymentCts?.Cancel();
    }

    private void OnPaymentSimulate(object sender, RoutedEventArgs e)
    {
        // Approval is simulated only in test mode and only if the current terminal is the
        // simulated one.
        if (PaymentTestMode)
            (Terminal as SimulatedTerminal)?.SimulateApproval();
    }

    /// <summary>Pause planifiée : le visuel et le message suivent la configuration.</summary>
    private void ApplyPauseState()
    {
        var on = Cfg.Distance.PauseActive;
        PauseText.Text = string.IsNullOrWhiteSpace(Cfg.Distance.PauseMessage) ? "Borne momentanément indisponible" : Cfg.Distance.PauseMessage;
        PauseLayer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Libre et assez calme pour une mise à jour discrète. Un crédit non utilisé bloque pendant 15 minutes après le paiement.</summary>
    public bool IsIdle => !_busy && !_paying && !_operatorOpen && !_maintenance
                          && PinLayer.Visibility != Visibility.Visible
                          && FormLayer.Visibility != Visibility.Visible
                          && QrLayer.Visibility != Visibility.Visible
                          && (!PaidCredit || DateTime.UtcNow - _paidAt > TimeSpan.FromMinutes(15));

    /// <summary>Réserve la borne pour une maintenance : n'aboutit que si elle est réellement libre.</summary>
    public bool TryBeginMaintenance()
    {
        // Runs on the UI thread so the idle check and the switch to maintenance cannot interleave
        // with guest actions; it can be called from another thread.
        return Dispatcher.Invoke(() =>
        {
            if (!IsIdle)
                return false;
            // Once set, IsIdle turns false, so a second call fails until EndMaintenance.
            _maintenance = true;
            ShowMaintenance(true);
            return true;
        });
    }

    /// <summary>Fin de maintenance : retour à l'attente normale (la configuration décide de la pause planifiée).</summary>
    public void EndMaintenance()
    {
        Dispatcher.Invoke(() =>
        {
            // Clearing the flag lets IsIdle pass again; the pause screen then follows the
            // configuration.
            _maintenance = false;
            ShowMaintenance(false);
        });
    }

    /// <summary>Écran de mise à jour, ou retour à l'état de pause configuré.</summary>
    private void ShowMaintenance(bool on)
    {
        if (on)
        {
            // Reuses the pause layer with a fixed text; ApplyPauseState restores the configured
            // one.
            PauseText.Text = "Mise à jour en cours, un instant…";
            PauseLayer.Visibility = Visibility.Visible;
            return;
        }
        // Retour : la configuration décide du message de pause.
        ApplyPauseState();
    }

}
