/*
 * Code-behind for the operator window's event, USB, AI-photo, licence and counter-link sections:
 * each section reads its values from App.Config, the current event (_event) and static services
 * into the controls, and writes them back when saved. Event changes (activate, create, install
 * from a USB key) first call SaveAll, then set ReopenRequested and close the window so it can be
 * rebuilt on the new event. The selected library entry, read through SelectedEvent, drives export,
 * deletion and USB preparation, while _usbKey holds the key found by the last RefreshUsb. Long
 * photo copies run on a background task and report progress back into a status text block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Sharing;
using Brushes = System.Windows.Media.Brushes;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>Affiche l'état de la liaison avec le comptoir.</summary>
    private void RefreshComptoirStatus()
    {
        // Three outcomes in order: link disabled in config, enabled but not running, then running
        // with or without a first contact.
        var lien = App.Comptoir;
        if (!App.Config.Comptoir.Actif) { ComptoirStatus.Text = "Liaison désactivée"; ComptoirStatus.Foreground = Warning; return; }
        if (!lien.Running) { ComptoirStatus.Text = "Liaison activée mais pas démarrée (voir les journaux)"; ComptoirStatus.Foreground = Error; return; }
        ComptoirStatus.Text = lien.LastContact is { } dernier
            ? $"Comptoir connecté · dernier contact {dernier:HH:mm:ss} · {lien.FilesServed} photo(s) envoyée(s)"
            : "En attente du comptoir…";
        // A null LastContact makes this comparison false, so an idle link shows the warning
        // colour; a contact older than one minute does too.
        ComptoirStatus.Foreground = lien.LastContact > DateTime.Now.AddMinutes(-1) ? Ok : Warning;
    }

    /// <summary>Remplace le code d'appairage par un code neuf (à communiquer au comptoir ensuite).</summary>
    private void OnComptoirNewCode(object sender, RoutedEventArgs e)
    {
        // The new code is only kept in _comptoirCode and shown; it reaches the config when
        // SaveComptoirValues runs.
        _comptoirCode = ComptoirFeed.NewCode();
        ComptoirCode.Text = _comptoirCode;
    }

    /// <summary>Enregistre l'état activé et le code d'appairage chiffré.</summary>
    private void SaveComptoirValues()
    {
        var comptoir = App.Config.Comptoir;
        comptoir.Actif = ComptoirActive.IsChecked == true;
        // The code is stored encrypted through Secret.ProtectString, never in clear in the config.
        comptoir.Code = Secret.ProtectString(_comptoirCode);
        // The config values are already set before Apply, so a failure to apply the link is logged
        // but does not undo the saved settings.
        try { App.Comptoir.Apply(comptoir); }
        catch (Exception ex) { Log.Error("Liaison comptoir", ex); }
    }

    public string StartPage { get; init; }
    /// <summary>
    /// Set just before Close when the operator switches event, so the value is true once the window
    /// has closed for that reason.
    /// </summary>
    public bool ReopenRequested { get; private set; }
    private void LoadEventIdentity()
    {
        EventNameBox.Text = _event.Nom;
        // Dates are stored as invariant text; one that fails to parse leaves the picker empty
        // instead of throwing.
        EventDateBox.SelectedDate = DateTime.TryParse(_event.Date, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date) ? date : null;
        NavEventName.Text = _event.Nom;
        // Shown as a long French date, for example a stored "2024-06-15" becomes "samedi 15 juin
        // 2024".
        NavEventDate.Text = EventDateBox.SelectedDate is { } eventDate
            ? eventDate.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))
            : "Date non renseignée";
        RefreshLibrary();
        RefreshUsb();
    }

    private void SaveEventIdentity()
    {
        // An empty or unchanged name leaves the event untouched, so clearing the box cannot erase
        // the name.
        var nom = (EventNameBox.Text ?? "").Trim();
        if (nom.Length > 0 && nom != _event.Nom)
        {
            // Le nom sert à retrouver l'événement : on tient un identifiant stable distinct de l'affichage,
            // sans ajouter une saisie technique à l'onglet.
            if (_event.Id == "demo") { _event.Id = EventLibrary.UniqueId(nom); _event.VersionDemo = null; }
            _event.Nom = nom;
        }
        // Written back as yyyy-MM-dd in invariant culture, the same format LoadEventIdentity
        // parses; no date selected stores null.
        _event.Date = EventDateBox.SelectedDate is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    private void RefreshLibrary(string? selectId = null)
    {
        var events = EventLibrary.List();
        var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        // Each entry's label combines a marker for the active event, the name, a short French date
        // when it parses, the creation count when above zero, and an "en cours" suffix.
        var items = events.Select(e =>
        {
            var hasDate = DateTime.TryParse(e.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d);
            return new EventItem((e.Actif ? "● " : "    ") + e.Nom
                + (!hasDate ? "" : " — " + d.ToString("d MMM yyyy", fr))
                + (e.Seances > 0 ? $"  ·  {e.Seances} création(s)" : "")
                + (e.Actif ? "  ·  en cours" : ""), e);
        }).ToList();
        EventList.ItemsSource = items;
        // L'événement demandé est présélectionné, sinon celui en cours, sinon le premier de la liste.
        EventList.SelectedItem = items.FirstOrDefault(i => string.Equals(i.Entry.Id, selectId, StringComparison.OrdinalIgnoreCase))
                                 ?? items.FirstOrDefault(i => i.Entry.Actif) ?? items.FirstOrDefault();
    }

    /// <summary>
    /// Null when nothing is selected; every handler below that needs an event returns early on
    /// null.
    /// </summary>
    private EventLibrary.Entry? SelectedEvent() => (EventList.SelectedItem as EventItem)?.Entry;

    private void OnGoToLibrary(object sender, RoutedEventArgs e)
    {
        NavEvent.IsChecked = true;
        LibraryCard.BringIntoView();
    }

    private void SwitchTo(string id)
    {
        // On enregistre, on change l'événement, puis la fenêtre se ferme pour être rouverte
        // avec le nouvel événement.
        if (!SaveAll(confirm: true)) return;
        // The window is closed only after Activate succeeds; an exception leaves it open with the
        // reason in LibraryStatus.
        try { EventLibrary.Activate(id); ReopenRequested = true; Close(); }
        catch (Exception ex) { Log.Error("Changement d'événement impossible", ex); LibraryStatus.Text = "Changement impossible : " + ex.Message; }
    }

    private void OnActivateEvent(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent();
        if (item == null) return;
        // Activating the event that is already running would only reopen the window, so it is
        // reported instead.
        if (item.Actif) { LibraryStatus.Text = $"« {item.Nom} » est déjà l'événement en cours."; return; }
        SwitchTo(item.Id);
    }

    private void OnCreateEvent(object sender, RoutedEventArgs e)
    {
        var nom = (NewEventName.Text ?? "").Trim();
        // An empty name is rejected before anything is saved, and focus returns to the name box.
        if (nom.Length == 0) { LibraryStatus.Text = "Donnez un nom au nouvel événement (ex. « Mariage Léa & Tom »)."; NewEventName.Focus(); return; }
        if (!SaveAll(confirm: true)) return;
        try
        {
            // Le nouvel événement reprend les réglages de l'événement sélectionné, sinon de celui en cours.
            var newId = EventLibrary.Duplicate(SelectedEvent()?.Id ?? _event.Id, nom, NewEventDate.SelectedDate is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null);
            EventLibrary.Activate(newId);
            ReopenRequested = true;
            Close();
        }
        catch (Exception ex) { Log.Error("Création de l'événement impossible", ex); LibraryStatus.Text = "Création impossible : " + ex.Message; }
    }

    private void OnDeleteEvent(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent();
        if (item == null) return;
        // The running event cannot be deleted; the operator has to activate another one first.
        if (item.Actif) { LibraryStatus.Text = "C'est l'événement en cours : activez-en un autre avant de le supprimer."; return; }
        if (MessageBox.Show(this, $"Supprimer « {item.Nom} » de la bibliothèque ?\n\nSes photos restent sur la borne (Photos et journaux).", "Espace opérateur",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // After deletion the list is rebuilt without a selectId, so selection falls back to the
        // active event.
        try { EventLibrary.Delete(item.Id); RefreshLibrary(); LibraryStatus.Text = $"« {item.Nom} » supprimé."; }
        catch (Exception ex) { LibraryStatus.Text = "Suppression impossible : " + ex.Message; }
    }

    private void OnExportEvent(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent();
        if (item == null) return;
        // Si l'événement exporté est celui qui tourne, on sauvegarde ses réglages récents avant.
        if (item.Actif && !SaveAll(confirm: false)) return;
        // The suggested file name is the slug of the event name with a .zip extension.
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Exporter l'événement", FileName = SessionStore.Slug(item.Nom) + ".zip", Filter = "Événement Boothéo (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        try { EventLibrary.Export(item.Id, dialog.FileName); LibraryStatus.Text = $"« {item.Nom} » exporté : {dialog.FileName}. Importez ce fichier sur une autre borne, ou envoyez-le depuis le tableau de bord."; }
        catch (Exception ex) { LibraryStatus.Text = "Export impossible : " + ex.Message; }
    }

    private void OnImportEvent(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Importer un événement", Filter = "Événement Boothéo (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var id = EventLibrary.Import(dialog.FileName);
            // Passing the new id selects the imported entry, but it is not activated.
            RefreshLibrary(id);
            LibraryStatus.Text = "Événement importé dans la bibliothèque. Sélectionnez-le puis « Activer » pour l'utiliser.";
        }
        catch (Exception ex) { LibraryStatus.Text = "Import impossible : " + ex.Message; }
    }

    /// <summary>Copie les photos prises sur cette borne dans un zip choisi par l'opérateur.</summary>
    private async void OnExportEventPhotos(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent(); if (item == null) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Photos de l'événement", FileName = "photos-" + SessionStore.Slug(item.Nom) + ".zip", Filter = "Archive (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) != true) return;
        // Completes once the copy has finished or failed; ExportPhotosAsync catches its own
        // exceptions, so none reach this async void handler.
        await ExportPhotosAsync(item, dialog.FileName, LibraryStatus);
    }

    /// <summary>Copie les photos d'un événement dans un zip, en signalant le pourcentage dans <paramref name="status"/>.</summary>
    private async Task ExportPhotosAsync(EventLibrary.Entry ev, string zipPath, TextBlock status)
    {
        status.Text = $"Copie des photos de « {ev.Nom} »… 0 %";
        try
        {
            // Progress<int> posts its callback to the context it was created on, here the UI
            // thread, so the background export can update the text block safely.
            var progress = new Progress<int>(p => status.Text = $"Copie des photos de « {ev.Nom} »… {p} %");
            // The zip is written on a thread-pool thread to keep the window responsive; the result
            // is the number of files copied.
            var copied = await Task.Run(() => EventLibrary.ExportPhotos(ev.Id, zipPath, progress));
            status.Text = copied == 0 ? $"Aucune photo pour « {ev.Nom} » sur cette borne." : $"✓ {copied} fichier(s) copiés dans {zipPath}.";
        }
        catch (Exception ex) { Log.Error("Copie des photos impossible", ex); status.Text = "Copie impossible : " + ex.Message; }
    }

    /// <summary>Recherche une clé USB et résume son contenu.</summary>
    private void RefreshUsb()
    {
        var keys = UsbKeys.Find();
        // A key already prepared for the booth is preferred; otherwise the first key found is
        // used.
        _usbKey = keys.FirstOrDefault(k => k.Prepared) ?? keys.FirstOrDefault();
        if (_usbKey == null)
        {
            UsbStatus.Text = "Aucune clé USB branchée.";
        }
        else
        {
            var packs = _usbKey.EventPacks.Count;
            // Three summaries: packs waiting to install, a prepared key with no pack, or a key
            // never prepared.
            UsbStatus.Text = "Clé " + _usbKey.Describe
                + (packs > 0 ? $" : {packs} événement(s) à installer." : _usbKey.Prepared ? " : aucun événement dessus." : " (pas encore utilisée avec Boothéo).");
        }
        // With no key the lifted comparison null > 0 is false, so the button is disabled.
        UsbInstallButton.IsEnabled = _usbKey?.EventPacks.Count > 0;
        UsbPrepareButton.IsEnabled = UsbPhotosButton.IsEnabled = _usbKey != null;
    }

    private void OnUsbInstall(object sender, RoutedEventArgs e)
    {
        if (_usbKey == null) return;
        // Each pack is imported independently, so one refused pack does not stop the others.
        var packs = _usbKey.EventPacks;
        // Holds the id of the last pack imported successfully; it stays null if every import
        // failed.
        string? last = null;
        var refused = 0;
        foreach (var pack in packs)
        {
            try { last = EventLibrary.Import(pack); }
            catch (Exception ex) { refused++; Log.Warn("Pack USB refusé (" + Path.GetFileName(pack) + ") : " + ex.Message); }
        }
        if (last == null) { UsbResult.Text = "Aucun événement n'a pu être installé depuis la clé (voir le journal)."; return; }
        // With a single pack that imported successfully, the booth switches to it immediately
        // through SwitchTo.
        if (packs.Count == 1)
        {
            // Le client n'a qu'à brancher la clé : on installe quand c'est bien le seul pack présent.
            UsbResult.Text = "Installation…";
            SwitchTo(last);   // la borne redémarre sur le nouvel événement
            return;
        }
        // S'il y en a plusieurs, l'opérateur choisit ensuite l'événement du jour dans la bibliothèque.
        RefreshLibrary(last);
        // Example: three packs with one refused gives "2 événement(s) ajouté(s)… , 1 refusé(s)".
        UsbResult.Text = $"{packs.Count - refused} événement(s) ajouté(s) à « Mes événements »{(refused > 0 ? $", {refused} refusé(s)" : "")}. Sélectionnez celui du jour puis « Activer ».";
    }

    /// <summary>Copie l'événement sélectionné dans le dossier « Événements » de la clé, prêt à emporter chez le client.</summary>
    private void OnUsbPrepare(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent();
        if (_usbKey == null || item == null) return;
        // The running event is saved silently first so the key receives its latest settings.
        if (item.Actif && !SaveAll(confirm: false)) return;
        try
        {
            // The zip is named from the event-name slug, so preparing the same event again writes
            // to the same file name.
            var destination = Path.Combine(_usbKey.EventsFolder, SessionStore.Slug(item.Nom) + ".zip");
            EventLibrary.Export(item.Id, destination);
            // Rescanning updates the pack count shown for the key.
            RefreshUsb();
            UsbResult.Text = $"✓ « {item.Nom} » est sur la clé. Branchez-la sur la borne du client : elle proposera de l'installer.";
        }
        catch (Exception ex) { UsbResult.Text = "Écriture sur la clé impossible : " + ex.Message; }
    }

    /// <summary>Dépose les photos de l'événement sélectionné sur la clé.</summary>
    private async void OnUsbPhotos(object sender, RoutedEventArgs e)
    {
        var item = SelectedEvent(); if (_usbKey == null || item == null) return;
        // The file name includes date, hour and minute, so exports made in different minutes do
        // not reuse the same name.
        var destination = Path.Combine(_usbKey.PhotosFolder, $"photos-{SessionStore.Slug(item.Nom)}-{DateTime.Now:yyyy-MM-dd_HHmm}.zip");
        // Disabled during the copy to prevent a second export running alongside it; the finally
        // block re-enables it only if a key is still recorded.
        UsbPhotosButton.IsEnabled = false;
        try { await ExportPhotosAsync(item, destination, UsbResult); }
        finally { UsbPhotosButton.IsEnabled = _usbKey != null; }
    }

    /// <summary>Charge les réglages de la photo IA.</summary>
    private void LoadIaValues()
    {
        var ia = App.Config.Ia;
        // The stored key is never loaded back into the box; the tooltip only says whether one
        // exists.
        IaKey.Password = "";   // jamais réaffichée : on ne montre qu'un indicateur de présence
        IaKey.ToolTip = AiService.Configured ? "Clé enregistrée" : "Aucune clé";
        IaModelCombo.ItemsSource = AiService.Models;
        // Le modèle enregistré peut avoir disparu du catalogue : on retombe sur celui par défaut.
        IaModelCombo.SelectedValue = AiService.Models.Any(m => m.Id == ia.Modele) ? ia.Modele : AiService.Models[0].Id;
        // Each style becomes one "Nom | Consigne" line, the format SaveIaValues parses back.
        IaStylesBox.Text = string.Join(Environment.NewLine, _event.Ia.Styles.Select(s => s.Nom + " | " + s.Consigne));
        RefreshIaStatus();
    }

    private void RefreshIaStatus()
    {
        // Checks run from the option switch, to the key, to reachability; the first failure sets
        // the message and colour.
        if (!App.Config.OptionIa) { IaStatus.Text = "Option IA désactivée : la carte « Photo IA » n'est pas proposée."; IaStatus.Foreground = Warning; return; }
        if (!AiService.Configured) { IaStatus.Text = "Clé fal.ai manquante."; IaStatus.Foreground = Error; return; }
        IaStatus.Text = AiService.Reachable
            ? "Prête : la carte « Photo IA » est proposée aux invités."
            : "Pas de connexion au service d'IA : carte masquée.";
        IaStatus.Foreground = AiService.Reachable ? Ok : Warning;
    }

    /// <summary>Enregistre en mémoire les réglages de la photo IA. Faux si un style est illisible.</summary>
    private bool SaveIaValues()
    {
        // Splitting on '\n' and trimming also removes the '\r' of Windows line breaks; blank lines
        // are skipped.
        var styles = IaStylesBox.Text.Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0)
            .Select(l => { var i = l.IndexOf('|'); return i > 0 ? new StyleIa { Nom = l[..i].Trim(), Consigne = l[(i + 1)..].Trim() } : null; })
            .ToList();
        // Any null, empty part or name over 40 characters rejects the whole list, leaving the
        // previous styles and settings untouched.
        if (styles.Any(s => s == null || s.Nom.Length == 0 || s.Consigne.Length == 0 || s.Nom.Length > 40))
        {
            MessageBox.Show(this, "Styles IA : chaque ligne doit être « Nom (40 caractères max) | consigne ».", "Photo IA");
            return false;
        }
        // No null remains at this point, because the check above returned false for any.
        _event.Ia.Styles = styles!;
        App.Config.OptionIa = OptionIaCheck.IsChecked == true;
        App.Config.Ia.Modele = IaModelCombo.SelectedValue as string ?? AiService.Models[0].Id;
        // A blank box keeps the existing key; only a typed value replaces it, encrypted.
        if (IaKey.Password.Trim().Length > 0) App.Config.Ia.Cle = Secret.ProtectString(IaKey.Password.Trim());
        return true;
    }

    private async void OnIaTest(object sender, RoutedEventArgs e)
    {
        // The typed key and chosen model are written into App.Config before the test, and remain
        // there even if the window is not saved afterwards.
        if (IaKey.Password.Trim().Length > 0) App.Config.Ia.Cle = Secret.ProtectString(IaKey.Password.Trim());
        App.Config.Ia.Modele = IaModelCombo.SelectedValue as string ?? AiService.Models[0].Id;
        IaTestResult.Text = "Test en cours (une image est facturée, quelques centimes)…";
        IaTestResult.Text = await AiService.TestAsync();
        RefreshIaStatus();
    }

    /// <summary>Détaille l'état de la licence et les options qu'elle débloque.</summary>
    private void ShowLicence()
    {
        var status = Licensing.Status;
        // Any state other than Valid, Grace or Trial shows as limited mode.
        LicenceState.Text = status switch
        {
            Licensing.State.Valid => "✓ Licence active",
            Licensing.State.Grace => "⚠ Licence à renouveler",
            Licensing.State.Trial => $"Version d'essai — {Licensing.TrialDaysLeft} jour(s) restant(s)",
            _ => "Mode limité",
        };
        // Three colours: one for Valid, one for Limited, and a shared third for Grace and Trial.
        LicenceState.Foreground = new SolidColorBrush(status switch
        {
            Licensing.State.Valid => Color.FromRgb(0x1F, 0x8F, 0x5F),
            Licensing.State.Limited => Color.FromRgb(0xB3, 0x26, 0x1E),
            _ => Color.FromRgb(0xB0, 0x6A, 0x00),
        });
        var info = Licensing.Current;
        // The check date uses at most the first 10 characters of Emis, so a shorter value is shown
        // whole.
        LicenceDetails.Text = Licensing.Describe()
            + (info == null ? "" : $"\nClé {info.Cle} · options : {(info.Options.Length == 0 ? "aucune" : string.Join(", ", info.Options))} · vérifiée le {info.Emis[..Math.Min(10, info.Emis.Length)]}")
            + (Licensing.LastRefusal == "revoquee" ? "\nLa licence a été révoquée par l'éditeur." : "")
            + (Licensing.LastRefusal == "expiree" ? "\nLe serveur indique que l'abonnement est expiré." : "")
            + "\nIdentifiant de ce PC : " + Licensing.MachineId[..8] + "…";
        // The key box is filled from the licence only when empty, so a key the operator is typing
        // is not overwritten.
        if (info != null && LicenceKey.Text.Length == 0) LicenceKey.Text = info.Cle;
        // The trailing slash is trimmed so the page paths join with a single '/'.
        var server = App.Config.ServeurLicences.TrimEnd('/');
        LicenceBuyUrl.Text = "Acheter : " + server + "/acheter-licence.php";
        LicencePortalUrl.Text = "Mon abonnement : " + server + "/mon-abonnement.php";
    }

    private async void OnActivateLicence(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while activation runs, to avoid a second request.
        var button = (Button)sender; button.IsEnabled = false; LicenceResult.Text = "Activation…";
        // The success flag is ignored; the returned message is shown either way and the licence
        // display is rebuilt.
        var (_, message) = await Licensing.ActivateAsync(LicenceKey.Text);
        LicenceResult.Text = message; button.IsEnabled = true;
        ShowLicence();
    }

    private async void OnRefreshLicence(object sender, RoutedEventArgs e)
    {
        LicenceResult.Text = "Vérification…";
        // Whatever the outcome, the refreshed state is read back by ShowLicence.
        await Licensing.RefreshAsync();
        LicenceResult.Text = "Vérification terminée.";
        ShowLicence();
    }

    private async void OnDeactivateLicence(object sender, RoutedEventArgs e)
    {
        // Releasing the licence needs an explicit Yes, since the booth drops to limited mode.
        if (MessageBox.Show(this, "Libérer la licence de cette borne ? Elle passera en mode limité jusqu'à une nouvelle activation.", "Licence", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var (_, message) = await Licensing.DeactivateAsync();
        LicenceResult.Text = message;
        ShowLicence();
    }

    // ---- Impression des planches complémentaires (panoramique / bandelette) ----

    /// <summary>La liste « Papier » de la bandelette.</summary>
    private ComboBox BandePaper() => Secondary("Bande").Paper;

    /// <summary>Les contrôles de la bandelette (« Bande ») ou, sinon, du panoramique.</summary>
    private (ComboBox Printer, ComboBox Paper, TextBox HotFolder, TextBlock Status, TextBlock TestResult) Secondary(string prefix)
        => prefix == "Bande"
            ? (BandePrinterCombo, BandePaperCombo, BandeHotFolder, BandeStatus, BandeTestResult)
            : (PanoPrinterCombo, PanoPaperCombo, PanoHotFolder, PanoStatus, PanoTestResult);

    /// <summary>La sortie enregistrée pour la bandelette ou le panoramique.</summary>
    private SortieImpression SavedSortie(string prefix) => prefix == "Bande" ? App.Config.ImpressionBandelette : App.Config.ImpressionPanoramique;
}
