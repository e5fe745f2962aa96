/*
 * Builds the format-choice cards of the kiosk and runs one guest session for the chosen format:
 * photo, GIF, boomerang, video or AI photo. BuildFormatCards creates a button per enabled format,
 * tags it with its GuestFormat, and UpdateFormatPrices later finds those buttons and their "prix"
 * text to refresh prices. RunSessionAsync guards against overlapping sessions, takes the paid
 * credit, dispatches to a per-format runner and, in its finally block, always tears down
 * recording, overlays and live view before returning to the attract screen. Each runner captures
 * frames or photos on the UI thread, builds files on a background task through the session store,
 * journals the session and shows the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;
using NorlaZa.Borne.Media;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;

namespace NorlaZa.Borne
{
    public partial class MainWindow
    {
        private void UpdateFormatPrices()
        {
            // Walks only the cards built by BuildFormatCards, relying on their GuestFormat Tag and
            // StackPanel content; any other child is skipped.
            foreach (Button button in FormatCards.Children.OfType<Button>())
            {
                if (button.Tag is not GuestFormat format) continue;
                if (button.Content is not StackPanel panel) continue;

                // The AI photo card is shown or collapsed on every refresh, so it follows
                // AiService.Available changing between visits.
                if (format == GuestFormat.PhotoIa)
                    button.Visibility = AiService.Available ? Visibility.Visible : Visibility.Collapsed;

                // Finds the price line by the "prix" Tag set in BuildFormatCards rather than by
                // position in the panel.
                TextBlock? price = panel.Children.OfType<TextBlock>().FirstOrDefault(t => "prix".Equals(t.Tag));
                if (price == null) continue;

                // With a required ticket and paid credit, the card only says whether the format's
                // price fits within the credit, with no amount shown.
                if (TicketRequired && PaidCredit)
                {
                    price.Text = PriceFor(format) <= CreditCents ? "Compris ✓" : "Non compris";
                    price.Visibility = Visibility.Visible;
                }
                else if (!Cfg.Paiement.Actif)
                {
                    price.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Shows what is still owed after credit, e.g. price 500 and credit 300 give
                    // 200, prefixed by "+ " when credit is already paid; a credit equal to or
                    // above the price shows as already paid.
                    int remaining = PriceFor(format) - CreditCents;
                    price.Text = remaining <= 0 ? "Déjà payé ✓" : PaidCredit ? "+ " + Euros(remaining) : Euros(remaining);
                    price.Visibility = Visibility.Visible;
                }
            }
        }

        private void OnFormatBack(object sender, RoutedEventArgs e)
        {
            // Bumps the same screen counter as the card click handler before leaving for the
            // attract screen.
            _formatScreenVersion++;
            ShowAttract();
        }

        private void BuildFormatCards()
        {
            // Rebuilds every card from scratch, so the enabled formats can change between calls;
            // prices are left empty here and filled by UpdateFormatPrices.
            FormatCards.Children.Clear();
            List<GuestFormat> formats = EnabledFormats();
            foreach (GuestFormat format in formats)
            {
                var card = new Button { Style = (Style)FindResource("FormatCard"), Tag = format };
                // From five formats on, cards get a fixed 320 width and smaller side margins so
                // the row can fit them.
                if (formats.Count >= 5)
                {
                    card.Width = 320;
                    card.Margin = new Thickness(14, 0, 14, 0);
                }
                card.Click += (_, _) =>
                {
                    // Ignores taps while a session or payment is running, or while ChoiceTooSoon
                    // holds, so a double tap cannot start two sessions.
                    if (_busy || _paying || ChoiceTooSoon) return;
                    _formatScreenVersion++;
                    // Reads the format back from the Tag rather than the loop variable, keeping
                    // the card's Tag as the single source of its format.
                    StartFormatAsync((GuestFormat)card.Tag);
                };

                var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

                var iconArea = new Grid { Width = 130, Height = 130, Margin = new Thickness(0, 0, 0, 26) };
                // The icon geometry comes from IconData as WPF path markup parsed by
                // Geometry.Parse; Uniform stretch scales it into the 130 by 130 area whatever its
                // own coordinates.
                var icon = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(IconData(format)),
                    StrokeThickness = 4.5,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                // A resource reference rather than a fixed brush, so the stroke follows later
                // changes to the "PrimaryBrush" resource.
                icon.SetResourceReference(Shape.StrokeProperty, "PrimaryBrush");
                iconArea.Children.Add(icon);
                // The GIF card overlays a "GIF" label on its icon outline inside the same grid
                // cell.
                if (format == GuestFormat.Gif)
                {
                    var gifText = new TextBlock
                    {
                        Text = "GIF",
                        FontSize = 40,
                        FontWeight = FontWeights.Black,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    gifText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
                    iconArea.Children.Add(gifText);
                }
                content.Children.Add(iconArea);

                var title = new TextBlock
                {
                    Text = Label(format),
                    FontSize = 48,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                content.Children.Add(title);

                var description = new TextBlock
                {
                    Text = Description(format),
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 270,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                description.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                content.Children.Add(description);

                // The "prix" Tag is the key UpdateFormatPrices searches for; renaming it on one
                // side only leaves prices blank.
                var price = new TextBlock
                {
                    Tag = "prix",
                    FontSize = 34,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 16, 0, 0)
                };
                price.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
                content.Children.Add(price);

                card.Content = content;
                FormatCards.Children.Add(card);
            }
        }

        /// <summary>
        /// Any value not listed, including Video, falls to the last arm, so that text also names
        /// unknown formats in logs.
        /// </summary>
        private static string Label(GuestFormat format) => format switch
        {
            GuestFormat.Photo => "Photo",
            GuestFormat.Gif => "GIF",
            GuestFormat.Boomerang => "Boomerang",
            GuestFormat.PhotoIa => "Photo IA",
            _ => "Vidéo"
        };

        /// <summary>
        /// The counts in these texts use the same clamps as RunGifAsync and RunVideoAsync, so a
        /// configured 10 GIF photos shows and shoots 8, and 90 video seconds shows and records 60.
        /// </summary>
        private string Description(GuestFormat format) => format switch
        {
            GuestFormat.Photo => _event.Impression.Active ? "Imprimée en direct avec le cadre" : "Avec le cadre de l'événement",
            GuestFormat.Gif => $"{Math.Clamp(_event.Animations.GifPhotos, 2, 8)} photos qui s'animent",
            GuestFormat.Boomerang => "Un aller-retour en boucle",
            GuestFormat.PhotoIa => "Transformez-vous grâce à l'IA",
            _ => $"Un message de {Math.Clamp(_event.Animations.VideoSecondesMax, 5, 60)} secondes"
        };

        /// <summary>
        /// Each string is WPF path mini-language; the final arm serves Video and any unlisted
        /// format.
        /// </summary>
        private static string IconData(GuestFormat format) => format switch
        {
            GuestFormat.Photo => "M6,20 Q6,16 10,16 H20 L24,10 H40 L44,16 H54 Q58,16 58,20 V48 Q58,52 54,52 H10 Q6,52 6,48 Z M32,24 A10,10 0 1 1 31.99,24 Z",
            GuestFormat.Gif => "M10,12 H54 Q60,12 60,18 V46 Q60,52 54,52 H10 Q4,52 4,46 V18 Q4,12 10,12 Z",
            GuestFormat.Boomerang => "M32,32 C26,22 12,20 12,32 C12,44 26,42 32,32 C38,22 52,20 52,32 C52,44 38,42 32,32 Z",
            GuestFormat.PhotoIa => "M30,6 L35,24 L53,30 L35,36 L30,54 L25,36 L7,30 L25,24 Z M50,4 L52,11 L59,13 L52,15 L50,22 L48,15 L41,13 L48,11 Z",
            _ => "M8,18 H38 Q42,18 42,22 V42 Q42,46 38,46 H8 Q4,46 4,42 V22 Q4,18 8,18 Z M46,28 L60,20 V44 L46,36 Z"
        };

        private async Task RunSessionAsync(GuestFormat format)
        {
            // Reentry guard: a second call while a session runs returns at once without touching
            // credit or screens.
            if (_busy) return;
            _busy = true;
            bool usedCredit = false;
            int usedCents = 0;
            // Continuations run asynchronously so code awaiting the cancel signal does not resume
            // inline inside whoever completes it.
            _cancel = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Log.Info("Nouvelle séance : " + Label(format) + ".");
            try
            {
                // Stops before any credit is taken, so a guest who paid keeps the credit when the
                // camera is not ready.
                if (_camera.State != CameraState.Ready)
                {
                    await ShowMessageAsync("Un petit instant…",
                        "L'appareil photo n'est pas prêt. Vérifiez qu'il est allumé et branché, ou prévenez l'équipe."
                        + (PaidCredit ? " Votre séance payée reste acquise." : ""), 4500);
                    return;
                }

                // Credit is remembered and then cleared before capture, so both catch blocks can
                // give back exactly what was taken if the session does not finish.
                usedCredit = PaidCredit;
                usedCents = CreditCents;
                CreditCents = 0;
                ResetFilter();

                // There is no default arm; an unlisted format runs nothing and goes straight
                // through the finally block.
                switch (format)
                {
                    case GuestFormat.Photo:
                        await RunPhotoAsync();
                        break;
                    case GuestFormat.Gif:
                        await RunGifAsync();
                        break;
                    case GuestFormat.Boomerang:
                        await RunBoomerangAsync();
                        break;
                    case GuestFormat.Video:
                        await RunVideoAsync();
                        break;
                    case GuestFormat.PhotoIa:
                        await RunPhotoIaAsync();
                        break;
                }
            }
            catch (SessionCancelledException)
            {
                Log.Info("Séance " + Label(format) + " annulée par l'invité.");
                // Credit is restored only when the session started with paid credit; an unpaid
                // session just gets a short goodbye.
                if (usedCredit)
                {
                    CreditCents = usedCents;
                    Log.Info("Séance payée annulée avant la photo : crédit rendu à l'invité.");
                }
                await ShowMessageAsync("Séance annulée",
                    usedCredit ? "Votre séance reste payée : touchez l'écran pour recommencer." : "À tout de suite !", 2200);
            }
            catch (Exception ex)
            {
                Log.Error("Séance " + Label(format) + " interrompue", ex);
                if (usedCredit)
                {
                    CreditCents = usedCents;
                    Log.Info("Séance payée interrompue : crédit rendu à l'invité.");
                }
                // The error text comes from FriendlyError, and paid guests are told their session
                // stays paid because the credit was restored just above.
                await ShowMessageAsync("Oups !", FriendlyError(ex) + (usedCredit ? " Votre séance reste payée." : ""), 5000);
            }
            finally
            {
                // The cleanup runs after success, cancellation and errors alike, clearing
                // recording, overlays, the cancel source and the current creation before _busy is
                // released and the attract screen shows.
                StopRecording();
                CancelButton.Visibility = Visibility.Collapsed;
                _cancel = null;
                // Live view stays on only when configured as permanent; every runner applies the
                // same rule after capture.
                if (!Cfg.LiveViewPermanent) _camera.SetLiveView(false);
                StopResultPlayback();
                CloseShareOverlays();
                _creation = null;
                _busy = false;
                ShowAttract();
            }
        }

        private async Task RunPhotoAsync()
        {
            // Retakes come from the print settings, clamped to 0..3, so a configured 5 allows 3
            // retakes.
            int retakesLeft = Math.Clamp(_event.Impression.ReprisesMax, 0, 3);
            while (true)
            {
                int result = await RunPhotoOnceAsync(retakesLeft > 0);
                // A non-negative result means the photo was kept; -2 means the guest deleted it;
                // any other negative value is a retake request and costs one retake.
                if (result >= 0) return;
                if (result == -2)
                {
                    await ShowMessageAsync("Photo supprimée", "À tout de suite pour un nouveau sourire", 2000);
                    return;
                }
                retakesLeft--;
                Log.Info($"Photo recommencée (reprises restantes : {retakesLeft}).");
            }
        }

        private async Task<int> RunPhotoOnceAsync(bool canRetake)
        {
            // A session-specific template, when set, wins over the default one; its photo list
            // decides how many shots are taken.
            TemplateConfig template = _sessionTemplate ?? _template;
            int shots = template.Photos.Count;
            var photos = new List<byte[]>();
            try
            {
                await EnterLiveAsync("Installez-vous…", true);
                for (int i = 0; i < shots; i++)
                {
                    ShowShotBadge(shots > 1 ? $"Photo {i + 1} sur {shots}" : null);
                    ShowLive();
                    SetLiveMessage("Regardez l'objectif !");
                    await CountdownAsync(Math.Clamp(_event.CompteARebours, 1, 10));
                    photos.Add(await TakePictureAsync());
                    bool last = i == shots - 1;
                    SetLiveMessage(last ? "C'est dans la boîte !" : $"Et de {i + 1} ! On continue…");
                    // The pause after each shot is shorter after the last one, and
                    // ThrowIfCancelled right after it lets a cancel during the pause end the
                    // session.
                    await CancellableDelay(last ? 1000 : 1600);
                    ThrowIfCancelled();
                }
            }
            catch (Exception ex) when (photos.Count > 0 && ex is not SessionCancelledException)
            {
                SaveRescue(photos);
                throw;
            }

            if (!Cfg.LiveViewPermanent) _camera.SetLiveView(false);
            ShowMessage("Développement…", "Vos sourires arrivent dans quelques secondes", true);

            // Store, settings, filter and discreet code are copied into locals before the
            // background task, so the composition uses values fixed at this point even if the
            // fields change meanwhile.
            SessionStore store = _store;
            string sessionId = store.NewSessionId();
            string composite = store.CompositePath(sessionId);
            bool mirror = _event.MiroirPhoto;
            PhotoFilter filter = _filter;
            string code = NewDiscreetCode();
            string stamp = StampText(code);
            string stampPosition = _event.CodeDiscret.Position;
            string eventName = _event.Nom;
            string eventDate = _event.Date;
            // Starts empty and is filled inside the background task; the retake cleanup below
            // deletes whatever paths it holds then.
            IReadOnlyList<string> originals = Array.Empty<string>();
            await Task.Run(() =>
            {
                originals = store.SaveOriginals(sessionId, photos);
                Compositor.Compose(template, photos, mirror, composite, filter, stamp, stampPosition, eventName, eventDate);
            });
            Log.Info("Séance " + sessionId + " : montage enregistré.");

            _creation = new Creation { Type = "photo", Fichiers = { composite } };
            if (code != null) _creation.Code = code;
            LastPhotoPath = composite;

            // Filter variants are prepared from the same inputs while the result is shown, and the
            // finally block disposes them however the result screen ends.
            StartFilterVariants(template, photos, mirror, composite, filter, stamp, stampPosition, eventName, eventDate);
            int result;
            try
            {
                result = await ShowPhotoResultAsync(composite, template, canRetake);
            }
            finally
            {
                CleanupFilterVariants();
            }

            // A retake or deletion removes the creation, the last photo path and every saved file,
            // so only kept photos remain on disk and in the journal; a file that cannot be deleted
            // is logged and skipped.
            if (result < 0)
            {
                _creation = null;
                LastPhotoPath = null;
                foreach (string file in originals.Append(composite))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Suppression de la photo recommencée impossible : " + ex.Message);
                    }
                }
                return result;
            }

            // The discreet code is published and the session journaled only for a kept photo, with
            // the result value stored alongside the template identifier.
            PublishCode(code);
            store.AppendJournal(sessionId, "photo", template.Photos.Count, result, template.Identifiant);
            return result;
        }

        private async Task RunGifAsync()
        {
            // Pose count is clamped to 2..8, matching the count shown on the card by Description.
            int count = Math.Clamp(_event.Animations.GifPhotos, 2, 8);
            var photos = new List<byte[]>();
            try
            {
                await EnterLiveAsync("Préparez vos plus belles grimaces !", true);
                for (int i = 0; i < count; i++)
                {
                    ShowShotBadge($"Pose {i + 1} sur {count}");
                    ShowLive();
                    SetLiveMessage(i == 0 ? "Regardez l'objectif !" : "Changez de pose !");
                    // Only the first pose gets the full configured countdown (clamped to 1..10);
                    // later poses get 2 so the burst stays quick.
                    await CountdownAsync(i == 0 ? Math.Clamp(_event.CompteARebours, 1, 10) : 2);
                    photos.Add(await TakePictureAsync());
                    await Task.Delay(700);
                }
            }
            catch (Exception ex) when (photos.Count > 0 && ex is not SessionCancelledException)
            {
                SaveRescue(photos);
                throw;
            }

            if (!Cfg.LiveViewPermanent) _camera.SetLiveView(false);
            ShowMessage("Création du GIF…", "Encore quelques secondes", true);

            SessionStore store = _store;
            string sessionId = store.NewSessionId();
            AnimationOptions options = AnimationOptionsForEvent();
            // Originals and both GIF outputs are written on a background task; the returned
            // preview drives the result screen.
            AnimatedPreview preview = await Task.Run(() =>
            {
                store.SaveOriginals(sessionId, photos);
                return ToBitmaps(AnimationBuilder.BuildGif(photos, options, store.GifPath(sessionId), store.GifVideoPath(sessionId)));
            });
            Log.Info("Séance " + sessionId + " : GIF enregistré.");
            // The journal records the pose count with result 0 and an empty template identifier,
            // since GIFs use no template.
            store.AppendJournal(sessionId, "gif", count, 0, "");

            _creation = new Creation { Type = "gif", Fichiers = { store.GifPath(sessionId), store.GifVideoPath(sessionId) } };
            PublishCode(NewDiscreetCode());
            await ShowAnimationResultAsync(preview, null, "Trop drôle !", "Votre GIF est prêt !");
        }

        private async Task RunBoomerangAsync()
        {
            // Recording length is clamped to 1..5 seconds; the recorder is started with room for
            // one second more than that.
            double seconds = Math.Clamp(_event.Animations.BoomerangSecondes, 1, 5);
            await EnterLiveAsync("Préparez un geste qui bouge !", true);
            ShowShotBadge(null);
            SetLiveMessage("Regardez l'objectif !");
            await CountdownAsync(Math.Clamp(_event.CompteARebours, 1, 10));

            SetLiveMessage("Bougez !");
            FrameRecording recording = StartRecording(30, seconds + 1);
            ShowRecBadge(true);
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms to update the remaining time, e.g. 1.37 s left shows "1.4 s";
            // this loop does not react to cancellation.
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                RecLabel.Text = $"{Math.Max(0, seconds - sw.Elapsed.TotalSeconds):0.0} s";
                await Task.Delay(100);
            }
            StopRecording();
            ShowRecBadge(false);
            SetLiveMessage("C'est dans la boîte !");

            List<TimedFrame> frames = recording.Snapshot();
            // Fewer than four frames is treated as a failed capture and reaches the generic error
            // path of RunSessionAsync.
            if (frames.Count < 4)
                throw new InvalidOperationException($"Boomerang : seulement {frames.Count} image(s) reçue(s).");

            if (!Cfg.LiveViewPermanent) _camera.SetLiveView(false);
            ShowMessage("Création du boomerang…", "Encore quelques secondes", true);

            SessionStore store = _store;
            string sessionId = store.NewSessionId();
            AnimationOptions options = AnimationOptionsForEvent();
            AnimatedPreview preview = await Task.Run(() =>
                ToBitmaps(AnimationBuilder.BuildBoomerang(frames, options, store.BoomerangGifPath(sessionId), store.BoomerangVideoPath(sessionId))));
            Log.Info($"Séance {sessionId} : boomerang enregistré ({frames.Count} images).");
            store.AppendJournal(sessionId, "boomerang", frames.Count, 0, "");

            // The boomerang creation lists the video first and the GIF second, the reverse of the
            // GIF session's order.
            _creation = new Creation { Type = "boomerang", Fichiers = { store.BoomerangVideoPath(sessionId), store.BoomerangGifPath(sessionId) } };
            PublishCode(NewDiscreetCode());
            await ShowAnimationResultAsync(preview, null, "Génial !", "Votre boomerang est prêt !");
        }

        private async Task RunVideoAsync()
        {
            // Maximum length is clamped to 5..60 seconds, matching the duration shown on the card.
            int maxSeconds = Math.Clamp(_event.Animations.VideoSecondesMax, 5, 60);
            await EnterLiveAsync("Préparez votre plus beau message !", true);
            ShowShotBadge(null);
            SetLiveMessage("Regardez l'objectif !");
            await CountdownAsync(Math.Clamp(_event.CompteARebours, 1, 10));

            // Sound is recorded only when enabled for the event; a null recorder means a silent
            // video.
            MicRecorder? mic = _event.Animations.VideoSon ? MicRecorder.TryStart() : null;
            byte[]? pcm = null;
            FrameRecording recording;
            double duration;
            try
            {
                recording = StartRecording(30, maxSeconds + 1);
                // This source lets OnStopRecording end the recording early from the stop button.
                _stopRecording = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                SetLiveMessage("C'est à vous !");
                ShowRecBadge(true);
                StopButton.Visibility = Visibility.Visible;

                var sw = Stopwatch.StartNew();
                int blink = 0;
                // Runs until the time limit or the stop button; each pass waits at most 250 ms,
                // waking early on stop or on CancelTask, then ThrowIfCancelled ends the session if
                // cancelled.
                while (sw.Elapsed.TotalSeconds < maxSeconds && !_stopRecording.Task.IsCompleted)
                {
                    double remaining = Math.Max(0, maxSeconds - sw.Elapsed.TotalSeconds);
                    // Remaining seconds round up, e.g. 12.3 left shows "0:13".
                    RecLabel.Text = $"0:{(int)Math.Ceiling(remaining):00}";
                    // The dot is bright for two ticks and dim for two, a cycle of about one second
                    // at 250 ms ticks.
                    RecDot.Opacity = blink++ % 4 < 2 ? 1 : 0.25;
                    // The prompt stays for the first 1.5 seconds of recording, then is cleared.
                    if (sw.Elapsed.TotalSeconds > 1.5) SetLiveMessage(null);
                    await Task.WhenAny(Task.Delay(250), _stopRecording.Task, CancelTask);
                    ThrowIfCancelled();
                }

                duration = sw.Elapsed.TotalSeconds;
                StopRecording();
                pcm = mic?.Stop();
            }
            finally
            {
                mic?.Dispose();
                _stopRecording = null;
                StopButton.Visibility = Visibility.Collapsed;
                ShowRecBadge(false);
            }

            List<TimedFrame> frames = recording.Snapshot();
            if (frames.Count == 0)
                throw new InvalidOperationException("Vidéo : aucune image reçue.");
            // Duration is trimmed to the last frame's time plus 0.2 s, e.g. 10.4 s measured with
            // the last frame at 9.8 s gives 10.0 s.
            duration = Math.Min(duration, frames[frames.Count - 1].Seconds + 0.2);

            if (!Cfg.LiveViewPermanent) _camera.SetLiveView(false);
            ShowMessage("Création de la vidéo…",
                duration > 20 ? "Cela peut prendre jusqu'à une minute, merci de patienter" : "Cela peut prendre quelques secondes", true);

            SessionStore store = _store;
            string sessionId = store.NewSessionId();
            string path = store.VideoPath(sessionId);
            AnimationOptions options = AnimationOptionsForEvent();
            await Task.Run(() => AnimationBuilder.BuildVideo(frames, duration, pcm, options, path));
            // Sound is logged as present only when the microphone returned a non-empty buffer.
            Log.Info($"Séance {sessionId} : vidéo enregistrée ({duration:0.0} s, {AnimationBuilder.LastVideoInfo}, son : {(pcm != null && pcm.Length > 0 ? "oui" : "non")}).");
            store.AppendJournal(sessionId, "video", frames.Count, 0, "");

            _creation = new Creation { Type = "video", Fichiers = { path } };
            PublishCode(NewDiscreetCode());
            await ShowAnimationResultAsync(null, path, "Merci pour ce message !", "Votre vidéo est bien enregistrée.");
        }

        private void OnStopRecording(object sender, RoutedEventArgs e)
        {
            // Does nothing when no video is recording, since the source is null outside
            // RunVideoAsync's recording block.
            _stopRecording?.TrySetResult(true);
        }

        /// <summary>
        /// Gathers the event's mirror, current filter, overlay asset and GIF frame delay, clamped
        /// to 100..3000 ms, so a configured 50 becomes 100.
        /// </summary>
        private AnimationOptions AnimationOptionsForEvent() => new AnimationOptions
        {
            Mirror = _event.MiroirPhoto,
            Filter = _filter,
            OverlayPath = EventConfig.AssetPath(_event.Animations.Cadre),
            GifDelayMs = Math.Clamp(_event.Animations.GifDelaiMs, 100, 3000)
        };

        /// <summary>
        /// Writes the partial captures under a fresh session id with an "_incomplete" suffix; a
        /// failure here is only logged, so the original exception from the caller still propagates.
        /// </summary>
        private void SaveRescue(List<byte[]> photos)
        {
            if (_store == null) return;
            try
            {
                _store.SaveOriginals(_store.NewSessionId() + "_incomplete", photos);
            }
            catch (Exception ex)
            {
                Log.Error("Sauvegarde des photos de secours impossible", ex);
            }
        }
    }
}
