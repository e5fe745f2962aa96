/*
 * Copies the operator screen's sharing, privacy and questionnaire fields into the event settings
 * and the app-wide sharing config. It also drives the send queue, connection tests, personal-data
 * export and erase, the public gallery link and the template gallery. Every test handler first
 * calls ApplyKeysNow, which copies the fields, saves the config and applies it, so each test runs
 * with what is on screen. The template gallery keeps its own state in _templates, _mainId,
 * _selectedId and _offeredIds, which ReloadTemplates seeds once from the event. Each click changes
 * that state and rebuilds every tile through BuildGallery, while RenderThumbnailsAsync renders
 * stale thumbnails in the background and rebuilds again when any file was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    // ===== Partage : lecture des champs =====

    /// <summary>Copie les champs de l'onglet Partage dans les objets de configuration.</summary>
    private void SaveShareValues()
    {
        // Code discret
        _event.CodeDiscret.Actif = CodeActive.IsChecked == true;
        // With no position selected, "bas_droite" is stored, the same corner passed when
        // thumbnails are rendered.
        _event.CodeDiscret.Position = CodePosition.SelectedValue as string ?? "bas_droite";
        // Blank or whitespace-only text stores null rather than an empty string.
        _event.CodeDiscret.Site = string.IsNullOrWhiteSpace(CodeSite.Text) ? null : CodeSite.Text.Trim();

        // Album
        var sharing = App.Config.Partage;
        sharing.AlbumUrl = AlbumUrl.Text.Trim();
        // An empty box leaves the stored protected key untouched, so a key changes only when a new
        // one is typed; ApplyKeysNow empties these boxes after saving.
        if (AlbumKey.Password.Length > 0)
            sharing.AlbumCle = Secret.ProtectString(AlbumKey.Password.Trim());
        if (BrevoKey.Password.Length > 0)
            sharing.BrevoCle = Secret.ProtectString(BrevoKey.Password.Trim());
        // Any state other than the SMTP option being checked selects "brevo".
        sharing.ModeEmail = EmailModeSmtp.IsChecked == true ? "smtp" : "brevo";
        sharing.SmtpServeur = string.IsNullOrWhiteSpace(SmtpServer.Text) ? null : SmtpServer.Text.Trim();
        // An unparsable or out-of-range port, such as "0" or "70000", keeps the previous port
        // instead of failing.
        if (int.TryParse(SmtpPort.Text.Trim(), out int port) && port is > 0 and < 65536) sharing.SmtpPort = port;
        sharing.SmtpSecurite = SmtpSecurity.SelectedValue as string ?? "starttls";
        sharing.SmtpUtilisateur = string.IsNullOrWhiteSpace(SmtpUser.Text) ? null : SmtpUser.Text.Trim();
        // Unlike the two keys above, the SMTP password is protected without trimming, so leading
        // or trailing spaces stay part of it.
        if (SmtpPassword.Password.Length > 0)
            sharing.SmtpMotDePasse = Secret.ProtectString(SmtpPassword.Password);
        // An address that fails IsValidEmail is ignored and the earlier sender kept.
        if (ShareService.IsValidEmail(SenderEmail.Text)) sharing.ExpediteurEmail = SenderEmail.Text.Trim();
        if (SenderName.Text.Trim().Length > 0) sharing.ExpediteurNom = SenderName.Text.Trim();
        // Keeps only letters and digits, then caps the result at 11 characters: "Photo-Booth Paris
        // 1" becomes "PhotoBoothParis1" (16) and is stored as "PhotoBoothP"; input with no letters
        // or digits keeps the old sender.
        string sms = new(SmsSender.Text.Where(char.IsLetterOrDigit).ToArray());
        if (sms.Length > 0) sharing.ExpediteurSms = sms.Length > 11 ? sms[..11] : sms;

        // Wifi local : secours réseau du lieu.
        // Le mot de passe reste tel que saisi : le puces seraient prises pour le vrai.
        sharing.WifiLocal.Active = WifiActive.IsChecked == true;
        if (WifiName.Text.Trim().Length > 0) sharing.WifiLocal.Nom = WifiName.Text.Trim();
        // Stored even when empty, so clearing the box clears the saved Wi-Fi password.
        sharing.WifiLocal.MotDePasse = WifiPassword.Text;
        // Only ports 1024 to 65535 are accepted; anything else keeps the previous port.
        if (int.TryParse(WifiPort.Text, out int wifiPort) && wifiPort >= 1024 && wifiPort <= 65535)
            sharing.WifiLocal.Port = wifiPort;

        // Par séance
        var share = _event.Partage;
        share.Qr = ShareQr.IsChecked == true;
        share.Email = ShareEmail.IsChecked == true;
        share.Sms = ShareSms.IsChecked == true;
        // With nothing selected, the retention setting is left unchanged; Convert.ToInt32 turns
        // the item's Value into a number of days.
        if (AlbumDaysCombo.SelectedItem is Choice albumChoice) share.ConservationAlbumJours = Convert.ToInt32(albumChoice.Value);
        if (DataDaysCombo.SelectedItem is Choice dataChoice) share.ConservationDonneesJours = Convert.ToInt32(dataChoice.Value);
        share.Galerie = GalleryEnabled.IsChecked == true;
        share.GalerieSurAccueil = GalleryOnWelcome.IsChecked == true;
        // A token is created only the first time the gallery is saved enabled and is kept when it
        // is later disabled, so the gallery link stays the same across toggles.
        if (share.Galerie && string.IsNullOrEmpty(share.GalerieJeton))
            share.GalerieJeton = ShareService.NewGalleryToken();
        if (EmailSubject.Text.Trim().Length > 0) share.ObjetEmail = EmailSubject.Text.Trim();
        // Windows line breaks are turned into "\n" before storing.
        if (EmailBody.Text.Trim().Length > 0) share.MessageEmail = EmailBody.Text.Replace("\r\n", "\n").Trim();
        if (SmsBody.Text.Trim().Length > 0) share.MessageSms = SmsBody.Text.Trim();

        // RGPD par séance.
        var rgpd = _event.Rgpd;
        if (RgpdOrganizer.Text.Trim().Length > 0) rgpd.Organisateur = RgpdOrganizer.Text.Trim();
        if (RgpdContact.Text.Trim().Length > 0) rgpd.ContactDroits = RgpdContact.Text.Trim();
        // Unlike organizer and contact, the privacy link can be cleared back to null by emptying
        // the box.
        rgpd.UrlConfidentialite = RgpdUrl.Text.Trim().Length > 0 ? RgpdUrl.Text.Trim() : null;
        rgpd.ConsentementMarketing = false;    // L'option marketing a été retirée : forcée à faux.
        // The checkbox list and the questionnaire questions are replaced wholesale with what the
        // screen currently holds.
        rgpd.Cases = ReadCases();

        // Questionnaire d'accueil.
        var questions = _event.Questionnaire;
        questions.Actif = QuestionnaireActive.IsChecked == true;
        questions.PourQrAussi = QuestionnaireForQr.IsChecked == true;
        questions.Questions = ReadQuestions();
    }

    // ===== File d'envoi =====

    private void OnOutboxKick(object sender, RoutedEventArgs e)
    {
        // The status text is set right away; the outcome of the new attempt is not awaited here.
        App.Share.Outbox.Kick();
        OutboxError.Text = "Envoi relancé…";
    }

    private void OnOutboxRetry(object sender, RoutedEventArgs e)
    {
        // RetryFailed returns how many failed jobs went back in the queue; zero gets its own
        // message.
        int count = App.Share.Outbox.RetryFailed();
        OutboxError.Text = count == 0 ? "Aucun envoi en échec." : $"{count} envoi(s) remis en file d'envoi.";
    }

    /// <summary>
    /// Order matters: fields are copied before the config is saved, and saved before ApplySettings
    /// so the share service picks up new keys; the password boxes are emptied last, once their
    /// values are stored in protected form.
    /// </summary>
    private void ApplyKeysNow()
    {
        // Enregistre et applique tout de suite les réglages partage, sans fermer l'espace opérateur.
        SaveShareValues();
        App.TrySaveConfig();
        App.Share.ApplySettings();
        // Les mots de passe ne sont jamais rechargés dans les boîtes de saisie : on les efface.
        AlbumKey.Password = "";
        BrevoKey.Password = "";
        SmtpPassword.Password = "";
    }

    private void OnEmailModeChanged(object sender, RoutedEventArgs e)
    {
        // Le bloc SMTP n'est affiché que si le mode SMTP est actif.
        SmtpPanel.Visibility = EmailModeSmtp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fills server, port and security; the username is filled from the sender address only when it
    /// is still empty.
    /// </summary>
    private void OnSmtpPresetInfomaniak(object sender, RoutedEventArgs e)
    {
        SmtpServer.Text = "mail.infomaniak.com";
        SmtpPort.Text = "587";
        SmtpSecurity.SelectedValue = "starttls";
        if (SmtpUser.Text.Trim().Length == 0) SmtpUser.Text = SenderEmail.Text.Trim();
        SmtpTestResult.Text = "  Identifiant = adresse email complète, mot de passe de la boîte mail.";
    }

    /// <summary>
    /// Unlike the other preset, this one leaves the username box as it is.
    /// </summary>
    private void OnSmtpPresetGmail(object sender, RoutedEventArgs e)
    {
        SmtpServer.Text = "smtp.gmail.com";
        SmtpPort.Text = "587";
        SmtpSecurity.SelectedValue = "starttls";
        SmtpTestResult.Text = "  Gmail : utilisez un « mot de passe d'application » (compte Google → Sécurité), pas le mot de passe habituel.";
    }

    private async void OnTestSmtp(object sender, RoutedEventArgs e)
    {
        // Settings are saved and applied first, so the test uses the values now on screen.
        ApplyKeysNow();
        SmtpTestResult.Text = "  Test en cours…";
        // The check runs on a thread-pool thread so the window stays responsive; the await resumes
        // on the UI thread, where the result text is written.
        string message = await Task.Run(() => App.Share.Outbox.TestSmtp());
        SmtpTestResult.Text = "  " + message;
    }

    private async void OnTestAlbum(object sender, RoutedEventArgs e)
    {
        ApplyKeysNow();
        AlbumTestResult.Text = "  Test en cours…";
        string message = await Task.Run(() => App.Share.Outbox.TestAlbum());
        AlbumTestResult.Text = "  " + message;
    }

    private async void OnTestBrevo(object sender, RoutedEventArgs e)
    {
        ApplyKeysNow();
        BrevoTestResult.Text = "  Test en cours…";
        string message = await Task.Run(() => App.Share.Outbox.TestBrevo());
        BrevoTestResult.Text = "  " + message;
    }

    /// <summary>Envoie un email factice à l'adresse saisie, via la file d'envoi (les tentatives sont traçables).</summary>
    private void OnTestEmail(object sender, RoutedEventArgs e)
    {
        // The dummy email goes through the normal queue, so it follows the same sending path as
        // real messages and shows up in the queue view.
        ApplyKeysNow();
        string address = TestRecipient.Text.Trim();
        if (!ShareService.IsValidEmail(address))
        {
            TestSendResult.Text = "Saisissez une adresse email valide.";
            return;
        }
        // Jeton "test" marks the job as a test rather than a real share.
        App.Share.Outbox.EnqueueMessage(new MessageJob
        {
            Canal = "email",
            Destinataire = address,
            Jeton = "test",
            Objet = "Test de la borne " + App.Config.NomBorne,
            Texte = "Ceci est un email de test envoyé par la borne " + App.Config.NomBorne + ".\nSi vous le recevez, les envois fonctionnent !"
        });
        TestSendResult.Text = "Email de test mis en file d'envoi : surveillez « File d'envoi » ci-dessus.";
    }

    private void OnTestSms(object sender, RoutedEventArgs e)
    {
        ApplyKeysNow();
        // NormalizePhone returns null for an unusable number, the only rejection checked before
        // queueing.
        string phone = ShareService.NormalizePhone(TestRecipient.Text);
        if (phone == null)
        {
            TestSendResult.Text = "Saisissez un numéro de portable valide.";
            return;
        }
        App.Share.Outbox.EnqueueMessage(new MessageJob
        {
            Canal = "sms",
            Destinataire = phone,
            Jeton = "test",
            Texte = "Test de la borne " + App.Config.NomBorne + " : les SMS fonctionnent !"
        });
        TestSendResult.Text = "SMS de test mis en file d'envoi (crédits SMS Brevo nécessaires).";
    }

    // ===== RGPD =====

    private void OnExportData(object sender, RoutedEventArgs e)
    {
        // The suggested name is the event's slug plus today's date, for example
        // "<slug>_donnees_<yyyy-MM-dd>.csv".
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exporter les données collectées",
            FileName = $"{SessionStore.Slug(_event.Nom)}_donnees_{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "Fichier CSV (Excel)|*.csv",
            // « Ce PC », by its shell name: GetFolderPath has no path for MyComputer.
            InitialDirectory = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"
        };
        // The window stops being topmost while its dialogs are open; finally restores it also on
        // cancel (the early return) and on an exception.
        Topmost = false;
        try
        {
            if (dialog.ShowDialog(this) != true) return;
            // ExportCsv takes the event id, its questionnaire settings and the chosen path, and
            // returns the number of rows written, shown to the operator.
            int rows = ConsentRegister.ExportCsv(_event.Id, _event.Questionnaire, dialog.FileName);
            MessageBox.Show(this, $"{rows} ligne(s) exportée(s).\n\nCe fichier contient des données personnelles : transmettez-le au client par un moyen sûr, puis supprimez-le.", "Export RGPD", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown, not rethrown, so the operator screen stays open.
            Log.Error("Export RGPD impossible", ex);
            MessageBox.Show(this, "Export impossible : " + ex.Message, "Export RGPD");
        }
        finally
        {
            Topmost = true;
        }
    }

    private void OnDeleteData(object sender, RoutedEventArgs e)
    {
        // Only an explicit Yes goes on; nothing here forces an export first.
        if (MessageBox.Show(this, "Effacer définitivement toutes les données collectées pour « " + _event.Nom + " » ?\n\nPensez à les exporter avant si le client en a besoin.", "RGPD", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        ConsentRegister.DeleteEvent(_event.Id);
        // The collected-data display is refreshed so it reflects the erase.
        UpdateCollectedInfo();
    }

    // ===== Galerie =====

    private void OnGalleryToggled(object sender, RoutedEventArgs e)
    {
        // Same token rule as in SaveShareValues, so a link can be shown before the settings are
        // saved.
        if (GalleryEnabled.IsChecked == true && string.IsNullOrEmpty(_event.Partage.GalerieJeton))
            _event.Partage.GalerieJeton = ShareService.NewGalleryToken();
        UpdateGalleryLink();
    }

    private void UpdateGalleryLink()
    {
        bool on = GalleryEnabled.IsChecked == true;
        GalleryLinkPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // An empty base URL or missing token clears the link and QR code and shows a hint instead.
        string baseUrl = App.Config.Partage.AlbumBaseUrl();
        if (baseUrl.Length == 0 || string.IsNullOrEmpty(_event.Partage.GalerieJeton))
        {
            GalleryLinkBox.Text = "";
            GalleryQr.Source = null;
            GalleryStatus.Text = "Renseignez d'abord l'adresse de l'album en ligne (plus bas sur cette page), puis enregistrez.";
            return;
        }
        // The link is base + "g/" + token with no separator added here: a base ending in "/" and
        // token "abc" give base + "g/abc".
        string url = baseUrl + "g/" + _event.Partage.GalerieJeton;
        GalleryLinkBox.Text = url;
        GalleryQr.Source = MainWindow.QrBitmap(url);
        GalleryStatus.Text = "Les créations à partir de maintenant y apparaissent dès que la borne est connectée.";
    }

    // ===== Modèles : la galerie des tirages =====
    // L'opérateur choisit ici quels modèles sont proposés et lequel l'est par défaut.

    /// <summary>Le modèle par défaut, ou à défaut le premier tirage.</summary>
    private TemplateConfig? MainTemplate()
        => _templates.FirstOrDefault(t => string.Equals(t.Identifiant, _mainId, StringComparison.OrdinalIgnoreCase))
           ?? _templates.FirstOrDefault();

    /// <summary>Le tirage actuellement sélectionné dans la galerie.</summary>
    private TemplateConfig? SelectedTemplate()
        => _templates.FirstOrDefault(t => string.Equals(t.Identifiant, _selectedId, StringComparison.OrdinalIgnoreCase))
           ?? MainTemplate();

    /// <summary>Relit les tirages depuis le disque et reconstruit la galerie.</summary>
    private void ReloadTemplates(string? selectId)
    {
        // Only the first call copies the event's main and offered ids; later reloads keep the
        // operator's unsaved choices.
        if (!_galleryInitialised)
        {
            // Premier passage : on aligne l'état propre à la galerie sur les
            // réglages de la séance.
            _mainId = _event.Modele;
            _offeredIds = new HashSet<string>(_event.ModelesProposes, StringComparer.OrdinalIgnoreCase);
            _galleryInitialised = true;
        }

        // Templates are read from disk again on each reload, so edits and deletions made in the
        // editor show up.
        _templates = TemplateConfig.LoadAll().ToList();
        // If the main id no longer exists, MainTemplate falls back to the first template and that
        // one becomes main; with no templates at all, _mainId is left as it was.
        if (MainTemplate() is { } main) _mainId = main.Identifiant;

        // Le tirage sélectionné peut avoir été supprimé depuis : on retombe alors sur le modèle par défaut.
        _selectedId = _templates.Any(t => string.Equals(t.Identifiant, selectId, StringComparison.OrdinalIgnoreCase)) ? selectId : _mainId;

        // Tiles are built at once with whatever thumbnails exist; rendering runs unawaited on a
        // copy of the list, so a later reload that replaces _templates does not touch it.
        BuildGallery();
        _ = RenderThumbnailsAsync(_templates.ToList());
    }

    /// <summary>Les identifiants de la séance : tous les modèles cochés sauf le vedette.</summary>
    private List<string> ReadOfferedTemplates()
        => _templates.Where(t => _offeredIds.Contains(t.Identifiant) && !string.Equals(t.Identifiant, _mainId, StringComparison.OrdinalIgnoreCase))
                     .Select(t => t.Identifiant).ToList();

    /// <summary>Ligne de description d'un tirage : format, photos et orientation, en langue d'opérateur.</summary>
    private static (string Format, string Detail) DescribeTemplate(TemplateConfig t)
    {
        // Any count of 1 or less, including 0, reads "1 photo".
        string photos = t.Photos.Count > 1 ? $"{t.Photos.Count} photos" : "1 photo";
        // Print types are matched exactly; any other value is described as a standard 10×15 print.
        switch (t.TypeTirage)
        {
            case "bandelette":
                return ("Bandelette 5×15 · " + photos, "Deux bandes identiques sur une feuille 10×15, coupées en deux par l'imprimante.");
            case "panoramique":
                return ("Panoramique · " + photos, "Grand format (15×35, 15×50…) : imprimante panoramique ou DNP Hot Folder.");
            default:
                // Equal width and height count as landscape.
                string orientation = t.Largeur < t.Hauteur ? "portrait" : "paysage";
                return ("10×15 " + orientation + " · " + photos, "Tirage photo classique.");
        }
    }

    /// <summary>Vignette d'un tirage, dans le dossier « vignettes ».</summary>
    private static string GalleryThumbPath(TemplateConfig t)
        => Path.Combine(Paths.Root, "vignettes", "op-" + t.Identifiant + ".jpg");

    /// <summary>Reconstruit les tuiles de la galerie depuis les tirages enregistrés.</summary>
    private void BuildGallery()
    {
        // All tiles are rebuilt from scratch on every state change; each handler below captures
        // the id of its own loop pass.
        TemplateGallery.Children.Clear();
        // FindResource throws if a brush is missing from the resources.
        var teal = (System.Windows.Media.Brush)FindResource("OpTeal");
        var lineBrush = (System.Windows.Media.Brush)FindResource("OpLine");
        var mutedBrush = (System.Windows.Media.Brush)FindResource("OpMuted");

        for (int i = 0; i < _templates.Count; i++)
        {
            var t = _templates[i];
            string id = t.Identifiant;
            bool isMain = string.Equals(id, _mainId, StringComparison.OrdinalIgnoreCase);
            bool isSelected = string.Equals(id, _selectedId, StringComparison.OrdinalIgnoreCase);
            var (format, detail) = DescribeTemplate(t);

            var column = new StackPanel();

            // Vignette : le rendu réel du tirage, qui apparaît dès qu'il est prêt.
            string thumbPath = GalleryThumbPath(t);
            // The image is loaded only when the thumbnail file exists; otherwise the frame stays
            // empty until a rebuild after rendering.
            column.Children.Add(new Border
            {
                Height = 150,
                Background = (System.Windows.Media.Brush)FindResource("OpPage"),
                CornerRadius = new CornerRadius(8),
                Child = new Image
                {
                    Tag = id,
                    Source = File.Exists(thumbPath) ? MainWindow.LoadBitmapFile(thumbPath, 400) : null,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(6)
                }
            });

            column.Children.Add(new TextBlock { Text = t.Nom, FontSize = 15.5, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0, 10, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            column.Children.Add(new TextBlock { Text = format, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = teal, Margin = new Thickness(0, 2, 0, 0) });
            column.Children.Add(new TextBlock { Text = detail, FontSize = 12.5, Foreground = mutedBrush, TextWrapping = TextWrapping.Wrap, Height = 52, Margin = new Thickness(0, 4, 0, 0) });

            var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = false };
            // The main template is always shown as offered and cannot be unchecked.
            var offered = new CheckBox
            {
                Content = isMain ? "Proposé · par défaut" : "Proposé",
                IsChecked = isMain || _offeredIds.Contains(id),
                IsEnabled = !isMain,    // Le modèle par défaut est forcément proposé.
                VerticalAlignment = VerticalAlignment.Center
            };
            // Toggling updates the offered set and rebuilds, so the label and state come back from
            // _offeredIds rather than the old checkbox.
            offered.Click += (_, _) =>
            {
                if (offered.IsChecked == true) _offeredIds.Add(id);
                else _offeredIds.Remove(id);
                BuildGallery();
            };
            actions.Children.Add(offered);
            if (!isMain)
            {
                var asMain = new Button { Content = "Par défaut", Style = (Style)FindResource("OpButtonSecondary"), Padding = new Thickness(10, 4, 10, 4), FontSize = 12.5 };
                asMain.Click += (_, _) =>
                {
                    // L'ancien modèle par défaut reste proposé.
                    if (_mainId != null) _offeredIds.Add(_mainId);
                    // The new main template is also added to the offered set, so it stays offered
                    // if another becomes main later.
                    _mainId = id;
                    _offeredIds.Add(id);
                    BuildGallery();
                };
                DockPanel.SetDock(asMain, Dock.Right);
                actions.Children.Add(asMain);
            }
            column.Children.Add(actions);

            // La tuile elle-même est cliquable : la sélection se fait en touchant la carte.
            if (isSelected)
            {
                // Supprimer ne concerne que le tirage sélectionné.
                var delete = new Button { Content = "Supprimer", Style = (Style)FindResource("OpButtonDanger"), Padding = new Thickness(10, 4, 10, 4), FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                // Deletion goes through OnDeleteTemplate with the button itself as sender.
                delete.Click += (_, _) => OnDeleteTemplate(delete, new RoutedEventArgs());
                column.Children.Add(delete);
            }

            var tile = new Border
            {
                Width = 232,
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(isSelected ? 3 : 1),
                BorderBrush = isSelected ? teal : lineBrush,
                Background = System.Windows.Media.Brushes.White,
                Cursor = Cursors.Hand,
                Child = column,
                ToolTip = "Toucher pour sélectionner ce tirage"
            };
            // Clicks on the checkbox or buttons bubble up to the tile; FindParent looks for a
            // ButtonBase, which covers both CheckBox and Button, starting from the clicked
            // element.
            tile.MouseLeftButtonUp += (_, e) =>
            {
                // Ne réagir que lorsque l'on touche la carte elle-même : les cases et
                // boutons qu'elle contient gèrent déjà leur propre comportement.
                if (e.OriginalSource is DependencyObject origin && FindParent<ButtonBase>(origin) != null) return;
                // Selecting just sets the id and rebuilds, which moves the thick border and the
                // delete button to this tile.
                _selectedId = id;
                BuildGallery();
            };
            TemplateGallery.Children.Add(tile);
        }
    }

    /// <summary>Calcule les vignettes des tirages en arrière-plan, puis rafraîchit la galerie.</summary>
    private async Task RenderThumbnailsAsync(List<TemplateConfig> templates)
    {
        // Name and date are read on the UI thread before Task.Run, so the worker does not touch
        // window state.
        string name = _event.Nom;
        string date = _event.Date;
        bool any = await Task.Run(() =>
        {
            bool done = false;
            foreach (var t in templates)
            {
                try
                {
                    string thumb = GalleryThumbPath(t);
                    string jsonFile = Path.Combine(t.Dossier, "modele.json");
                    // Pas de re-rendu si la vignette est plus récente que le tirage.
                    if (File.Exists(thumb) && File.Exists(jsonFile) && File.GetLastWriteTimeUtc(thumb) >= File.GetLastWriteTimeUtc(jsonFile)) continue;
                    // Creates the thumbnail folder if needed; an existing folder is left as is.
                    Directory.CreateDirectory(Path.GetDirectoryName(thumb)!);
                    // One simulated frame per photo slot, at least one even for a template with no
                    // slots; the third argument differs per slot (2.7, 5.4, 8.1 for three), so the
                    // sample photos are not identical.
                    var sample = Enumerable.Range(1, Math.Max(1, t.Photos.Count)).Select(i => SimulatedCamera.Render(900, 600, i * 2.7)).ToList();
                    // The composed print is written straight to the thumbnail path.
                    Compositor.Compose(t, sample, false, thumb, null, null, "bas_droite", name, date);
                    // Becomes true once any thumbnail is written; a failing template is logged and
                    // the loop goes on with the next.
                    done = true;
                }
                catch (Exception ex) { Log.Warn("Vignette du modèle « " + t.Nom + " » impossible : " + ex.Message); }
            }
            return done;
        });
        // The gallery is rebuilt only if something new was rendered and the window is still
        // loaded, so that newly written thumbnails are picked up.
        if (any && IsLoaded) BuildGallery();
    }

    /// <summary>Ouvre l'éditeur dédié à un tirage.</summary>
    private void OpenTemplateEditor(TemplateConfig? template)
    {
        // Tirage sélectionné avant l'édition, resélectionné si rien n'est enregistré.
        string? prevId = SelectedTemplate()?.Identifiant;
        // The editor is modal; the code below runs only once it is closed.
        var editor = new TemplateEditorWindow(template, _event.Nom, _event.Date) { Owner = this };
        editor.ShowDialog();
        // A delete requested from the editor returns right after DeleteTemplate, skipping the
        // reload below.
        if (editor.DeleteRequested && template != null)
        {
            // Supprimer dans l'éditeur suit le même parcours que dans la galerie.
            DeleteTemplate(template);
            return;
        }
        // Nouveau tirage : proposé par défaut.
        if (editor.SavedId != null && template == null) _offeredIds.Add(editor.SavedId);
        // Reselects the saved template, or the one selected before; ReloadTemplates falls back to
        // the main template if that id is gone.
        ReloadTemplates(editor.SavedId ?? prevId);
        if (editor.SavedId != null)
            TemplateStatus.Text = "Tirage enregistré. Il sera pris en compte à la fermeture de l'espace opérateur.";
    }

    private void OnEditTemplate(object sender, RoutedEventArgs e)
        => OpenTemplateEditor(SelectedTemplate());

    private void OnNewTemplate(object sender, RoutedEventArgs e)
        => OpenTemplateEditor(null);

    /// <summary>Premier ancêtre de type T, en partant de l'élément lui-même (un Run n'est pas un Visual).</summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Walks visual parents for Visual and Visual3D elements and logical parents otherwise,
        // such as text content elements; a click directly on a button returns that button.
        while (child != null && child is not T)
            child = child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        return child as T;
    }
}
