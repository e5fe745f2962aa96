/*
 * Connects to a color video source through Windows media capture, keeps the newest frame in memory
 * and returns it as JPEG bytes. TryConnect tries each candidate source group in each sharing mode
 * and returns the first instance whose frame reader starts. If every attempt fails, it records the
 * reason in LastProblem and returns null. The FrameArrived handler swaps converted frames into
 * _latest under _gate and signals _newFrame. GetLiveViewFrame and Capture wait on that signal,
 * then EncodeLatest copies the frame under the lock and encodes it outside the lock. Dispose stops
 * the reader and then marks the instance disposed, so a late frame is dropped instead of stored.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Webcam;

/// <summary>
/// Webcam USB grand public, avec les API Windows Runtime (Windows.Media.Capture) depuis la
/// couche Desktop de Windows : aucun driver spécifique, fonctionne aussi dans une machine
/// virtuelle Parallels à partir du moment où Windows voit la caméra (Appareils → Caméra →
/// « Partager la caméra du Mac »).
///
/// Les caméras sont énumérées par MediaFrameSourceGroup.FindAllAsync, puis ouvertes par
/// MediaCapture en mode StreamingCaptureMode.Video et MemoryPreference.Cpu, d'abord en
/// SharingMode.ExclusiveControl, puis en SharedReadOnly en repli.
/// </summary>
internal sealed class WebcamCamera : ICameraDevice
{
    /// <summary>
    /// Static, so it is shared by every connection attempt. It holds the latest failure reason and
    /// is reset to empty on a successful connection.
    /// </summary>
    public static string LastProblem { get; private set; } = "";
    /// <summary>
    /// The last message written to the log by Problem, so a failure repeated across calls is logged
    /// only once.
    /// </summary>
    private static string _lastLogged = "";

    private readonly MediaCapture _capture;
    private readonly MediaFrameReader _reader;
    /// <summary>
    /// Guards _latest and _disposed between the frame handler and EncodeLatest and Dispose.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Auto-reset: each wait that succeeds consumes the signal, so several frames arriving between
    /// two waits release only one wait.
    /// </summary>
    private readonly AutoResetEvent _newFrame = new(false);
    /// <summary>
    /// Owned by this instance and replaced on every frame. It stays null until the first frame and
    /// becomes null again after Dispose.
    /// </summary>
    private SoftwareBitmap? _latest;
    private bool _disposed;

    public string Description { get; }

    /// <summary>
    /// The handler is attached before StartAsync runs in TryConnect, so the first frame is not
    /// missed.
    /// </summary>
    private WebcamCamera(MediaCapture capture, MediaFrameReader reader, string name)
    {
        _capture = capture;
        _reader = reader;
        Description = "Webcam – " + name;
        _reader.FrameArrived += OnFrameArrived;
    }

    public static WebcamCamera? TryConnect()
    {
        // Blocks on the WinRT async call, as every async call in this class does, so TryConnect is
        // synchronous.
        var groups = MediaFrameSourceGroup.FindAllAsync().AsTask().GetAwaiter().GetResult();
        // Prefers a color source of stream type VideoRecord and falls back to any color source.
        // Groups without a color source are dropped, which lets the null-forgiving operator below
        // rely on this filter.
        var candidates = groups
            .Select(g => (Group: g, Source: g.SourceInfos.FirstOrDefault(
                          s => s.SourceKind == MediaFrameSourceKind.Color
                               && s.MediaStreamType == MediaStreamType.VideoRecord)
                          ?? g.SourceInfos.FirstOrDefault(s => s.SourceKind == MediaFrameSourceKind.Color)))
            .Where(c => c.Source is not null)
            .ToList();
        if (candidates.Count == 0)
        {
            Problem(groups.Count == 0
                ? "Windows ne voit aucune caméra (Parallels : Appareils → Caméra → partager la caméra du Mac)."
                : $"Windows voit {groups.Count} périphérique(s) vidéo, mais aucune caméra couleur utilisable.");
            return null;
        }

        // Each failed attempt overwrites this value, so the final message describes the last group
        // and mode tried.
        string? excluded = null;
        foreach (var (group, source) in candidates)
        {
            // Exclusif d'abord, partagé en repli.
            foreach (var sharing in new[] { MediaCaptureSharingMode.ExclusiveControl,
                                            MediaCaptureSharingMode.SharedReadOnly })
            {
                // A fresh MediaCapture is created per attempt because a failed one is disposed in
                // the catch blocks.
                var capture = new MediaCapture();
                try
                {
                    capture.InitializeAsync(new MediaCaptureInitializationSettings
                    {
                        SourceGroup = group,
                        SharingMode = sharing,
                        MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                        StreamingCaptureMode = StreamingCaptureMode.Video
                    }).AsTask().GetAwaiter().GetResult();

                    var frameSource = capture.FrameSources[source!.Id];

                    // En contrôle exclusif seulement : le plus grand format (≤ 3840 px de large)
                    // à 15 images/s au moins, la cadence la plus haute en cas d'égalité.
                    // En SharedReadOnly, on garde tel quel le format choisi par Windows.
                    if (sharing == MediaCaptureSharingMode.ExclusiveControl)
                    {
                        // For example, among 4096x2160@30, 3840x2160@30 and 3840x2160@60, the
                        // width limit removes the first and the frame rate breaks the area tie, so
                        // 3840x2160@60 is chosen. The area is computed as a long.
                        var best = frameSource.SupportedFormats
                            .Where(f => f.VideoFormat.Width <= 3840 && FrameRate(f) >= 15)
                            .OrderByDescending(f => f.VideoFormat.Width * (long)f.VideoFormat.Height)
                            .ThenByDescending(FrameRate).FirstOrDefault();
                        if (best is not null)
                        {
                            // A refused format is only logged, and the source keeps its current
                            // format.
                            try { frameSource.SetFormatAsync(best).AsTask().GetAwaiter().GetResult(); }
                            catch (Exception fe) { Log.Warn($"Webcam : format {best.VideoFormat.Width}x{best.VideoFormat.Height} refusé ({fe.Message})."); }
                        }
                    }

                    // Lecteur en « Bgra8 », format que l'encodeur JPEG accepte directement.
                    var reader = capture
                        .CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8)
                        .AsTask().GetAwaiter().GetResult();
                    // Realtime mode lets the reader hand over the newest frame instead of queuing
                    // every frame.
                    reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                    // The instance is built before starting so that, on failure, its Dispose
                    // releases both the reader and the capture.
                    var webcam = new WebcamCamera(capture, reader, group.DisplayName);
                    var status = reader.StartAsync().AsTask().GetAwaiter().GetResult();
                    if (status != MediaFrameReaderStartStatus.Success)
                    {
                        webcam.Dispose();
                        excluded = $"« {group.DisplayName} » ne démarre pas ({status}).";
                        // Moves on to the next sharing mode for the same group, then to the next
                        // group.
                        continue;
                    }
                    // Clearing both values means the next failure will be logged again.
                    LastProblem = "";
                    _lastLogged = "";
                    var vf = frameSource.CurrentFormat?.VideoFormat;
                    Log.Info($"Webcam connectée : {group.DisplayName} ({vf?.Width}x{vf?.Height}"
                             + (sharing == MediaCaptureSharingMode.SharedReadOnly ? ", mode partagé" : "") + ").");
                    return webcam;
                }
                catch (UnauthorizedAccessException)
                {
                    capture.Dispose();
                    Problem("Accès à la caméra refusé : Paramètres Windows → Confidentialité et sécurité → Caméra → activer « Accès à la caméra » et « Autoriser les applications de bureau ».");
                    return null;
                }
                catch (Exception ex)
                {
                    // Any other failure falls through to the next sharing mode or group.
                    capture.Dispose();
                    // 0x80070020 (violation de partage) et les erreurs Media Foundation qui
                    // signalent un périphérique déjà utilisé par une autre application.
                    var busy = (uint)ex.HResult == 0x80070020 || (uint)ex.HResult == 0xC00D3704
                               || (uint)ex.HResult == 0xC00DABE4;
                    excluded = busy
                        ? "« " + group.DisplayName + " » est déjà utilisée par une autre application (Teams, Zoom, Caméra, ancienne version du logiciel…)."
                        : $"« {group.DisplayName} » inutilisable : {ex.Message} (0x{ex.HResult:X8})";
                }
            }
        }
        Problem(excluded ?? "Caméra indisponible.");
        return null;
    }

    /// <summary>Mémorise la raison (pour la fenêtre de capture) et n'écrit dans le journal
    /// que si elle change.</summary>
    private static void Problem(string message)
    {
        // LastProblem is always updated, but the log gets the message only when it differs from
        // the last one written.
        LastProblem = message;
        if (message == _lastLogged)
            return;
        _lastLogged = message;
        Log.Warn("Webcam : " + message);
    }

    /// <summary>
    /// For example, 30000/1001 gives about 29.97. A missing rate or a zero denominator gives 0,
    /// which the 15 fps filter rejects.
    /// </summary>
    private static double FrameRate(MediaFrameFormat f)
    {
        var r = f.FrameRate;
        return r is null || r.Denominator == 0 ? 0 : (double)r.Numerator / r.Denominator;
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // TryAcquireLatestFrame can return null, and the using statement releases the frame when
        // the handler returns.
        using var frame = sender.TryAcquireLatestFrame();
        var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap is null)
            return;
        // The conversion produces a bitmap separate from the frame, so it outlives the frame's
        // disposal.
        var copy = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        SoftwareBitmap? previous;
        lock (_gate)
        {
            // After Dispose, the new copy is discarded rather than stored.
            if (_disposed) { copy.Dispose(); return; }
            previous = _latest;
            _latest = copy;
            _newFrame.Set();
        }
        // The replaced bitmap is disposed outside the lock to keep the locked section short.
        previous?.Dispose();
    }

    /// <summary>
    /// No-ops, since frames already flow once TryConnect has started the reader.
    /// </summary>
    public void StartLiveView() { }
    public void StopLiveView() { }

    /// <summary>Dernière image de la webcam encodée en JPEG ; null si aucune image
    /// n'est venue dans les 500 ms.</summary>
    public byte[]? GetLiveViewFrame()
    {
        // Waits up to 500 ms for a frame newer than the last wait and consumes the signal.
        if (!_newFrame.WaitOne(500))
            return null;
        return EncodeLatest(quality: 0.78, maxWidth: 1280);
    }

    /// <summary>Dernière image de la webcam en pleine résolution ; exception si aucune
    /// image n'est disponible.</summary>
    public byte[] Capture()
    {
        // The wait result is ignored: after a 1 s timeout the older stored frame is still encoded.
        // The exception occurs only if no frame has ever been stored.
        _newFrame.WaitOne(1000);
        return EncodeLatest(quality: 0.95, maxWidth: 0)
               ?? throw new CameraOperationException("La webcam n'envoie pas d'image.", 0);
    }

    /// <summary>
    /// Always null, as this device reports no battery.
    /// </summary>
    public int? GetBatteryLevel() => null;

    private byte[]? EncodeLatest(double quality, int maxWidth)
    {
        SoftwareBitmap snapshot;
        lock (_gate)
        {
            if (_latest is null)
                return null;
            // The copy is taken under the lock because the handler may dispose _latest at any
            // moment.
            snapshot = SoftwareBitmap.Copy(_latest);
        }
        using (snapshot)
        {
            using var stream = new InMemoryRandomAccessStream();
            // The quality is passed as a Single between 0 and 1, for example 0.78 for live view
            // and 0.95 for a capture.
            var props = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) } };
            var encoder = BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, props)
                                       .AsTask().GetAwaiter().GetResult();
            encoder.SetSoftwareBitmap(snapshot);
            // A maxWidth of 0 disables scaling. For example, a 1920x1080 frame with maxWidth 1280
            // is scaled to 1280x720 (1080*1280/1920 = 720).
            if (maxWidth > 0 && snapshot.PixelWidth > maxWidth)
            {
                encoder.BitmapTransform.ScaledWidth = (uint)maxWidth;
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Round(snapshot.PixelHeight * (double)maxWidth / snapshot.PixelWidth);
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Linear;
            }
            encoder.FlushAsync().AsTask().GetAwaiter().GetResult();
            // The stream size is cast to uint to size the buffer and the load.
            var size = (uint)stream.Size;
            var bytes = new byte[size];
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            reader.LoadAsync(size).AsTask().GetAwaiter().GetResult();
            reader.ReadBytes(bytes);
            return bytes;
        }
    }

    public void Dispose()
    {
        // The handler is detached first so no new frame is processed while the reader is shut
        // down.
        _reader.FrameArrived -= OnFrameArrived;
        // Each release step swallows its own error so the later steps still run.
        try { _reader.StopAsync().AsTask().GetAwaiter().GetResult(); } catch { }
        try { _reader.Dispose(); } catch { }
        try { _capture.Dispose(); } catch { }
        lock (_gate)
        {
            // The flag is set under the lock so that a handler already running drops its copy
            // instead of storing it.
            _disposed = true;
            _latest?.Dispose();
            _latest = null;
        }
    }
}
