using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Media;
using NorlaZa.Borne.Printing;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne;

public partial class MainWindow
{
    // --- Résultat & impression ---

    private async Task<int> ShowPhotoResultAsync(string compositePath, TemplateConfig template, bool canRetake = false)
    {
        StopResultPlayback();
        UpdateResultCode();
        ResultImage.Source = LoadBitmapFile(compositePath, 1400);
        ResultTitle.Text = "Magnifique !";

        ImpressionConfig impression = _event.Impression;
        // Sur un gabarit que l'imprimante refuse, l'impression et le tirage automatique se
        // désactivent simplement : la galerie et le partage restent.
        string? printRefusal = impression.Active ? PrintRouting.For(Cfg, template).Refusal(template) : null;
        if (printRefusal is not null)
        {
            Log.Warn($"Impression impossible pour « {template.Nom} » : {printRefusal}.");
        }
        bool print = impression.Active && printRefusal is null;
        // A template with a hot folder in direct mode counts as automatic printing even when the
        // event setting is off.
        bool autoPrint = impression.Automatique || (!string.IsNullOrWhiteSpace(template.DossierHotFolder) && template.HotFolderDirect);

        // Nombre max de tirages sélectionnables : limite du logiciel d'impression ET crédit restant de l'événement.
        int max = Math.Clamp(impression.CopiesMax, 1, 10);
        int? remaining = PrintCounter.Remaining(_event);
        // Remaining returns null when the event has no print limit. Only an exact 0 turns printing
        // off; any positive value caps the selectable copies.
        bool limitReached = print && remaining == 0;
        if (limitReached)
        {
            print = false;
            Log.Info($"Limite de {impression.LimiteEvenement} impressions atteinte pour « {_event.Nom} ».");
        }
        else if (print && remaining is { } left)
        {
            // Past the limit check, remaining and CopiesMax are both at least 1, so max stays at
            // least 1 and the Clamp(…, 1, max) calls below are well formed. Without printing, the
            // credit caps nothing.
            max = Math.Min(max, left);
        }

        RetakeButton.Visibility = canRetake ? Visibility.Visible : Visibility.Collapsed;

        ShowFilterChoice();
        ResultCancelButton.Content = "✕  Annuler";
        ResultCancelButton.Visibility = Visibility.Visible;

        // The countdown only runs when a retake is offered. Without a retake, the automatic print
        // starts after a short pause with no choice.
        if (print && autoPrint && canRetake)
        {
            // Décompte sous le résultat : tirage par défaut dans 10 s, ou à la touche.
            ShowLayer(ResultLayer);
            CopiesPanel.Visibility = Visibility.Collapsed;
            DoneButton.Visibility = Visibility.Collapsed;
            ShareRow.Visibility = Visibility.Collapsed;
            ShareLabel.Visibility = Visibility.Collapsed;
            PrintButton.Visibility = Visibility.Visible;
            PrintButton.Content = "Imprimer maintenant";
            int autoCopies = Math.Clamp(impression.CopiesParDefaut, 1, max);

            // RunContinuationsAsynchronously stops TrySetResult, called from a click handler, from
            // running this method's continuation inline inside that handler.
            _resultChoice = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _filterPickedAt = DateTime.UtcNow;
            while (!_resultChoice.Task.IsCompleted)
            {
                // Ceiling keeps the number on screen from showing 0 while time is still left. For
                // example, 3.2 s elapsed gives ceil(6.8) = 7.
                int secondsLeft = (int)Math.Ceiling(10 - (DateTime.UtcNow - _filterPickedAt).TotalSeconds);
                if (secondsLeft <= 0)
                {
                    break;
                }

                ResultHint.Text = $"Impression dans {secondsLeft} s… Pas satisfait ? Recommencez !";
                // The loop wakes at least once a second to redraw the remaining time, and returns
                // at once when a button completes _resultChoice.
                await Task.WhenAny(_resultChoice.Task, Task.Delay(1000));
            }

            // If the guest pressed nothing before the 10 s countdown ran out, the default copy
            // count is printed. A button press sets the result instead: -1 for retake, -2 for
            // cancel, or the selected count from the print button.
            int chosen = _resultChoice.Task.IsCompleted ? _resultChoice.Task.Result : autoCopies;
            _resultChoice = null;
            PrintButton.Content = "Imprimer";
            RetakeButton.Visibility = Visibility.Collapsed;
            ResultCancelButton.Visibility = Visibility.Collapsed;
            ResultFilterPanel.Visibility = Visibility.Collapsed;
            if (chosen < 0)
            {
                return chosen;  // reprise / annulation demandée pendant le décompte
            }

            // This always prints autoCopies, even when the print button set a different count,
            // because the copies panel is hidden here and _copies is not reset in this branch.
            return await PrintAsync(compositePath, template, autoCopies) ? autoCopies : 0;
        }

        if (print && autoPrint)
        {
            // Tirage automatique sans choix.
            ResultCancelButton.Visibility = Visibility.Collapsed;
            ResultFilterPanel.Visibility = Visibility.Collapsed;
            ShowLayer(ResultLayer);
            PrintButton.Visibility = Visibility.Collapsed;
            CopiesPanel.Visibility = Visibility.Collapsed;
            DoneButton.Visibility = Visibility.Collapsed;
            ResultHint.Text = "Impression en cours…";
            // This pause lets the result stay on screen before the printing message covers it.
            await Task.Delay(1500);
            int autoCopies = Math.Clamp(impression.CopiesParDefaut, 1, max);
            return await PrintAsync(compositePath, template, autoCopies) ? autoCopies : 0;
        }

        // The count is clamped to the current max, so after the limit shrinks the preset default
        // can never go beyond the remaining credit.
        _copies = Math.Clamp(impression.CopiesParDefaut, 1, max);
        UpdateCopies(max);
        PrintButton.Visibility = print ? Visibility.Visible : Visibility.Collapsed;
        CopiesPanel.Visibility = print && max > 1 ? Visibility.Visible : Visibility.Collapsed;
        DoneButton.Visibility = Visibility.Visible;
        ResultHint.Text = !print
            ? limitReached
                ? "Toutes les impressions prévues ont été utilisées : votre photo reste disponible en numérique."
                : "Votre photo est bien enregistrée."
            : template.Bandelette
                ? max > 1 ? "Combien de tirages ? (2 bandelettes par tirage)" : "Chaque tirage contient 2 bandelettes."
                : max > 1 ? "Combien de tirages voulez-vous ?" : "Voulez-vous l'imprimer ?";
        PrepareShareButtons();
        ShowLayer(ResultLayer);

        int copies = await WaitResultChoiceAsync();
        RetakeButton.Visibility = Visibility.Collapsed;
        ResultCancelButton.Visibility = Visibility.Collapsed;
        ResultFilterPanel.Visibility = Visibility.Collapsed;
        // Negative values are -1 (retake) and -2 (cancel). They are passed up unchanged so the
        // caller can restart or drop the session.
        if (copies < 0)
        {
            return copies;
        }

        if (copies > 0)
        {
            return await PrintAsync(compositePath, template, copies) ? copies : 0;
        }

        await ShowMessageAsync("Merci !", "À tout de suite pour un nouveau sourire", 2200);
        return 0;
    }

    /// <summary>Rendu d'un support animé (GIF/MP4), affiché sans impression.</summary>
    private async Task ShowAnimationResultAsync(AnimatedPreview? preview, string? videoPath, string title, string hint)
    {
        StopResultPlayback();
        UpdateResultCode();
        ResultTitle.Text = title;
        ResultHint.Text = hint;
        // Ces supports ne sortent jamais en papier : aucune action d'impression.
        PrintButton.Visibility = Visibility.Collapsed;
        RetakeButton.Visibility = Visibility.Collapsed;
        ResultCancelButton.Visibility = Visibility.Collapsed;
        ResultFilterPanel.Visibility = Visibility.Collapsed;
        CopiesPanel.Visibility = Visibility.Collapsed;
        DoneButton.Visibility = Visibility.Visible;

        if (videoPath is not null)
        {
            ResultImage.Visibility = Visibility.Collapsed;
            ResultVideo.Visibility = Visibility.Visible;
            ResultVideo.Source = new Uri(videoPath, UriKind.Absolute);
            ResultVideo.Play();
        }
        else if (preview?.Frames is { Count: > 0 } frames)
        {
            int i = 0;
            ResultImage.Source = frames[0];
            // The 30 ms minimum keeps a zero or tiny frame delay from flooding the dispatcher.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(30, preview.DelayMs)) };
            _previewTimer.Tick += (_, _) =>
            {
                // The modulo wraps playback back to the first frame, so the animation loops until
                // StopResultPlayback stops the timer.
                i = (i + 1) % frames.Count;
                ResultImage.Source = frames[i];
            };
            _previewTimer.Start();
        }

        PrepareShareButtons();
        ShowLayer(ResultLayer);
        // The return value is ignored: any choice, including a timeout, ends this display the same
        // way.
        await WaitResultChoiceAsync();
        StopResultPlayback();
        await ShowMessageAsync("Merci !", "À tout de suite pour un nouveau sourire", 2200);
    }

    /// <summary>
    /// Attend que le visiteur termine : <c>0</c> = retour accueil, nombre de copies = impression.
    /// Passé le délai configuré sans toucher à l'écran (pas d'envoi en cours) = retour accueil automatique.
    /// </summary>
    private async Task<int> WaitResultChoiceAsync()
    {
        _resultChoice = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _lastActivity = DateTime.UtcNow;
        // The idle delay is clamped to 10–600 s, so a zero or missing setting cannot send the
        // guest home right away.
        TimeSpan timeout = TimeSpan.FromSeconds(Math.Clamp(Cfg.DelaiRetourAccueilSecondes, 10, 600));
        while (!_resultChoice.Task.IsCompleted)
        {
            // The timeout is skipped while a share is being sent, so the screen stays until the
            // send ends. _lastActivity is set here and may also be refreshed elsewhere by touches.
            if (!_shareBusy && DateTime.UtcNow - _lastActivity > timeout)
            {
                break;
            }

            await Task.WhenAny(_resultChoice.Task, Task.Delay(500));
        }

        // When the wait ends on timeout, it counts as "done" (0): no print, back to the home
        // screen.
        int result = _resultChoice.Task.IsCompleted ? _resultChoice.Task.Result : 0;
        // Clearing _resultChoice turns the button handlers into no-ops, because they use ?. on it.
        _resultChoice = null;
        return result;
    }

    private void StopResultPlayback()
    {
        _previewTimer?.Stop();
        _previewTimer = null;
        // Stop and Close are wrapped in try because they may run before any video has been loaded.
        try
        {
            ResultVideo.Stop();
            ResultVideo.Close();
        }
        catch
        {
            // tolérant
        }

        ResultVideo.Source = null;
        ResultVideo.Visibility = Visibility.Collapsed;
        ResultImage.Visibility = Visibility.Visible;
    }

    /// <summary>Matérialise les frames BGRA32 (déjà retaillées) en bitmaps figés, partageables entre threads.</summary>
    private static AnimatedPreview ToBitmaps(PreviewFrames p)
    {
        var bitmaps = new List<BitmapSource>(p.Frames.Count);
        foreach (byte[] pixels in p.Frames)
        {
            // The stride is Width * 4 because BGRA32 uses 4 bytes per pixel. Each frame array must
            // hold exactly Width * Height * 4 bytes.
            var bitmap = BitmapSource.Create(p.Width, p.Height, 96, 96, PixelFormats.Bgra32, null, pixels, p.Width * 4);
            // Freezing makes the bitmap usable from the UI thread even though it was created
            // elsewhere.
            bitmap.Freeze();
            bitmaps.Add(bitmap);
        }

        return new AnimatedPreview(bitmaps, p.DelayMs);
    }

    private async Task<bool> PrintAsync(string compositePath, TemplateConfig template, int copies)
    {
        ShowMessage("Impression…", "Votre photo arrive dans quelques secondes : récupérez-la sous la borne !", spinner: true);
        // Le gabarit choisi à l'écran pilote l'imprimante : une seule borne imprime plusieurs formats.
        PrintRoute route = PrintRouting.For(Cfg, template);
        try
        {
            // Sending runs off the UI thread so the spinner keeps animating. A throw here skips
            // the counter, so a failed print uses no credit.
            await Task.Run(() => PrintRouting.Send(route, compositePath, copies));
            // Only copies actually sent are counted against the event limit.
            PrintCounter.Add(_event.Id, copies);
            // When sharing is available, the printing wait is replaced by the share screen.
            if (ShareAvailable && _creation is not null)
            {
                // Le visiteur prend son tirage, puis peut recevoir la photo sur son téléphone.
                await OfferShareAfterPrintAsync();
                return true;
            }

            // Temps estimé pour le premier tirage + 2 s par tirage supplémentaire.
            await Task.Delay(TimeSpan.FromSeconds(4 + 2 * (copies - 1)));
            await ShowMessageAsync("Merci !", "À tout de suite pour un nouveau sourire", 2500);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Impression impossible", ex);
            await ShowMessageAsync("Impression impossible", "Pas d'inquiétude, votre photo est bien enregistrée. Prévenez l'équipe !", 5000);
            return false;
        }
    }

    /// <summary>Au moins un canal de partage disponible sur cette borne.</summary>
    private bool ShareAvailable
    {
        get
        {
            PartageConfig p = _event.Partage;
            return (p.Qr && App.Share.CanShowQr)
                || (p.Email && ShareService.CanSendEmail)
                || (p.Sms && ShareService.CanSendSms);
        }
    }

    /// <summary>Après l'impression : le visiteur prend son tirage, il peut recevoir la photo sur son téléphone.</summary>
    private async Task OfferShareAfterPrintAsync()
    {
        ResultCancelButton.Visibility = Visibility.Collapsed;
        ResultFilterPanel.Visibility = Visibility.Collapsed;
        PrintButton.Visibility = Visibility.Collapsed;
        RetakeButton.Visibility = Visibility.Collapsed;
        CopiesPanel.Visibility = Visibility.Collapsed;
        DoneButton.Visibility = Visibility.Visible;
        ResultTitle.Text = "Ça s'imprime !";
        ResultHint.Text = "Récupérez votre tirage sous la borne. Recevez aussi la photo sur votre téléphone :";
        PrepareShareButtons();
        ShowLayer(ResultLayer);
        await WaitResultChoiceAsync();
        await ShowMessageAsync("Merci !", "À tout de suite pour un nouveau sourire", 2200);
    }

    private void OnPrintClick(object sender, RoutedEventArgs e) => _resultChoice?.TrySetResult(_copies);

    private void OnDoneClick(object sender, RoutedEventArgs e) => _resultChoice?.TrySetResult(0);

    /// <summary>Tâche "annulé" de la séance en cours (jamais complète si aucune séance n'en a une).</summary>
    private Task CancelTask => _cancel?.Task ?? Task.Delay(Timeout.Infinite);

    /// <summary>Interrompt la préparation dès que l'annulation est demandée, entre deux étapes.</summary>
    private void ThrowIfCancelled()
    {
        if (_cancel?.Task.IsCompleted ?? false)
        {
            throw new SessionCancelledException();
        }
    }

    /// <summary>Pause qui rend la main dès l'annulation.</summary>
    private async Task CancellableDelay(int milliseconds)
    {
        // This returns silently on cancel without throwing. Callers check ThrowIfCancelled
        // afterwards.
        await Task.WhenAny(Task.Delay(milliseconds), CancelTask);
    }

    /// <summary>
    /// L'invité annule : la séance s'interrompt entre deux étapes, le choix du filtre
    /// et la vidéo en cours se terminent tout de suite.
    /// </summary>
    private void OnCancelSession(object sender, RoutedEventArgs e)
    {
        // Checking IsCompleted makes a second tap a no-op, so the cleanup below runs only once.
        if (_cancel is null || _cancel.Task.IsCompleted)
        {
            return;  // Pas de séance en cours, ou annulation déjà en cours de traitement.
        }

        Log.Info("Bouton « Annuler » touché pendant la prise de vue.");
        CancelButton.Visibility = Visibility.Collapsed;
        _cancel.TrySetResult(true);
        // false means the filter wait ended by cancelling, not by a guest choice.
        _filterChosen?.TrySetResult(false);  // Passe le filtre en cours de test, s'il y a lieu.
        _stopRecording?.TrySetResult(true);  // Termine la vidéo tout de suite.
    }

    /// <summary>Annule le résultat affiché (second toucher pour confirmer) : rien ne s'imprime.</summary>
    private void OnResultCancel(object sender, RoutedEventArgs e)
    {
        if (_shareBusy || _resultChoice is null)
        {
            return;  // Envoi en cours, ou le résultat affiché a déjà été clos.
        }

        // The first tap, or a tap more than 4 s after the last one, only arms the button. The
        // photo is dropped only when a second tap comes within 4 s.
        if (DateTime.UtcNow - _resultCancelArmed > TimeSpan.FromSeconds(4))
        {
            // Premier toucher : on arme en demandant confirmation.
            _resultCancelArmed = DateTime.UtcNow;
            ResultCancelButton.Content = "Supprimer la photo ?";
            // This task is not awaited, so the click handler returns at once.
            ResetResultCancelLabelAsync();
            return;
        }

        // Setting the time to MinValue means the next tap must arm the button again.
        _resultCancelArmed = DateTime.MinValue;
        ResultCancelButton.Content = "✕  Annuler";
        _resultChoice.TrySetResult(-2);
    }

    /// <summary>Rend son libellé au bouton d'annulation passé quelques secondes sans nouveau toucher.</summary>
    private async Task ResetResultCancelLabelAsync()
    {
        await Task.Delay(4000);
        // A re-arm during the wait pushes _resultCancelArmed forward, so the label is kept until
        // its own 4 s have passed.
        if (DateTime.UtcNow - _resultCancelArmed >= TimeSpan.FromSeconds(4))
        {
            ResultCancelButton.Content = "✕  Annuler";
        }
    }

    /// <summary>Reprendre : -1 = le visiteur veut refaire sa photo.</summary>
    private void OnRetakeClick(object sender, RoutedEventArgs e)
    {
        // Retake is blocked while a share is being sent, so the photo being sent is not replaced.
        if (_shareBusy)
        {
            return;
        }

        _resultChoice?.TrySetResult(-1);
    }

    private void OnMinusClick(object sender, RoutedEventArgs e)
    {
        _copies = Math.Max(1, _copies - 1);
        UpdateCopies(MaxCopies());
    }

    private void OnPlusClick(object sender, RoutedEventArgs e)
    {
        int max = MaxCopies();
        _copies = Math.Min(max, _copies + 1);
        UpdateCopies(max);
    }

    /// <summary>Tirages sélectionnables : limite du logiciel d'impression et crédit restant de l'événement.</summary>
    private int MaxCopies()
    {
        int max = Math.Clamp(_event.Impression.CopiesMax, 1, 10);
        // The result is clamped to at least 1 even with no credit left. This path is only
        // reachable when printing is on, and that requires credit above 0.
        return PrintCounter.Remaining(_event) is { } left ? Math.Clamp(left, 1, max) : max;
    }

    private void UpdateCopies(int max)
    {
        CopiesText.Text = _copies.ToString();
        MinusButton.IsEnabled = _copies > 1;
        PlusButton.IsEnabled = _copies < max;
    }

    // --- Live view, compte à rebours, flash ---

    private async Task EnterLiveAsync(string message, bool chooseFilter = true)
    {
        LiveImage.Source = null;
        ShowLive();
        CountdownBubble.Visibility = Visibility.Collapsed;
        ShowShotBadge(null);
        ShowRecBadge(false);
        StopButton.Visibility = Visibility.Collapsed;
        SetLiveMessage(message);
        FilterBar.Visibility = Visibility.Collapsed;
        ShowLayer(LiveLayer);
        _camera.SetLiveView(true);
        CancelButton.Visibility = Visibility.Visible;
        // Waiting for the first frame means the screen does not show an empty live view. After 6 s
        // the session continues anyway.
        await WaitFirstFrameAsync(TimeSpan.FromSeconds(6));
        ThrowIfCancelled();
        if (chooseFilter) await ChooseFilterAsync();
        ThrowIfCancelled();
    }

    /// <summary>Remet le filtre au choix du formulaire avant chaque nouvelle photo.</summary>
    private void ResetFilter() => _filter = PhotoFilter.ById(_event.Filtres.ParDefaut);

    /// <summary>Choix du filtre sur l'aperçu live, 25 s au plus.</summary>
    private async Task ChooseFilterAsync()
    {
        // Distinct removes duplicate filter ids. Fewer than two distinct filters means there is no
        // real choice, so the bar is not shown.
        List<PhotoFilter> offered = _event.Filtres.Proposes.Select(PhotoFilter.ById).Distinct().ToList();
        if (!_event.Filtres.ChoixInvite || offered.Count < 2)
        {
            return;
        }

        // A default filter that is not offered is replaced by the first offered one, so a selected
        // chip is always visible.
        if (!offered.Contains(_filter))
        {
            _filter = offered[0];
        }

        BuildFilterChips(offered);
        LiveMessageChip.Visibility = Visibility.Collapsed;
        FilterBar.Visibility = Visibility.Visible;
        _filterChosen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The wait ends on "Go", after 25 s, or on session cancel, and keeps whichever filter was
        // selected last.
        await Task.WhenAny(_filterChosen.Task, Task.Delay(TimeSpan.FromSeconds(25)), CancelTask);
        _filterChosen = null;
        FilterBar.Visibility = Visibility.Collapsed;
        Log.Info($"Filtre choisi : {_filter.Nom}.");
    }

    private void BuildFilterChips(IReadOnlyList<PhotoFilter> offered)
    {
        FilterChips.Children.Clear();
        foreach (PhotoFilter filter in offered)
        {
            bool selected = filter == _filter;
            var label = new TextBlock
            {
                Text = filter.Nom,
                FontSize = 40,
                FontWeight = FontWeights.ExtraBold,
            };
            var chip = new Border
            {
                Style = (Style)FindResource("Chip"),
                Margin = new Thickness(12),
                Child = label,
                BorderThickness = new Thickness(selected ? 6 : 0),
                Cursor = Cursors.Hand,
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
            label.Foreground = new SolidColorBrush(Color.FromRgb(30, 43, 43));
            chip.MouseLeftButtonUp += (_, _) => PickFilter(filter, offered);
            chip.TouchUp += (_, e) =>
            {
                // Marking the touch as handled stops WPF from also raising the promoted mouse
                // event, which would call PickFilter a second time.
                e.Handled = true;
                PickFilter(filter, offered);
            };
            FilterChips.Children.Add(chip);
        }
    }

    private void PickFilter(PhotoFilter filter, IReadOnlyList<PhotoFilter> offered)
    {
        _filter = filter;
        BuildFilterChips(offered);  // Redessine les puces avec la nouvelle sélection.
    }

    private void OnFilterGo(object sender, RoutedEventArgs e) => _filterChosen?.TrySetResult(true);

    /// <summary>Décode une image de live view pour l'écran (BGRA32), avec le filtre appliqué si demandé.</summary>
    private BitmapSource DecodeForDisplay(byte[] jpeg, int width)
    {
        BitmapImage source = DecodeJpeg(jpeg, width);
        // The field is read once into a local, because this runs on a pool thread while PickFilter
        // can change _filter.
        PhotoFilter filter = _filter;
        if (filter.IsNone)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        Filters.Apply(pixels, converted.PixelWidth, converted.PixelHeight, stride, 4, filter);
        var bitmapResult = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        // Freezing is required to hand the bitmap from the pool thread to the dispatcher.
        bitmapResult.Freeze();
        return bitmapResult;
    }

    private void ShowLive()
    {
        ShotImage.Visibility = Visibility.Collapsed;
        LiveImage.Visibility = Visibility.Visible;
    }

    private async Task<byte[]> TakePictureAsync()
    {
        CountdownBubble.Visibility = Visibility.Collapsed;
        SetLiveMessage("Souriez !");
        // The capture starts before the flash, so the flash animation does not delay the shutter.
        Task<byte[]> captureTask = _camera.CaptureAsync();
        Flash();
        byte[] jpeg;
        try
        {
            jpeg = await WithTimeout(captureTask, TimeSpan.FromSeconds(25));
        }
        catch (TimeoutException)
        {
            _camera.CancelPendingCapture();  // Sinon le prochain déclencheur recevrait cette photo tardive.
            throw;
        }

        ShotImage.Source = DecodeForDisplay(jpeg, 1600);
        ShotImage.Visibility = Visibility.Visible;
        LiveImage.Visibility = Visibility.Hidden;  // Photo figée après le flash, jusqu'au prochain live view.
        return jpeg;
    }

    /// <summary>Démarre l'enregistrement des images du live view (chaque image reçue, sans copie supplémentaire).</summary>
    private FrameRecording StartRecording(int maxFps, double maxSeconds)
    {
        var recording = new FrameRecording(maxFps, maxSeconds);
        // A volatile write publishes the recording to the camera thread, which reads it in
        // OnLiveViewFrame.
        Volatile.Write(ref _recording, recording);
        return recording;
    }

    private void StopRecording() => Volatile.Write(ref _recording, null);

    /// <summary>Chaque image live view passe par là : enregistrée si besoin, puis décodée pour l'écran hors du thread UI.</summary>
    private void OnLiveViewFrame(byte[] jpeg)
    {
        Volatile.Read(ref _recording)?.Add(jpeg);
        // At most one frame is decoded at a time. The flag is always reset, both on the UI thread
        // after display and on a decode failure.
        if (Interlocked.Exchange(ref _frameInFlight, 1) == 1)
        {
            return;  // Encore occupé à montrer l'image précédente : on saute cette image, on reste fluide.
        }

        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                BitmapSource bitmap = DecodeForDisplay(jpeg, 1280);
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    if (LiveLayer.Visibility == Visibility.Visible)  // Le live view peut avoir été quitté entre-temps.
                    {
                        LiveImage.Source = bitmap;
                    }

                    // The flag is reset even when the live view is hidden, so decoding starts
                    // again when it comes back.
                    Volatile.Write(ref _frameInFlight, 0);
                });
            }
            catch
            {
                // Image illisible : on passe à la suivante.
                Volatile.Write(ref _frameInFlight, 0);
            }
        });
    }

    private async Task WaitFirstFrameAsync(TimeSpan timeout)
    {
        DateTime start = DateTime.UtcNow;
        // LiveImage.Source is set to null in EnterLiveAsync, so this only ends when a new frame
        // arrives.
        while (LiveImage.Source is null && DateTime.UtcNow - start < timeout)
        {
            await Task.Delay(100);
        }

        if (LiveImage.Source is null)
        {
            Log.Warn("Pas d'image live view reçue, la séance continue quand même.");
        }
    }

    private async Task CountdownAsync(int seconds)
    {
        CountdownBubble.Visibility = Visibility.Visible;
        for (int i = seconds; i >= 1; i--)
        {
            CountdownText.Text = i.ToString();
            var easing = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 };
            var pop = new DoubleAnimation(1.35, 1.0, TimeSpan.FromMilliseconds(380)) { EasingFunction = easing };
            CountdownScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            CountdownScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            CountdownBubble.BeginAnimation(OpacityProperty, new DoubleAnimation(0.3, 1.0, TimeSpan.FromMilliseconds(250)));
            await CancellableDelay(1000);
        }

        CountdownBubble.Visibility = Visibility.Collapsed;
        // Cancelling cuts only the current second short. The loop still runs through the remaining
        // numbers, and the throw comes here.
        ThrowIfCancelled();
    }

    private void Flash()
    {
        FlashRect.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(550)));
    }
}
