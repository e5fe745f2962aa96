/*
 * Operator-panel code that runs a test shot with a countdown, persists the autofocus choice, and
 * reads, edits, applies and remembers camera settings. It also fills in the counter (Comptoir)
 * code and network address. OnCameraSettingsRead fetches settings through
 * _camera.RunOnCameraAsync, and BuildSettingBoxes turns them into grid rows, registering each box
 * in _settingBoxes. OnCameraSettingsApply then reads those boxes, sends the values in
 * supported-list order, and stores the successful ones in App.Config.ReglagesAppareil under
 * four-digit uppercase hex keys. ShowSavedSettingsInfo summarises those keys; Apply and Forget
 * both change the dictionary and save it with App.TrySaveConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne
{
    /// <summary>
    /// Le panneau de l'opérateur : un seul écran regroupe les réglages, en une
    /// colonne scrollable de sections, navigation à gauche, sous une barre d'en-tête.
    /// </summary>
    public partial class OperatorWindow : Window
    {
        /// <summary>
        /// Set only while ShowSavedSettingsInfo assigns the checkbox, so OnAutofocusChanged can
        /// tell a programmatic change from a user click.
        /// </summary>
        bool _autofocusLoading;
        UsbKeys.Key? _usbKey;

        /// <summary>
        /// The button stays disabled until the finally in RunTestShotAsync, so repeated clicks
        /// cannot start overlapping captures.
        /// </summary>
        private void OnTestShot(object sender, RoutedEventArgs e)
        {
            TestShotButton.IsEnabled = false;
            _ = RunTestShotAsync();
        }

        /// <summary>
        /// Photo test via l'objectif — la seule vraie vérification de la mise au
        /// point. 2 s de décompte : le temps de ne plus toucher l'appareil.
        /// </summary>
        private async Task RunTestShotAsync()
        {
            try
            {
                // Counts 2 then 1, each shown for one second, giving two seconds before capture.
                for (int s = 2; s > 0; s--)
                {
                    TestShotInfo.Text = $"Déclenchement dans {s} s…";
                    // ConfigureAwait(true) resumes on the UI thread, which every following control
                    // update needs.
                    await Task.Delay(1000).ConfigureAwait(true);
                }
                TestShotInfo.Text = "Déclenchement…";
                byte[] jpeg = await _camera.CaptureAsync().ConfigureAwait(true);
                TestShotImage.Source = MainWindow.DecodeJpeg(jpeg, 900);
                TestShotImage.Visibility = Visibility.Visible;
                string summary = "";
                // A failure reading settings only loses the summary; the photo is already
                // displayed and the outer message still shows.
                try
                {
                    var state = await _camera.RunOnCameraAsync(d => d.ReadSettings()).ConfigureAwait(true);
                    // The NikonIsoAuto entry is left out, and each other setting is shown by its
                    // label for the current value; two settings give "A · B".
                    summary = string.Join(" · ", state.Where(s => s.Code != CameraSettings.NikonIsoAuto)
                                                      .Select(s => s.Label(s.Current)));
                }
                catch (Exception) { /* le résumé est un bonus */ }
                // The " — " separator is added only when a summary exists, so a failed or empty
                // read leaves just the time and the notice.
                TestShotInfo.Text = $"Photo test {DateTime.Now:HH:mm:ss}"
                                  + (summary.Length > 0 ? " — " + summary : "")
                                  + ". Elle n'est ni imprimée ni enregistrée.";
            }
            catch (Exception ex) { TestShotInfo.Text = "Photo test impossible : " + ex.Message; }
            finally { TestShotButton.IsEnabled = true; }
        }

        /// <summary>
        /// La case « mise au point automatique » : appliquée aussitôt et mémorisée.
        /// Le chargement programmatique est ignoré (sinon on réenregistrait la
        /// config à chaque ouverture du panneau).
        /// </summary>
        private void OnAutofocusChanged(object sender, RoutedEventArgs e)
        {
            if (_autofocusLoading)
            {
                return;
            }
            // IsChecked is a nullable bool, so an indeterminate state is saved as false.
            App.Config.MiseAuPointAuto = AutofocusBox.IsChecked == true;
            App.TrySaveConfig();
        }

        /// <summary>
        /// Réglages mémorisés de l'appareil (imposés à chaque branchement).
        /// </summary>
        private void ShowSavedSettingsInfo()
        {
            // Without this flag, the assignment below would fire OnAutofocusChanged and save the
            // config again.
            _autofocusLoading = true;
            AutofocusBox.IsChecked = App.Config.MiseAuPointAuto;
            _autofocusLoading = false;

            var saved = App.Config.ReglagesAppareil;
            if (saved.Count == 0)
            {
                CameraSettingsStatus.Text =
                    "Aucun réglage imposé : l'appareil garde les siens.";
                return;
            }
            // Iterating Supported rather than the saved dictionary keeps the display order of the
            // supported list and skips saved keys with no supported code. A code of 26 is looked
            // up as "001A".
            CameraSettingsStatus.Text = "Réglages remis à chaque branchement : "
                + string.Join(" · ", CameraSettings.Supported
                    .Where(s => saved.ContainsKey(s.Code.ToString("X4")))
                    .Select(s => CameraSettings.Format(s.Code,
                        saved[s.Code.ToString("X4")])));
        }

        /// <summary>
        /// async void handler: every exception is caught inside, so none escapes to the dispatcher.
        /// </summary>
        private async void OnCameraSettingsRead(object sender, RoutedEventArgs e)
        {
            CameraSettingsStatus.Text = "Lecture des réglages de l'appareil…";
            try
            {
                var settings = await _camera.RunOnCameraAsync(d => d.ReadSettings())
                                           .ConfigureAwait(true);
                // An empty list empties the grid and disables Apply.
                BuildSettingBoxes(settings);
                CameraSettingsStatus.Text = settings.Count == 0
                    ? "Cet appareil ne propose pas de réglages à distance (webcam ou mode démo)."
                    : "Réglages actuels de l'appareil. Changez-les puis « Appliquer ».";
            }
            catch (Exception ex)
            {
                CameraSettingsStatus.Text = "Lecture impossible : " + ex.Message;
            }
        }

        /// <summary>
        /// Une liste déroulante par réglage : seules les valeurs autorisées dans le
        /// mode actuel sont proposées, plus la valeur en cours si elle n'en fait pas
        /// partie.
        /// </summary>
        private void BuildSettingBoxes(IReadOnlyList<CameraSetting> settings)
        {
            // Grid rows, children and the box map are all cleared, so re-reading replaces the
            // previous rows instead of appending to them.
            CameraSettingsGrid.Children.Clear();
            CameraSettingsGrid.RowDefinitions.Clear();
            _settingBoxes.Clear();
            int row = 0;
            foreach (var s in settings)
            {
                CameraSettingsGrid.RowDefinitions.Add(
                    new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = s.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 6, 12, 6),
                    FontSize = 14.5
                };
                // Distinct prevents duplicate entries in the list when the camera reports the same
                // allowed value twice.
                var options = s.Allowed.Distinct().Select(v => new SettingChoice(s.Label(v), v))
                               .ToList();
                // If the current value is not allowed, it is inserted first so SelectedValue still
                // matches an item. With Allowed {100, 200} and Current 400, the items are 400,
                // 100, 200.
                if (!options.Any(c => c.Value == s.Current))
                {
                    options.Insert(0, new SettingChoice(s.Label(s.Current), s.Current));
                }
                var box = new ComboBox
                {
                    ItemsSource = options,
                    DisplayMemberPath = "Label",
                    SelectedValuePath = "Value",
                    SelectedValue = s.Current,
                    Width = 260,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 4),
                    IsEnabled = s.Writable,
                    ToolTip = s.Writable ? null
                        : "Non modifiable dans le mode actuel de l'appareil (molette sur M ?)"
                };
                Grid.SetRow(label, row);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                CameraSettingsGrid.Children.Add(label);
                CameraSettingsGrid.Children.Add(box);
                // Keyed by code: a later setting with the same code replaces the map entry.
                _settingBoxes[s.Code] = (s, box);
                row++;
            }
            CameraSettingsApply.IsEnabled = _settingBoxes.Count > 0;
        }

        private async void OnCameraSettingsApply(object sender, RoutedEventArgs e)
        {
            // Only enabled boxes (writable settings) whose selection is a long are sent; read-only
            // ones are skipped.
            var wanted = _settingBoxes
                .Where(kv => kv.Value.Box.IsEnabled && kv.Value.Box.SelectedValue is long)
                .Select(kv => (Code: kv.Key, Value: (long)kv.Value.Box.SelectedValue!))
                .ToList();
            // L'ordre compte : celui de la liste des réglages pris en charge.
            var order = CameraSettings.Supported.Select(s => s.Code).ToList();
            // Codes missing from Supported get int.MaxValue and go last. OrderBy is stable, so
            // with order [A, B], wanted [X, B, A] becomes [A, B, X].
            wanted = wanted.OrderBy(w => { int i = order.IndexOf(w.Code); return i < 0 ? int.MaxValue : i; })
                           .ToList();
            // Disabled during the send; the finally re-enables it based on the rebuilt boxes.
            CameraSettingsApply.IsEnabled = false;
            CameraSettingsStatus.Text = "Envoi des réglages à l'appareil…";
            try
            {
                // All values are applied inside one RunOnCameraAsync call. ApplySetting's non-null
                // results are kept as errors, so an empty list means every value took.
                var results = await _camera.RunOnCameraAsync(d => wanted
                    .Select(w => new { w.Code, Error = d.ApplySetting(w.Code, w.Value) })
                    .Where(r => r.Error != null).ToList()).ConfigureAwait(true);
                // Mémoriser ce qui a pris (pas les échecs) : les réglages seront
                // remis à chaque branchement.
                foreach (var w in wanted)
                {
                    // Only codes without an error are remembered; saved entries for other codes
                    // stay untouched.
                    if (!results.Any(x => x.Code == w.Code))
                        App.Config.ReglagesAppareil[w.Code.ToString("X4")] = w.Value;
                }
                // The config is saved even when some settings failed, keeping the ones that
                // succeeded.
                App.TrySaveConfig();
                CameraSettingsStatus.Text = results.Count == 0
                    ? "Réglages appliqués et mémorisés ✓ (remis à chaque branchement de l'appareil)."
                    : "Appliqué sauf : " + string.Join(" · ", results.Select(
                        x => CameraSettings.Name(x.Code) + " – " + x.Error));
                // Re-reading shows what the camera actually holds after the changes, including
                // values whose allowed lists changed.
                var settings = await _camera.RunOnCameraAsync(d => d.ReadSettings())
                                           .ConfigureAwait(true);
                var info = CameraSettingsStatus.Text;
                BuildSettingBoxes(settings);
                CameraSettingsStatus.Text = info;
            }
            catch (Exception ex)
            {
                // If the read-back fails, the successful values are already saved, but the status
                // shows only this error.
                CameraSettingsStatus.Text = "Envoi impossible : " + ex.Message;
            }
            finally
            {
                // Recomputed from _settingBoxes, which reflects the rebuilt grid or the previous
                // one if rebuilding never happened.
                CameraSettingsApply.IsEnabled = _settingBoxes.Count > 0;
            }
        }

        /// <summary>
        /// Oublie les réglages mémorisés (l'appareil repart de ses propres réglages à
        /// chaque branchement).
        /// </summary>
        private void OnCameraSettingsForget(object sender , RoutedEventArgs e)
        {
            // After clearing and saving, ShowSavedSettingsInfo shows the "no imposed settings"
            // text and re-syncs the autofocus box.
            App.Config.ReglagesAppareil.Clear();
            App.TrySaveConfig();
            ShowSavedSettingsInfo();
        }

        private void LoadComptoirValues()
        {
            var comptoir = App.Config.Comptoir;
            ComptoirActive.IsChecked = comptoir.Actif;
            // A stored code that normalises to fewer than six characters is replaced by
            // ComptoirFeed.NewCode; the replacement is not saved here.
            _comptoirCode = Secret.UnprotectString(comptoir.Code);
            if (ComptoirFeed.NormalizeCode(_comptoirCode).Length < 6)
            {
                _comptoirCode = ComptoirFeed.NewCode();
            }
            ComptoirCode.Text = _comptoirCode;
            string? address = LocalShareServer.DetectLocalAddress();
            // The port is clamped only for display, so 80 shows as 1024 while the config keeps 80.
            ComptoirAddress.Text = address != null
                ? $"{address}:{Math.Clamp(comptoir.Port, 1024, 65535)}"
                : "pas de réseau détecté (branchez le câble ou le Wi-Fi)";
            RefreshComptoirStatus();
        }

        const string MainPrinterLabel = "(imprimante principale)";

        string? _capturedDevMode;
        string? _capturedInfo;
        bool    _loadingSecondary;
        string  _mainId = "";
        string  _selectedId = "";
        bool _galleryInitialised;
        private string _welcomeImage = "";
        bool _loading;
        bool _statusPending;
    }
}
