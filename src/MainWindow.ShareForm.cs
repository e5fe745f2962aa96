/*
 * Runs the kiosk's sharing flow from the result screen. RunShareAsync builds a list of form steps
 * (a contact field, the questionnaire questions where enabled, then a consent step) and hands them
 * to RunWizardAsync. It then records the consent in ConsentRegister and either sends the email or
 * SMS or shows the QR codes. RunWizardAsync shows a single page: RenderConsent builds its GDPR
 * text and toggles once, and RenderFields redraws the fields from scratch after every tap. The
 * consent flags, case values and shown texts are fields written during the wizard and read by
 * RunShareAsync afterwards, so the entry can only be built once the wizard has returned true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.UI;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne;

public partial class MainWindow
{
    /// <summary>
    /// The creation currently on the result screen; RunShareAsync does nothing while it is null.
    /// </summary>
    private Creation? _creation;
    /// <summary>
    /// Set for the whole share flow so a second tap cannot start a parallel one; it stays set when
    /// a QR overlay is left on screen.
    /// </summary>
    private bool _shareBusy;
    /// <summary>
    /// Completed by the form's buttons: 0 means cancel, and any other value asks for validation. A
    /// fresh source is created for each round of the wizard loop.
    /// </summary>
    private TaskCompletionSource<int>? _formAction;   // "Envoyer" / "Annuler"
    /// <summary>
    /// The text field being typed into: it gets the caret, the highlighted border and drives the
    /// keyboard mode. Null hides the keyboard.
    /// </summary>
    private FormStep? _step;
    private bool _consentSend;
    private bool _consentAnswers;
    private bool _consentMarketing;
    /// <summary>
    /// The caret rectangle of the field being edited, recreated on every RenderFields call.
    /// </summary>
    private Rectangle? _caret;

    /// <summary>
    /// Leaves the result screen for a sharing channel (email, SMS or QR). The customer fills in the
    /// contact field and the questionnaire (where applicable) and gives their consent; the consent is
    /// recorded, then the email/SMS is sent or the QR codes are shown.
    /// </summary>
    private async Task RunShareAsync(string channel)
    {
        // Either guard returns before anything is hidden, so a repeated tap leaves the screen
        // untouched.
        if (_creation is null || _shareBusy) return;
        _shareBusy = true;
        RetakeButton.Visibility = Visibility.Collapsed;
        ResultCancelButton.Visibility = Visibility.Collapsed;
        ResultFilterPanel.Visibility = Visibility.Collapsed;

        // Local copies so that a change of _event or _creation during the awaits below does not
        // affect this run.
        var ev = _event; var creation = _creation;
        // When true, the finally block leaves _shareBusy set because a QR overlay stays on screen.
        bool keepOverlay = false;
        try
        {
            var q = ev.Questionnaire;
            // Email and SMS use the questionnaire whenever it is active and has questions; QR uses
            // it only when PourQrAussi is also set.
            bool wantsQuestionnaire = q.Actif && q.Questions.Count > 0 && (channel != "qr" || q.PourQrAussi);
            // A plain QR share with no questionnaire skips the form and consent recording
            // entirely.
            if (channel == "qr" && !wantsQuestionnaire) { ShowQr(creation, ev); keepOverlay = true; return; }

            var steps = new List<FormStep>();
            if (channel == "email") steps.Add(new FormStep { Id = "_email", Label = "Votre adresse email", Type = "email", Required = true });
            if (channel == "sms") steps.Add(new FormStep { Id = "_telephone", Label = "Votre numéro de portable", Type = "telephone", Required = true });
            if (wantsQuestionnaire)
                foreach (var question in q.Questions)
                    steps.Add(new FormStep { Id = question.Id, Label = question.Libelle, Type = question.Type, Required = question.Obligatoire, Options = question.Options, IsQuestion = true });
            // This step has no field of its own: RunWizardAsync drops it from the rendered fields,
            // and RenderConsent draws the toggles instead.
            steps.Add(new FormStep { Id = "_consentement", Label = "Avant d'envoyer", Type = "consentement" });

            // The result movie is paused while the customer fills in the form, and resumed afterwards.
            PauseResultVideo(true);
            // Resolves false when the customer cancels, true once every field and the consent
            // checks pass validation.
            var ok = await RunWizardAsync(steps, channel, ev, wantsQuestionnaire);
            PauseResultVideo(false);
            // On cancel nothing is recorded or sent, and the result layer is shown again.
            if (!ok) { ShowLayer(ResultLayer); return; }

            // Both lookups give null for the channel not in use, since only one contact step was
            // added.
            var email = steps.FirstOrDefault(s => s.Id == "_email")?.Value.Trim();
            var phone = ShareService.NormalizePhone(steps.FirstOrDefault(s => s.Id == "_telephone")?.Value);
            // Answers are kept only when the questionnaire consent was ticked. Empty answers are
            // dropped, so an untouched optional question is absent from the dictionary.
            var answers = _consentAnswers
                ? steps.Where(s => s.IsQuestion && s.Value.Trim().Length > 0).ToDictionary(s => s.Id, s => s.Value.Trim())
                : new Dictionary<string, string>();

            // Make sure the creation is shared and get its token.
            string token = App.Share.EnsureShared(creation, ev);

            // Record the consent, except for a plain QR display with nothing answered or ticked.
            if (channel != "qr" || answers.Count > 0 || _consentMarketing || _caseValues.Values.Any(v => v))
                ConsentRegister.Add(ev.Id, new ConsentEntry
                {
                    Evenement = ev.Nom, Borne = Cfg.NomBorne, Jeton = token, Canal = channel,
                    Email = email, Telephone = phone, Reponses = answers,
                    ConsentementEnvoi = _consentSend,
                    ConsentementQuestionnaire = _consentAnswers && answers.Count > 0,
                    ConsentementMarketing = _consentMarketing,
                    Cases = _shownCases.ToDictionary(c => c.Id, c => _caseValues.TryGetValue(c.Id, out var v) && v),
                    CasesTextes = _shownCases.ToDictionary(c => c.Id, c => ShareService.Fill(c.Texte.Trim(), ev)),
                    CasesObligatoires = _shownCases.Where(c => c.Obligatoire).Select(c => c.Id).ToList(),
                    Expire = DateTime.Now.AddDays(Math.Clamp(ev.Partage.ConservationDonneesJours, 1, 365)),
                    TexteAffiche = $"{FormConsentSummary.Text} | {string.Join(" | ", _shownConsentTexts)} | {FormConsentInfo.Text}",
                });

            switch (channel)
            {
                case "email":
                    // Sending is skipped when no address was found; the success message below is
                    // shown either way.
                    if (email is not null) { App.Share.SendEmail(creation, ev, email); ShareEmailText.Text = "Email ✓"; }
                    break;
                case "sms":
                    if (phone is not null) { App.Share.SendSms(creation, ev, phone); ShareSmsText.Text = "SMS ✓"; }
                    break;
                // For QR the result layer comes back first and the QR overlay is raised over it,
                // and the flow returns without a message.
                case "qr":
                    ShowLayer(ResultLayer);
                    ShowQr(creation, ev);
                    keepOverlay = true;
                    return;
            }

            // Outbox.Online only selects the wording: sent now, or queued until the kiosk is
            // connected.
            bool online = App.Share.Outbox.Online;
            await ShowMessageAsync(
                channel == "sms" ? "SMS envoyé !" : "C'est envoyé !",
                online ? "Votre création arrive dans quelques instants."
                    : "Elle partira automatiquement dès que la borne sera connectée à internet.", 2600);
            ShowLayer(ResultLayer);
        }
        catch (Exception ex)
        {
            // Any exception in the flow, including from sending or recording, ends up here and the
            // customer is sent back to the result screen.
            Log.Error("Partage " + channel + " impossible", ex);
            await ShowMessageAsync("Oups !", "L'envoi n'a pas pu être préparé. Prévenez l'équipe !", 3000);
            ShowLayer(ResultLayer);
        }
        finally
        {
            // Releasing the busy flag lets the customer share again, except while a QR overlay is
            // kept up.
            if (!keepOverlay) _shareBusy = false;
            // Counts the end of the flow as activity.
            _lastActivity = DateTime.UtcNow;
        }
    }

    private void PauseResultVideo(bool pause)
    {
        // Does nothing while the movie is hidden, so a photo result is never started by the resume
        // call.
        if (ResultVideo.Visibility != Visibility.Visible) return;   // only while the result movie is on screen
        // Playback errors are swallowed so the share flow can go on without the movie.
        try { if (pause) ResultVideo.Pause(); else ResultVideo.Play(); } catch { }
    }

    /// <summary>
    /// Shows the codes: the online album, and the venue Wi-Fi + the address used on that Wi-Fi.
    /// </summary>
    private void ShowQr(Creation creation, EventConfig ev)
    {
        // Calling EnsureShared again here lets ShowQr work both right after the wizard and on the
        // direct QR path.
        string token = App.Share.EnsureShared(creation, ev);
        string? album = App.Share.AlbumLink(token);
        string? local = App.Share.LocalLink(token);

        // Each panel shows only when its link exists, so either code can appear alone.
        QrOnlinePanel.Visibility = album != null ? Visibility.Visible : Visibility.Collapsed;
        if (album != null)
        {
            QrImage.Source = QrBitmap(album);
            QrHint.Text = App.Share.Outbox.Online
                ? "Votre création sera en ligne dans quelques secondes."
                : "Pas de réseau pour l'instant : gardez le lien, votre création y apparaîtra dès que la borne sera connectée.";
        }

        // The Wi-Fi settings feed the Wi-Fi QR code and its caption, both drawn only when a local
        // link exists.
        var wifi = Cfg.Partage.WifiLocal;
        bool hasLocal = local is not null;
        QrLocalPanel.Visibility = hasLocal ? Visibility.Visible : Visibility.Collapsed;
        // When the album panel is also shown, the local panel gets a 2-unit left border with 56
        // units of margin and padding as a divider; alone, it gets none of these.
        QrLocalPanel.BorderThickness = new Thickness(album is not null ? 2 : 0, 0, 0, 0);
        QrLocalPanel.Margin = new Thickness(album is not null ? 56 : 0, 0, 0, 0);
        QrLocalPanel.Padding = new Thickness(album is not null ? 56 : 0, 0, 0, 0);
        if (hasLocal)
        {
            // The first code joins the venue Wi-Fi and the second opens the local address, which
            // is only reachable on that network.
            WifiQrImage.Source = QrBitmap(ShareService.WifiQrPayload(wifi));
            LocalQrImage.Source = QrBitmap(local!);
            WifiName.Text = "Réseau « " + wifi.Nom + " »";
        }

        QrLayer.Visibility = Visibility.Visible;
        // Logs the token through Outbox.Tok rather than printing it in full.
        Log.Info("QR code affiché pour " + Outbox.Tok(token) + ".");
    }

    internal static BitmapSource QrBitmap(string text)
    {
        var code = QrCode.Encode(text);
        // Adds a 2-module light border on each side: a 21-module code gives a 25 by 25 image, one
        // pixel per module.
        int n = code.Size + 4;
        var pixels = new byte[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int cx = x - 2, cy = y - 2;
                // Pixels in the border fall outside 0..Size-1 and stay light; only in-range dark
                // modules are painted.
                bool dark = cx >= 0 && cy >= 0 && cx < code.Size && cy < code.Size && code[cx, cy];
                // Dark modules use gray 30 rather than pure black; light modules are white.
                pixels[y * n + x] = dark ? (byte)30 : (byte)255;
            }
        // Gray8 uses one byte per pixel, so the row stride equals the width n.
        var img = BitmapSource.Create(n, n, 96, 96, PixelFormats.Gray8, null, pixels, n);
        // Freezing makes the bitmap read-only and usable from any thread.
        img.Freeze();
        return img;
    }

    // ================================================================ wizard

    /// <summary>Shows the single-page form: fields, then the consent toggles, all at once. False = cancelled.</summary>
    private async Task<bool> RunWizardAsync(List<FormStep> steps, string channel, EventConfig ev, bool withQuestionnaire)
    {
        // All consent state is reset so nothing from a previous customer carries over.
        _consentSend = false; _consentAnswers = false; _consentMarketing = false;
        _caseValues = new Dictionary<string, bool>();
        _shownCases = new List<CaseConfig>();
        _channel = channel;
        // The consent step is kept out of the field list; its checks run separately through
        // Validate below.
        _formSteps = steps.Where(x => x.Type != "consentement").ToList();
        // Focus starts on the first text field; if there is none, _step is null and the keyboard
        // stays hidden.
        _step = _formSteps.FirstOrDefault(IsTextField);
        FormStepText.Text = withQuestionnaire ? ev.Questionnaire.Titre : "";
        FormTitle.Text = channel switch
        {
            "email" => "Recevoir ma création par email",
            "sms" => "Recevoir ma création par SMS",
            _ => "Avant d'afficher votre QR code",
        };
        // A single space rather than an empty string, which presumably keeps the error line's
        // height.
        FormError.Text = " ";
        // Consent comes first so that _shownCases and _caseValues exist before anything else reads
        // them.
        RenderConsent(channel, ev, withQuestionnaire, steps);
        RenderFields();
        FormFieldsScroll.ScrollToTop();
        ShowLayer(FormLayer);
        _formTimer.Start();

        try
        {
            for (; ; )
            {
                // RunContinuationsAsynchronously stops the code after the await from running
                // inside the caller of SetResult.
                _formAction = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                _lastActivity = DateTime.UtcNow;
                int action = await _formAction.Task;
                _formAction = null;
                // Returning here goes through finally, so the timer stops and the focus is cleared
                // on cancel too.
                if (action == 0) return false;

                // Validate returns null for a valid step, and only the first failing field is
                // reported. For example, an empty required email fails before an unanswered later
                // question.
                var bad = _formSteps.Select(st => (Step: st, Error: Validate(st))).FirstOrDefault(x => x.Error != null);
                if (bad.Step != null)
                {
                    FormError.Text = bad.Step.Label + " : " + bad.Error;
                    // Focus moves to the failing field when it is a text field, so the keyboard
                    // opens on it.
                    if (IsTextField(bad.Step)) _step = bad.Step;
                    RenderFields();
                    continue;
                }
                // A throwaway consent step runs the consent checks after all fields have passed.
                string? consentError = Validate(new FormStep { Type = "consentement" });
                if (consentError != null) { FormError.Text = consentError; continue; }
                break;
            }
            return true;
        }
        finally
        {
            _formTimer.Stop();
            // Clearing these also stops any late input from reaching a field of a finished form.
            _step = null; _caret = null; _formAction = null;
        }
    }

    /// <summary>
    /// These five types are typed with the on-screen keyboard; other types are drawn as buttons or
    /// not at all.
    /// </summary>
    private static bool IsTextField(FormStep s) => s.Type is "texte" or "email" or "telephone" or "codepostal" or "nombre";

    private static string Placeholder(FormStep s) => s.Type switch
    {
        "email" => "prenom.nom@exemple.fr",
        "telephone" => "06 12 34 56 78",
        "codepostal" => "56100",
        _ => "Touchez pour écrire",
    };

    /// <summary>Draws the single page: every field at once, one tappable zone per text field.</summary>
    private void RenderFields()
    {
        // The whole list is rebuilt on every call, so each tap or selection redraws from the
        // current step values.
        FormFields.Children.Clear();
        _caret = null;
        var primary = (Brush)FindResource("PrimaryBrush");

        foreach (var field in _formSteps)
        {
            var header = new TextBlock
            {
                Text = field.Label + (field.Required ? "" : " (facultatif)"),
                FontSize = 28, FontWeight = FontWeights.ExtraBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 0, 0, 8),
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
            block.Children.Add(header);

            if (IsTextField(field))
            {
                // Compared by reference, so the edited field is the exact step object held in
                // _step.
                bool editing = ReferenceEquals(field, _step);
                var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                line.Children.Add(new TextBlock
                {
                    Text = field.Value.Length > 0 ? field.Value : Placeholder(field),
                    FontSize = 40, FontWeight = FontWeights.Bold,
                    Foreground = field.Value.Length > 0
                        ? new SolidColorBrush(Color.FromRgb(30, 43, 43))
                        : new SolidColorBrush(Color.FromRgb(165, 179, 179)),
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 900,
                });
                if (editing)
                {
                    _caret = new Rectangle { Width = 4, Height = 46, Fill = primary, Margin = new Thickness(4, 0, 0, 0) };
                    // With an empty field the caret goes before the placeholder, marking where
                    // typing starts; otherwise it follows the text.
                    if (field.Value.Length == 0) line.Children.Insert(0, _caret);   // the caret leads when the field is empty
                    else line.Children.Add(_caret);
                }
                var well = new Border
                {
                    Height = 96, Background = Brushes.White, CornerRadius = new CornerRadius(22),
                    BorderThickness = new Thickness(editing ? 4 : 2),
                    BorderBrush = editing ? primary : new SolidColorBrush(Color.FromRgb(217, 227, 226)),
                    Padding = new Thickness(30, 0, 30, 0), Child = line, Cursor = Cursors.Hand,
                };
                // Tapping a field moves focus to it and redraws, which also switches the keyboard
                // mode.
                well.MouseLeftButtonUp += (_, _) => { _step = field; _lastActivity = DateTime.UtcNow; RenderFields(); };
                block.Children.Add(well);
            }
            else if (field.Type is "choix" or "ouinon")
            {
                // Yes/no questions always offer Oui and Non; choice questions use their configured
                // options.
                var options = field.Type == "ouinon" ? new List<string> { "Oui", "Non" } : field.Options;
                var row = new WrapPanel();
                // Blank options are skipped, so they never produce an empty button.
                foreach (var option in options.Where(o => !string.IsNullOrWhiteSpace(o)))
                {
                    bool selected = field.Value == option;
                    var pick = new Button
                    {
                        Content = option, Style = (Style)FindResource(selected ? "PrimaryButton" : "SecondaryButton"),
                        MinWidth = 0, FontSize = 28, Padding = new Thickness(34, 14, 34, 14),
                        Margin = new Thickness(0, 0, 14, 14),
                    };
                    pick.Click += (_, _) =>
                    {
                        // Tapping the selected option clears it only on an optional question; a
                        // required one stays selected.
                        field.Value = selected && !field.Required ? "" : option;
                        _lastActivity = DateTime.UtcNow;
                        RenderFields();
                    };
                    row.Children.Add(pick);
                }
                block.Children.Add(row);
            }

            FormFields.Children.Add(block);
        }

        bool editingText = _step != null;
        // The keyboard is shown exactly when a text field has focus.
        KeyboardHost.Visibility = editingText ? Visibility.Visible : Visibility.Collapsed;
        if (editingText)
        {
            // Postal codes and numbers share the numeric layout; unknown text types fall back to
            // the text layout.
            _keyboard.Mode = _step!.Type switch
            {
                "email" => KeyboardMode.Email,
                "telephone" => KeyboardMode.Phone,
                "codepostal" or "nombre" => KeyboardMode.Numeric,
                _ => KeyboardMode.Text,
            };
            if (_keyboard.Mode == KeyboardMode.Text)
                _keyboard.SetShift(_step.Value.Length == 0 || _step.Value.EndsWith(' ') || _step.Value.EndsWith('-'));
        }
    }

    /// <summary>GDPR section: what is sent, what is optional, retention, organizer, data protection.</summary>
    private void RenderConsent(string channel, EventConfig ev, bool withQuestionnaire, List<FormStep> all)
    {
        string organisateur = ev.Rgpd.Organisateur;
        // The recipient is read from the step values as they stand when this method runs; QR has
        // none.
        string? recipient = channel switch
        {
            "email" => all.FirstOrDefault(s => s.Id == "_email")?.Value.Trim(),
            "sms" => all.FirstOrDefault(s => s.Id == "_telephone")?.Value.Trim(),
            _ => null,
        };

        FormConsentSummary.Text = channel switch
        {
            "email" => $"Votre création sera envoyée à {recipient}.",
            "sms" => $"Votre création sera envoyée par SMS au {recipient}.",
            _ => "Votre QR code s'affichera juste après.",
        };

        // The shown texts in order (sending consent, then the questionnaire consent, then per-case entries), saved with the consent proof.
        _shownConsentTexts = new List<string>();

        FormConsentToggles.Children.Clear();
        // Only email and SMS get the required sending consent; the true argument is in the same
        // position as each case's Obligatoire flag.
        if (channel is "email" or "sms")
        {
            var sendText = channel == "email"
                ? "J'accepte que mon adresse email soit utilisée pour m'envoyer ma création."
                : "J'accepte que mon numéro soit utilisé pour m'envoyer ma création par SMS.";
            _shownConsentTexts.Add(sendText);
            FormConsentToggles.Children.Add(BuildToggle(sendText, () => _consentSend, v => _consentSend = v, true));
        }
        if (withQuestionnaire)
        {
            var qText = "J'accepte que mes réponses au questionnaire soient transmises à " + organisateur + ".";
            // The saved text carries a "(facultatif)" marker that the on-screen toggle label does
            // not.
            _shownConsentTexts.Add(qText + " (facultatif)");
            FormConsentToggles.Children.Add(BuildToggle(qText, () => _consentAnswers, v => _consentAnswers = v, false));
        }

        // Extra cases apply only to email and SMS; cases with blank text are skipped, so they are
        // neither shown nor recorded.
        _shownCases = channel is "email" or "sms"
            ? ev.Rgpd.Cases.Where(c => !string.IsNullOrWhiteSpace(c.Texte)).ToList()
            : new List<CaseConfig>();
        foreach (var c in _shownCases)
        {
            string id = c.Id;
            string text = ShareService.Fill(c.Texte.Trim(), ev);
            // Every shown case starts unticked, and its toggle calls UpdateSendButton so the send
            // button follows required cases.
            _caseValues[id] = false;
            _shownConsentTexts.Add(text + (c.Obligatoire ? " (obligatoire)" : " (facultatif)"));
            FormConsentToggles.Children.Add(BuildToggle(text,
                () => _caseValues.TryGetValue(id, out var v) && v,
                v => { _caseValues[id] = v; UpdateSendButton(); },
                c.Obligatoire));
        }

        // Same clamps as the consent entry: stored data lasts 1 to 365 days, and the album lasts 1
        // to 730 days.
        int days = Math.Clamp(ev.Partage.ConservationDonneesJours, 1, 365);
        int albumDays = Math.Clamp(ev.Partage.ConservationAlbumJours, 1, 730);
        // The QR channel leaves out the sentence on how contact details are used, since none are
        // collected; the provider named depends on whether email goes out over SMTP.
        FormConsentInfo.Text =
            "Responsable du traitement : " + organisateur + ". Base légale : votre consentement, que vous pouvez retirer à tout moment. " +
            (channel == "qr" ? "" :
            "Vos coordonnées servent uniquement à vous envoyer votre création (" +
            (channel == "email" && App.Config.Partage.UsesSmtp ? "envoi depuis notre messagerie" : "envoi par notre prestataire Brevo") + "). ") +
            (withQuestionnaire ? "Vos réponses ne sont transmises à " + organisateur + " que si vous cochez la case correspondante. " : "") +
            $"Conservation : {days} jours sur la borne, puis effacement ; votre création reste en ligne {albumDays} jours (hébergement Infomaniak). " +
            (ShareService.GalleryLink(ev) is not null ? "Elle figure aussi dans la galerie privée de l'événement, visible par les personnes qui en ont le lien ; vous pouvez l'en retirer depuis votre lien personnel. " : "") +
            "Accès, rectification, effacement : " + ev.Rgpd.ContactDroits +
            ". Vous pouvez aussi saisir la CNIL (cnil.fr).";

        // Scannable link to the privacy page; falls back to the album's confidentialite.php when none is configured.
        string? privacyUrl = ev.Rgpd.UrlConfidentialite;
        // The fallback appends the page name directly to AlbumBaseUrl and applies only when that
        // base is not empty.
        if (string.IsNullOrWhiteSpace(privacyUrl) && Cfg.Partage.AlbumBaseUrl().Length > 0)
            privacyUrl = Cfg.Partage.AlbumBaseUrl() + "confidentialite.php";
        // With no privacy address at all, the privacy QR box is hidden.
        PrivacyQrBox.Visibility = string.IsNullOrWhiteSpace(privacyUrl) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(privacyUrl)) PrivacyQrImage.Source = QrBitmap(privacyUrl);

        FormSendButton.Content = channel == "qr" ? "Afficher mon QR code" : "Envoyer";
        // Sets the button's initial state once every toggle has been built.
        UpdateSendButton();
    }
}
