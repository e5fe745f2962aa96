/*
 * Connects the kiosk to a remote dashboard and disconnects it, restores the previous event, sets
 * up RustDesk remote control, and loads the sharing, consent and questionnaire settings into the
 * operator form. Dashboard and RustDesk results are written to status text blocks and to the log
 * rather than thrown. Consent boxes and questions are built as editable grid rows kept in
 * _caseRows and _questionRows, whose order always matches their panel's children. LoadShareValues
 * fills those lists from the current event. ReadCases and ReadQuestions turn the rows back into
 * configs, giving ids to new rows without changing existing ones, so stored consents and answers
 * stay linked.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;
using Microsoft.Win32;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>
    /// Builds the URL and code from the form, checks both, pairs on a worker thread, then stores
    /// the returned id, key and name in App.Config.Distance and saves. Every failure ends up as
    /// text in RemotePairResult.
    /// </summary>
    private async void OnRemotePair(object sender, RoutedEventArgs e)
    {
        var url = RemoteUrl.Text.Trim();
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }
        if (!url.EndsWith('/'))
        {
            url += "/";
        }
        // Only letters and digits are kept, in upper case, so the example "k7p-4qx-m2b" becomes
        // "K7P4QXM2B", which is 9 characters and passes.
        var code = new string(RemoteCode.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (code.Length != 9)
        {
            RemotePairResult.Text = "Le code de connexion comporte 9 caractères (ex. K7P-4QX-M2B).";
            return;
        }
        if (!RemoteAgent.IsAllowedUrl(url))
        {
            RemotePairResult.Text = "L'adresse doit commencer par https:// (connexion chiffrée).";
            return;
        }

        RemotePairResult.Text = "Connexion en cours…";
        try
        {
            // Task.Run keeps the blocking Pair call off the UI thread. The await resumes on the UI
            // thread, so the controls below can be set directly.
            var (id, key, name) = await Task.Run(() => RemoteAgent.Pair(url, code));
            var distance = App.Config.Distance;
            // Config is changed only after Pair returns. A failed pairing therefore leaves the
            // previous connection settings untouched.
            distance.Url = url;
            distance.BorneId = id;
            // The key is stored only in its protected form.
            distance.Cle = Secret.ProtectString(key);
            distance.NomDistant = name;
            distance.Actif = true;
            App.TrySaveConfig();
            App.Remote?.ResetState();
            RemoteActive.IsChecked = true;
            RemoteUrl.Text = url;
            RemoteCode.Text = "";
            RemotePairResult.Text = $"Borne connectée au tableau de bord sous le nom « {name} ». "
                + "Elle prend désormais les réglages de paiement et de pause du tableau de bord.";
            Log.Info($"Borne connectée au tableau de bord ({url}) en tant que « {name} ».");
        }
        catch (Exception ex)
        {
            RemotePairResult.Text = $"Connexion impossible : {ex.Message}";
            Log.Warn("Connexion au tableau de bord impossible : " + ex.Message);
        }
        // Runs after both success and failure, so the status always reflects the outcome.
        RefreshRemoteStatus();
    }

    /// <summary>
    /// Asks for confirmation, then closes the window once either restore message has been shown. If
    /// Restore throws, the window stays open and shows the error.
    /// </summary>
    private void OnRestoreEvent(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Revenir à l'événement installé avant le dernier pack ?",
                "Événement", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            MessageBox.Show(
                this,
                EventPack.Restore() ? "Événement précédent restauré." : "Aucun événement précédent n'est disponible.",
                "Événement");
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Restauration de l'événement impossible", ex);
            MessageBox.Show(this, ex.Message, "Événement");
        }
    }

    /// <summary>
    /// Clears the identity, key, remote name and pause flag but keeps Url, so reconnecting only
    /// needs a new code.
    /// </summary>
    private void OnRemoteUnpair(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Déconnecter la borne du tableau de bord ? Il faudra un nouveau code pour la reconnecter.",
                "Distance", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        var distance = App.Config.Distance;
        distance.Actif = false;
        distance.BorneId = null;
        distance.Cle = null;
        distance.NomDistant = null;
        // The dashboard supplies the pause setting (see the pairing message), so the flag is
        // cleared here rather than left set on a disconnected kiosk.
        distance.PauseActive = false;
        App.TrySaveConfig();
        App.Remote?.ResetState();
        RemoteActive.IsChecked = false;
        RemotePairResult.Text = "Borne déconnectée du tableau de bord.";
        Log.Info("Borne déconnectée du tableau de bord.");
        RefreshRemoteStatus();
    }

    // -- Remote support ------------------------------------------------------------------------

    private void ShowRustDeskInfo()
    {
        // Three states are shown: armed (installed with a known password), installed without a
        // known password, and not installed. The button label says "set again" only in the armed
        // state.
        var id = RustDeskBridge.Id();
        var armed = RustDeskBridge.Installed && RustDeskBridge.Password != null;
        RustDeskInfo.Text = armed
            ? "Prise en main active" + (id != null ? $" (ID RustDesk {id})" : "") +
              ". Dans le tableau de bord, le bouton « Prendre la main » ouvre l'écran de cette borne en un clic " +
              "(application RustDesk sur votre Mac ou téléphone)."
            : RustDeskBridge.Installed
                ? "RustDesk est installé" + (id != null ? $" (ID {id})" : "") +
                  ", mais Boothéo n'en connaît pas le mot de passe. « Activer la prise en main » le règle pour " +
                  "que le tableau de bord se connecte en un clic."
                : "Pour voir et piloter l'écran de cette borne depuis le tableau de bord. Boothéo télécharge " +
                  "et installe RustDesk (gratuit) en service Windows, avec un mot de passe permanent qu'il " +
                  "transmet au tableau de bord. Internet nécessaire ; Windows demande une autorisation.";
        RustDeskInstallButton.Content = armed ? "Régler à nouveau" : "Activer la prise en main";
    }

    /// <summary>
    /// The button is disabled for the whole install so it cannot be started twice. The finally
    /// block re-enables it and refreshes the info text, whatever the outcome.
    /// </summary>
    private async void OnInstallRustDesk(object sender, RoutedEventArgs e)
    {
        RustDeskInstallButton.IsEnabled = false;
        try
        {
            // The Progress is created on the UI thread, so its callback posts each message back to
            // that thread. InstallAsync returns null on success or an error text, and only an
            // error text is logged.
            var error = await RustDeskBridge.InstallAsync(new Progress<string>(m => RustDeskProgress.Text = m));
            RustDeskProgress.Text = error == null
                ? "✓ Prise en main activée. Le tableau de bord la reçoit au prochain contact de la borne (moins d'une minute)."
                : $"Impossible : {error}.";
            if (error != null)
            {
                Log.Warn("Activation de RustDesk : " + error);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Activation de RustDesk", ex);
            RustDeskProgress.Text = $"Impossible : {ex.Message}";
        }
        finally
        {
            RustDeskInstallButton.IsEnabled = true;
            ShowRustDeskInfo();
        }
    }

    /// <summary>
    /// Copies the current event's settings and the kiosk-wide sharing settings into the form.
    /// Secret fields are never put back into their boxes; a tooltip and a status line only say
    /// whether a value is stored.
    /// </summary>
    private void LoadShareValues()
    {
        var partage = App.Config.Partage;
        var evenement = _event;
        CodeActive.IsChecked = evenement.CodeDiscret.Actif;
        var positions = new List<Choice>
        {
            new("En bas à droite", "bas_droite"), new("En bas à gauche", "bas_gauche"),
            new("En haut à droite", "haut_droite"), new("En haut à gauche", "haut_gauche"),
        };
        CodePosition.ItemsSource = positions;
        // A stored position missing from the four choices falls back to "bas_droite".
        CodePosition.SelectedValue = positions.Any(c => (string?)c.Value == evenement.CodeDiscret.Position)
            ? evenement.CodeDiscret.Position
            : "bas_droite";
        CodeSite.Text = evenement.CodeDiscret.Site ?? "";
        ShareQr.IsChecked = evenement.Partage.Qr;
        ShareEmail.IsChecked = evenement.Partage.Email;
        ShareSms.IsChecked = evenement.Partage.Sms;
        GalleryEnabled.IsChecked = evenement.Partage.Galerie;
        GalleryOnWelcome.IsChecked = evenement.Partage.GalerieSurAccueil;
        UpdateGalleryLink();
        SelectChoice(AlbumDaysCombo, new List<Choice>
        {
            new("30 jours", 30), new("90 jours", 90), new("6 mois", 180), new("1 an", 365),
        }, evenement.Partage.ConservationAlbumJours, 90);
        EmailSubject.Text = evenement.Partage.ObjetEmail;
        EmailBody.Text = evenement.Partage.MessageEmail;
        SmsBody.Text = evenement.Partage.MessageSms;
        AlbumUrl.Text = partage.AlbumUrl ?? "";
        // Password boxes start empty. The stored key is only tested for presence through its
        // unprotected length.
        AlbumKey.Password = "";
        AlbumKey.ToolTip = Secret.UnprotectString(partage.AlbumCle).Length > 0 ? "Clé enregistrée" : "Aucune clé";
        BrevoKey.Password = "";
        BrevoKey.ToolTip = partage.BrevoConfigured ? "Clé enregistrée" : "Aucune clé";
        AlbumTestResult.Text = Secret.UnprotectString(partage.AlbumCle).Length > 0 ? "  Clé enregistrée." : "  Aucune clé enregistrée.";
        BrevoTestResult.Text = partage.BrevoConfigured ? "  Clé enregistrée." : "  Aucune clé enregistrée.";
        SenderEmail.Text = partage.ExpediteurEmail;
        EmailModeSmtp.IsChecked = partage.UsesSmtp;
        EmailModeBrevo.IsChecked = !partage.UsesSmtp;
        SmtpServer.Text = partage.SmtpServeur ?? "";
        SmtpPort.Text = partage.SmtpPort.ToString();
        // Any stored value other than "ssl" is shown as "starttls".
        SmtpSecurity.SelectedValue = partage.SmtpSecurite == "ssl" ? "ssl" : "starttls";
        SmtpUser.Text = partage.SmtpUtilisateur ?? "";
        SmtpPassword.Password = "";
        SmtpTestResult.Text = Secret.UnprotectString(partage.SmtpMotDePasse).Length > 0 ? "  Mot de passe enregistré." : "";
        SmtpPanel.Visibility = partage.UsesSmtp ? Visibility.Visible : Visibility.Collapsed;
        SenderName.Text = partage.ExpediteurNom;
        SmsSender.Text = partage.ExpediteurSms;
        WifiActive.IsChecked = partage.WifiLocal.Active;
        WifiName.Text = partage.WifiLocal.Nom;
        WifiPassword.Text = partage.WifiLocal.MotDePasse ?? "";
        WifiPort.Text = partage.WifiLocal.Port.ToString(CultureInfo.InvariantCulture);
        // When no local address is found, a message saying the kiosk is on no network is shown
        // instead.
        var address = LocalShareServer.DetectLocalAddress();
        WifiAddress.Text = address != null
            ? "Adresse de la borne sur le réseau : " + address
            : "La borne n'est connectée à aucun réseau pour l'instant.";
        RgpdOrganizer.Text = evenement.Rgpd.Organisateur;
        RgpdContact.Text = evenement.Rgpd.ContactDroits;
        RgpdUrl.Text = evenement.Rgpd.UrlConfidentialite ?? "";
        SelectChoice(DataDaysCombo, new List<Choice>
        {
            new("7 jours", 7), new("15 jours", 15), new("30 jours", 30), new("60 jours", 60), new("90 jours", 90),
        }, evenement.Partage.ConservationDonneesJours, 30);
        // The panel and the row list are both cleared before rebuilding, so reloading does not
        // duplicate rows and the two stay in step.
        CasesPanel.Children.Clear();
        _caseRows.Clear();
        foreach (var caseConfig in evenement.Rgpd.Cases)
        {
            AddCaseRow(caseConfig);
        }

        QuestionnaireActive.IsChecked = evenement.Questionnaire.Actif;
        QuestionnaireForQr.IsChecked = evenement.Questionnaire.PourQrAussi;
        // Same rebuild as for the consent boxes, so calling this method again replaces the
        // question rows instead of adding to them.
        QuestionsPanel.Children.Clear();
        _questionRows.Clear();
        foreach (var question in evenement.Questionnaire.Questions)
        {
            AddQuestionRow(question);
        }

        UpdateCollectedInfo();
    }

    /// <summary>
    /// Shows how many consent responses are stored for the current event. A read error is shown in
    /// the text instead of being thrown.
    /// </summary>
    private void UpdateCollectedInfo()
    {
        try
        {
            var count = ConsentRegister.Count(_event.Id);
            CollectedInfo.Text = count == 0
                ? $"Aucune donnée collectée pour « {_event.Nom} »."
                : $"{count} réponse(s) collectée(s) pour « {_event.Nom} », chiffrées sur la borne, " +
                  $"effacées automatiquement après {_event.Partage.ConservationDonneesJours} jours.";
        }
        catch (Exception ex)
        {
            CollectedInfo.Text = "Lecture impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Example: online, 3 album items, 0 messages and 0 failures give "En ligne · 3 création(s) à
    /// mettre en ligne · 0 email(s)/SMS en attente". The failure part is added only when the count
    /// is above zero.
    /// </summary>
    private void RefreshOutboxStatus()
    {
        var outbox = App.Share.Outbox;
        var parts = new List<string>
        {
            outbox.Online ? "En ligne" : "Hors ligne",
            $"{outbox.PendingAlbum} création(s) à mettre en ligne",
            $"{outbox.PendingMessages} email(s)/SMS en attente",
        };
        if (outbox.Failed > 0)
        {
            parts.Add($"{outbox.Failed} en échec");
        }
        OutboxStatus.Text = string.Join(" · ", parts);
        OutboxStatus.Foreground = outbox.Online ? Ok : Warning;
        OutboxError.Text = outbox.LastError.Length > 0 ? "Dernier message : " + outbox.LastError : "";
    }

    /// <summary>
    /// Builds one question row with five columns: label 270, type 150, required 95, options taking
    /// the rest, and buttons sized to their content. The row keeps the config's id, and an empty id
    /// marks a new question.
    /// </summary>
    private void AddQuestionRow(QuestionConfig q)
    {
        var row = new QuestionRow { Id = q.Id };

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var width in new[] { 270.0, 150, 95 })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Label = new TextBox { Text = q.Libelle, Margin = new Thickness(0, 0, 10, 0), MinWidth = 0 };
        row.Type = new ComboBox { ItemsSource = QuestionTypes, DisplayMemberPath = "Label", Margin = new Thickness(0, 0, 10, 0), MinWidth = 0 };
        // A stored type not found in QuestionTypes shows the first entry instead.
        row.Type.SelectedItem = QuestionTypes.FirstOrDefault(t => t.Value == q.Type) ?? QuestionTypes[0];
        row.Required = new CheckBox { IsChecked = q.Obligatoire, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        row.Options = new TextBox { Text = string.Join(" ; ", q.Options), Margin = new Thickness(0, 0, 10, 0), MinWidth = 0 };

        // The options box is editable only for "liste" and "choix". The direct call sets the
        // initial state before any selection change.
        void SyncOptionsEnabled() => row.Options.IsEnabled = (row.Type.SelectedItem as TypeChoice)?.Value is "liste" or "choix";
        row.Type.SelectionChanged += (_, _) => SyncOptionsEnabled();
        SyncOptionsEnabled();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(SmallButton("↑", () => MoveQuestion(row, -1)));
        buttons.Children.Add(SmallButton("↓", () => MoveQuestion(row, 1)));
        buttons.Children.Add(SmallButton("✕", () =>
        {
            // Removing the row from both the list and the panel keeps them in the same order and
            // length.
            _questionRows.Remove(row);
            QuestionsPanel.Children.Remove(row.Root);
        }));
        Grid.SetColumn(row.Label, 0);
        Grid.SetColumn(row.Type, 1);
        Grid.SetColumn(row.Required, 2);
        Grid.SetColumn(row.Options, 3);
        Grid.SetColumn(buttons, 4);
        grid.Children.Add(row.Label); grid.Children.Add(row.Type); grid.Children.Add(row.Required);
        grid.Children.Add(row.Options); grid.Children.Add(buttons);

        row.Root = grid;
        // The list order is the save order, and ReadQuestions walks it in this order.
        _questionRows.Add(row);
        QuestionsPanel.Children.Add(grid);
    }

    /// <summary>
    /// Builds one consent row in three columns: wrapping text, a 110-wide required box, and the
    /// move and delete buttons.
    /// </summary>
    private void AddCaseRow(CaseConfig c)
    {
        var row = new CaseRow { Id = c.Id };

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Text = new TextBox
        {
            Text = c.Texte, Margin = new Thickness(0, 0, 10, 0), MinWidth = 0, TextWrapping = TextWrapping.Wrap,
        };
        row.Required = new CheckBox
        {
            IsChecked = c.Obligatoire, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, 0, 0),
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(SmallButton("↑", () => MoveCase(row, -1)));
        buttons.Children.Add(SmallButton("↓", () => MoveCase(row, 1)));
        buttons.Children.Add(SmallButton("✕", () =>
        {
            _caseRows.Remove(row);
            CasesPanel.Children.Remove(row.Root);
        }));
        Grid.SetColumn(row.Text, 0);
        Grid.SetColumn(row.Required, 1);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(row.Text); grid.Children.Add(row.Required); grid.Children.Add(buttons);

        row.Root = grid;
        _caseRows.Add(row);
        CasesPanel.Children.Add(grid);
    }

    /// <summary>
    /// Moves a row by delta and redraws the panel from the list. Moving the first row up gives
    /// newIndex -1, and moving the last row down gives Count; both do nothing. A row already
    /// deleted has index -1 and is also ignored.
    /// </summary>
    private void MoveCase(CaseRow row, int delta)
    {
        var index = _caseRows.IndexOf(row);
        var newIndex = index + delta;
        if (index < 0 || newIndex < 0 || newIndex >= _caseRows.Count)
        {
            return;
        }
        _caseRows.RemoveAt(index);
        _caseRows.Insert(newIndex, row);
        CasesPanel.Children.Clear();
        foreach (var r in _caseRows)
        {
            CasesPanel.Children.Add(r.Root);
        }
    }

    private void OnAddCase(object sender, RoutedEventArgs e)
    {
        // The empty id marks a new consent box, and ReadCases gives it an id when the form is
        // read.
        AddCaseRow(new CaseConfig { Id = "", Texte = "J'accepte de recevoir des informations de {organisateur}", Obligatoire = false });
    }

    // Writing an existing case with a new wording keeps its consents.
    private List<CaseConfig> ReadCases()
    {
        // taken starts with every stored id, including those of rows further down, so a new id
        // never collides with an existing one.
        var result = new List<CaseConfig>();
        var taken = new HashSet<string>(_caseRows.Select(r => r.Id).Where(id => id.Length > 0));
        var counter = 1;
        foreach (var row in _caseRows)
        {
            var texte = row.Text.Text.Trim();
            if (texte.Length == 0)
            {
                continue;
            }

            var id = row.Id;
            if (id.Length == 0)
            {
                // New rows take the lowest free "caseN". With rows case1, new, case3, new, the new
                // rows get case2 and then case4. counter is not reset, so the search continues
                // from the last number used.
                while (taken.Contains("case" + counter))
                {
                    counter++;
                }
                id = "case" + counter;
                taken.Add(id);
                // The id is written back to the row, so reading the form twice gives the same id.
                row.Id = id;
            }

            // IsChecked is a nullable bool, so an unset checkbox counts as not required.
            result.Add(new CaseConfig { Id = id, Texte = texte, Obligatoire = row.Required.IsChecked == true });
        }
        return result;
    }

    /// <summary>
    /// Creates a compact button in the OpButtonSecondary style that runs the given action when
    /// clicked.
    /// </summary>
    private Button SmallButton(string text, Action action)
    {
        var button = new Button
        {
            Content = text, Style = (Style)FindResource("OpButtonSecondary"),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 4, 0),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Does the same as MoveCase for question rows: out-of-range moves are ignored and the panel is
    /// redrawn in list order.
    /// </summary>
    private void MoveQuestion(QuestionRow row, int delta)
    {
        var index = _questionRows.IndexOf(row);
        var newIndex = index + delta;
        if (index < 0 || newIndex < 0 || newIndex >= _questionRows.Count)
        {
            return;
        }
        _questionRows.RemoveAt(index);
        _questionRows.Insert(newIndex, row);
        QuestionsPanel.Children.Clear();
        foreach (var r in _questionRows)
        {
            QuestionsPanel.Children.Add(r.Root);
        }
    }

    private void OnAddQuestion(object sender, RoutedEventArgs e)
    {
        AddQuestionRow(new QuestionConfig { Id = "", Libelle = "Nouvelle question", Type = "texte" });
    }

    // An existing question keeps its id, hence its answers; the id is only made up for new
    // questions, from the wording rather than its place in the list.
    private List<QuestionConfig> ReadQuestions()
    {
        var result = new List<QuestionConfig>();
        // taken holds the ids already written to the result, and stored holds every id the rows
        // had when the form was read.
        var taken = new HashSet<string>();
        var stored = _questionRows.Select(r => r.Id).Where(id => id.Length > 0).ToHashSet();
        foreach (var row in _questionRows)
        {
            var libelle = row.Label.Text.Trim();
            if (libelle.Length == 0)
            {
                continue;
            }

            // A row with no selected type is saved as "texte".
            var type = (row.Type.SelectedItem as TypeChoice)?.Value ?? "texte";
            // A new question's id is SessionStore.Slug of its wording with hyphens replaced by
            // underscores.
            var id = row.Id.Length > 0 ? row.Id : SessionStore.Slug(libelle).Replace('-', '_');

            // Email and telephone questions always get the fixed ids "email" and "telephone", even
            // if the row had a different stored id.
            if (type == "email")
            {
                id = "email";
            } else if (type == "telephone")
            {
                id = "telephone";
            }

            // Unlike ReadCases, this method does not write the final id back to the row. A new
            // question therefore gets its id worked out again each time the form is read.
            var unique = id;
            var suffix = 2;
            // Duplicates get a suffix from 2 in list order: two "email" questions become "email"
            // and "email_2". A new question also skips every stored id, even one later in the
            // list, so an existing question keeps its id and its answers.
            while ((row.Id.Length == 0 && stored.Contains(unique)) || !taken.Add(unique))
            {
                unique = $"{id}_{suffix}";
                suffix++;
            }

            // Options are split on ';', trimmed, and empty entries dropped, so "a ; b ;; c" gives
            // a, b and c. They are kept for every type, even when the options box is disabled.
            result.Add(new QuestionConfig
            {
                Id = unique,
                Libelle = libelle,
                Type = type,
                Obligatoire = row.Required.IsChecked == true,
                Options = row.Options.Text
                    .Split(';')
                    .Select(o => o.Trim())
                    .Where(o => o.Length > 0)
                    .ToList(),
            });
        }
        return result;
    }
}
