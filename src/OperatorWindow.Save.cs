/*
 * Saves the operator window's settings into the station config (App.Config) and the current event
 * (_event), and handles the window's other buttons: reset the print counter, quit, shut down the
 * PC, open folders, and reinstall the demo event. SaveAll first runs the section helpers, then
 * validates the PIN, writes and saves the station config, and then fills and saves the event. Next
 * it calls EventLibrary.SyncActive and reapplies live view and sharing settings. A failed check
 * returns false and leaves the window open. The other handlers ask for a Yes/No confirmation,
 * where they have one, before doing anything.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>Enregistre tous les réglages. Retourne false si un contrôle bloque (renvoie à la bonne page), sans fermer.</summary>
    private bool SaveAll(bool confirm = true, bool showMessages = true)
    {
        try
        {
            SaveShareValues();
            // The IA and remote helpers can veto the whole save; the share values saved just
            // before have already been applied by then.
            if (!SaveIaValues()) return false;
            SaveScannerValues();
            if (!SaveRemoteValues()) return false;
            SaveComptoirValues();
            SaveUpdateValues();

            // ----- BorneConfig -----
            var cfg = App.Config;
            cfg.NomBorne = string.IsNullOrWhiteSpace(BorneName.Text) ? cfg.NomBorne : BorneName.Text.Trim();
            // Non-digits are stripped before the check, so "12 a34" becomes "1234" and passes the
            // length test, while "12-3" becomes "123" and is rejected.
            var pin = new string((PinBox.Text ?? "").Where(char.IsDigit).ToArray());
            // By this point the section helpers have run, but cfg.Save has not, so a rejected PIN
            // leaves the station config file unwritten.
            if (pin.Length < 4 || IsDefaultPin(pin))
            {
                // On renvoie l'opérateur au réglage du code plutôt que de refuser en silence.
                NavBorne.IsChecked = true;
                PinWarning.Visibility = Visibility.Visible;
                PageScroll.ScrollToTop();
                PinBox.Focus();
                return false;
            }
            cfg.CodeOperateur = pin;
            cfg.MasquerCurseur = HideCursor.IsChecked == true;
            cfg.LiveViewPermanent = LiveViewAlways.IsChecked == true;
            cfg.Imprimante = PrinterCombo.SelectedItem as string;
            cfg.FormatPapier = PaperValue(PaperCombo);
            cfg.FormatPapierBandelette = PaperValue(StripPaperCombo);
            SaveSecondaryPrinters(cfg);
            // The camera mode is applied before cfg.Save so that whatever it sets on the config is
            // included in the same write.
            ApplyCameraMode();
            cfg.Save();
            AutoStartHelper.Set(AutoStart.IsChecked == true);

            // ----- EventConfig -----
            if (!string.IsNullOrWhiteSpace(WelcomeTitle.Text)) _event.Accueil.Titre = WelcomeTitle.Text.Trim();
            if (!string.IsNullOrWhiteSpace(WelcomeSubtitle.Text)) _event.Accueil.SousTitre = WelcomeSubtitle.Text.Trim();
            _event.Accueil.Image = _welcomeImage;
            _event.Accueil.Ajustement = WelcomeWhole.IsChecked == true ? "entiere" : "remplir";
            _event.Accueil.TextesSurImage = WelcomeTextsOnImage.IsChecked == true;
            _event.Couleurs.Principale = ValidColor(ColorPrimary.Text, _event.Couleurs.Principale);
            _event.Couleurs.Fond = ValidColor(ColorBackground.Text, _event.Couleurs.Fond);
            _event.Couleurs.Texte = ValidColor(ColorText.Text, _event.Couleurs.Texte);

            if (CountdownCombo.SelectedItem is int countdown) _event.CompteARebours = countdown;
            if (CountdownOpacityCombo.SelectedValue is string cdOp && int.TryParse(cdOp, out var cdOpVal)) _event.CompteAReboursOpacite = cdOpVal;
            _event.MiroirLiveView = MirrorLive.IsChecked == true;

            _event.Formats.Photo = FormatPhoto.IsChecked == true;
            _event.Formats.Gif = FormatGif.IsChecked == true;
            _event.Formats.Boomerang = FormatBoomerang.IsChecked == true;
            _event.Formats.Video = FormatVideo.IsChecked == true;
            // At least one capture format must stay enabled, so unchecking all four falls back to
            // photo alone.
            if (!_event.Formats.Photo && !_event.Formats.Gif && !_event.Formats.Boomerang && !_event.Formats.Video) _event.Formats.Photo = true;

            _event.Filtres.ParDefaut = FilterDefaultCombo.SelectedValue as string ?? "couleur";
            _event.Filtres.ChoixInvite = FilterGuestChoice.IsChecked == true;
            // Each offered checkbox carries its filter identifier in Tag, and the list keeps the
            // visual order of the checked boxes.
            _event.Filtres.Proposes = FilterOffered.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            // Quand l'invité choisit, le filtre par défaut doit toujours être proposé.
            if (_event.Filtres.ChoixInvite && !_event.Filtres.Proposes.Contains(_event.Filtres.ParDefaut)) _event.Filtres.Proposes.Insert(0, _event.Filtres.ParDefaut);
            var tpl = MainTemplate();
            if (tpl != null) _event.Modele = tpl.Identifiant;
            _event.ModelesProposes = ReadOfferedTemplates();

            if (GifCountCombo.SelectedItem is int gifN) _event.Animations.GifPhotos = gifN;
            if (GifSpeedCombo.SelectedItem is Choice gifSpeed) _event.Animations.GifDelaiMs = Convert.ToInt32(gifSpeed.Value);
            if (BoomerangCombo.SelectedItem is Choice boom) _event.Animations.BoomerangSecondes = Convert.ToDouble(boom.Value);
            if (VideoDurationCombo.SelectedItem is Choice vid) _event.Animations.VideoSecondesMax = Convert.ToInt32(vid.Value);
            _event.Animations.VideoSon = VideoSound.IsChecked == true;

            _event.Impression.Active = PrintEnabled.IsChecked == true;
            _event.Impression.Automatique = PrintAuto.IsChecked == true;
            if (CopiesMaxCombo.SelectedItem is int copiesMax)
            {
                _event.Impression.CopiesMax = copiesMax;
                // The default copy count is clamped down to the new maximum: with a default of 3
                // and a new max of 2, the default becomes 2; a larger max leaves it as is.
                _event.Impression.CopiesParDefaut = Math.Min(_event.Impression.CopiesParDefaut, copiesMax);
            }
            if (RetakesCombo.SelectedItem is int retakes) _event.Impression.ReprisesMax = retakes;
            // Non-numeric, zero or negative text gives 0; positive values are capped, so "250000"
            // is stored as 100000.
            _event.Impression.LimiteEvenement = int.TryParse(PrintLimitBox.Text.Trim(), out var limite) && limite > 0 ? Math.Min(limite, 100000) : 0;
            SaveEventIdentity();
            // This receives the event together with the config already saved above, and runs
            // before the event is written to disk.
            EventLibrary.CaptureBorneSettings(_event, cfg);
            _event.Save();
            EventLibrary.SyncActive();

            // Live view is reapplied from the saved config only after both the config and the
            // event have been saved.
            _camera.SetLiveView(cfg.LiveViewPermanent);
            App.Share.ApplySettings();
            Log.Info("Réglages opérateur enregistrés.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Enregistrement des réglages impossible", ex);
            MessageBox.Show(this, "Enregistrement impossible : " + ex.Message, "Espace opérateur");
            return false;
        }
    }

    private void UpdatePrintCount()
    {
        // The counter is keyed by event Id, so each event has its own tally.
        var count = PrintCounter.Get(_event.Id);
        PrintCountText.Text = $"{count} tirage(s) imprimé(s) pour cet événement";
    }

    private void OnResetPrintCount(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remettre à zéro le compteur de tirages de cet événement ?", "Espace opérateur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        PrintCounter.Reset(_event.Id);
        // The text is refreshed after the reset so the displayed count matches the stored value.
        UpdatePrintCount();
    }

    /// <summary>Retourne le code couleur si valide, sinon la valeur de repli (évite d'enregistrer une couleur cassée).</summary>
    private static string ValidColor(string text, string fallback)
    {
        string v = (text ?? "").Trim();
        // A missing leading hash is added, so "ff8800" is checked as "#ff8800" and stored as
        // "#FF8800".
        if (v.Length > 0 && !v.StartsWith('#')) v = "#" + v;
        // Entries that are empty or not parseable as a color return the fallback, so the previous
        // stored value is kept.
        try { return ColorConverter.ConvertFromString(v) is Color ? v.ToUpperInvariant() : fallback; }
        catch { return fallback; }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnQuit(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Fermer le logiciel de la borne ?", "Espace opérateur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        QuitRequested = true;
        Close();
    }

    private void OnShutdown(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Éteindre l'ordinateur de la borne ?", "Espace opérateur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Log.Info("Extinction du PC demandée par l'opérateur.");
        // The /t 5 argument gives a five-second delay; the window closes below whether or not
        // starting the command succeeded.
        try { Process.Start(new ProcessStartInfo("shutdown", "/s /t 5") { CreateNoWindow = true, UseShellExecute = false }); }
        catch (Exception ex) { Log.Error("Extinction impossible", ex); }
        // Shutdown is treated like quit, so QuitRequested is set before closing.
        QuitRequested = true;
        Close();
    }

    private void OnOpenPhotos(object sender, RoutedEventArgs e) => OpenFolder(Paths.PhotosDir);

    private void OnOpenLogs(object sender, RoutedEventArgs e) => OpenFolder(Paths.LogsDir);

    /// <summary>Ouvre un dossier dans l'explorateur. La borne est une fenêtre toujours au premier plan : on la rend non-Topmost (sinon elle recouvre l'explorateur), puis on remet Topmost à la fermeture de cette fenêtre.</summary>
    private void OpenFolder(string path)
    {
        try
        {
            // Both this window and its owner lose Topmost, otherwise either one would cover the
            // Explorer window.
            Topmost = false;
            if (Owner != null)
            {
                // The owner is copied to a local so the Closed handler restores Topmost on that
                // same window when this one closes.
                var owner = Owner;
                owner.Topmost = false;
                Closed += (_, _) => owner.Topmost = true;
            }
            // The path is wrapped in quotes so folders whose names contain spaces are passed to
            // Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Error("Ouverture du dossier impossible", ex); }
    }

    private void OnResetDemo(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Remplacer l'événement en cours par l'événement de démonstration ?", "Espace opérateur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // overwrite: true replaces the current event; the window closes only when the install
            // succeeds, otherwise the error is shown and it stays open.
            DefaultAssets.Install(overwrite: true);
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Réinstallation de la démo impossible", ex);
            MessageBox.Show(this, ex.Message, "Espace opérateur");
        }
    }
}
