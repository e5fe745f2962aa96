using System.Collections.Concurrent;
using NorlaZa.Borne.Camera.Brands;
using NorlaZa.Borne.Camera.Nikon;
using NorlaZa.Borne.Camera.Webcam;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera;

/// <summary>
/// Dirige un périphérique unique (mono-thread), surveille la carte, gère l'aperçu et les captures.
/// </summary>
public sealed class CameraService : IDisposable
{
    /// <summary>
    /// Every device call happens on this one thread; other threads only set flags, queue jobs and
    /// signal _wake so the loop reacts without waiting out its sleep.
    /// </summary>
    private readonly Thread _thread;
    private readonly AutoResetEvent _wake = new(false);
    private readonly object _gate = new();

    private volatile bool _stop;
    private volatile bool _wantLiveView;
    private volatile bool _reconnectRequested;

    /// <summary>
    /// Read and swapped only under _gate, so a capture is taken once, either by the loop or by a
    /// failure path, never by both.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pendingCapture;

    private ICameraDevice? _device;
    private bool _liveViewRunning;
    private DateTime _lastHealthCheck = DateTime.MinValue;
    private DateTime _nextProbe = DateTime.MinValue;
    private CameraBrand _lastBrand = CameraBrand.Unknown;
    /// <summary>
    /// Jobs get the current device, or null when nothing is connected, so callers are always
    /// completed instead of left waiting.
    /// </summary>
    private readonly ConcurrentQueue<Action<ICameraDevice?>> _jobs = new();

    public string Mode { get; private set; }
    public CameraState State { get; private set; }
    public string StatusText { get; private set; } = "Recherche de l'appareil…";
    public string? DeviceName { get; private set; }
    public int? BatteryLevel { get; private set; }

    /// <summary>Appelé depuis le thread de la caméra, une frame JPEG complète à la fois.</summary>
    public event Action<byte[]>? LiveViewFrame;
    /// <summary>Le statut (état, nom, batterie) a changé.</summary>
    public event Action? StatusChanged;

    public CameraService(string mode)
    {
        Mode = Normalize(mode);
        _thread = new Thread(Loop) { IsBackground = true, Name = "Appareil photo" };
        // MTA : c'est ce que le SDK Nikon exige (STA lui coupe les communications → erreurs subordonnées).
        _thread.TrySetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    public void SetMode(string mode)
    {
        Mode = Normalize(mode);
        Reconnect();
    }

    /// <summary>Coupe proprement l'appareil courant et recherche à nouveau — si le boîtier est passé
    /// en mode économie, le câble USB reste alimenté donc aucune détection ne le déclenche : on lui demande.</summary>
    public void Reconnect()
    {
        _reconnectRequested = true;
        _wake.Set();
    }

    public void SetLiveView(bool on)
    {
        _wantLiveView = on;
        _wake.Set();
    }

    /// <summary>Effectue une capture ; une seule peut être en attente à la fois.</summary>
    public Task<byte[]> CaptureAsync()
    {
        // Continuations run asynchronously so awaiting code never runs on the camera thread and
        // cannot block the loop.
        var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // A second request while one is pending fails at once rather than replacing the first,
            // which would leave its task unfinished forever.
            if (_pendingCapture != null)
                return Task.FromException<byte[]>(new InvalidOperationException("Déclenchement déjà en cours."));
            _pendingCapture = tcs;
        }
        _wake.Set();
        return tcs.Task;
    }

    /// <summary>Exécute une opération sur l'appareil depuis son thread unique (partage avec le live view et la capture).</summary>
    public Task<T> RunOnCameraAsync<T>(Func<ICameraDevice, T> action)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The job completes the caller's task itself; only a disconnection is rethrown so the loop
        // drops the device.
        _jobs.Enqueue(device =>
        {
            if (device == null) { tcs.TrySetException(new CameraDisconnectedException("Aucun appareil photo connecté.")); return; }
            try { tcs.TrySetResult(action(device)); }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
                // Any other exception stays with the caller and the loop keeps the device.
                if (ex is CameraDisconnectedException) throw; // une déconnexion doit remonter pour nettoyer l'appareil
            }
        });
        _wake.Set();
        return tcs.Task;
    }

    /// <summary>
    /// Runs until the queue is empty, including jobs queued while earlier ones were running.
    /// </summary>
    private void RunJobs()
    {
        while (_jobs.TryDequeue(out var job)) job(_device);
    }

    /// <summary>Repasse les réglages enregistrés dans l'ordre du catalogue de l'appareil — le boîtier les
    /// oublie à chaque redémarrage, et à l'enregistrement certains réglages ne sont pas encore acceptés.</summary>
    public void ReapplySavedSettings()
    {
        // Queued rather than run directly so the settings are written from the camera thread.
        _jobs.Enqueue(device =>
        {
            if (device == null) return;
            try { ApplySavedSettings(device); }
            // A disconnection goes up to the loop, which drops the device.
            catch (Exception ex) when (ex is not CameraDisconnectedException) { Log.Warn("Réglages de l'appareil non réappliqués : " + ex.Message); }
        });
        _wake.Set();
    }

    private void ApplySavedSettings(ICameraDevice device)
    {
        var saved = App.Config.ReglagesAppareil;
        // With nothing saved, the device is never contacted.
        if (saved.Count == 0) return;
        // Walks Supported, not the saved map, so settings are applied in catalogue order; codes
        // for other brands fail and are only logged.
        foreach (var (code, _) in CameraSettings.Supported)
        {
            // Saved keys are four uppercase hex digits, for example 0x500F is stored as "500F".
            if (!saved.TryGetValue(code.ToString("X4"), out var value)) continue;
            var error = device.ApplySetting(code, value);
            if (error != null) Log.Warn($"Réglage {CameraSettings.Name(code)} non appliqué : {error}");
        }
    }

    public void CancelPendingCapture() => FailPendingCapture(new TimeoutException("Déclenchement abandonné."));

    private void Loop()
    {
        while (!_stop)
        {
            try
            {
                // Runs before the connection check so the new mode is used on the next TryConnect
                // of this same pass.
                if (_reconnectRequested) { _reconnectRequested = false; DropDevice("Reconnexion demandée."); }

                if (_device == null)
                {
                    if (!TryConnect())
                    {
                        // With no camera, a pending capture and queued jobs fail now instead of
                        // waiting up to 2 s for each retry.
                        FailPendingCapture(new CameraDisconnectedException("Aucun appareil photo connecté."));
                        RunJobs();
                        _wake.WaitOne(2000); // se réveille tout de suite si le PC repasse en éveil
                        continue;
                    }
                }

                RunJobs();
                var capture = TakePendingCapture();
                if (capture != null)
                {
                    DoCapture(capture);
                    // Goes back to the top so jobs and reconnect requests are handled before the
                    // next preview frame.
                    continue;
                }

                if (_wantLiveView)
                {
                    // Live view is started lazily and only once; _liveViewRunning is reset
                    // wherever the device could have lost that state.
                    if (!_liveViewRunning) { _device!.StartLiveView(); _liveViewRunning = true; }
                    var frame = _device!.GetLiveViewFrame();
                    if (frame != null) LiveViewFrame?.Invoke(frame);
                    else Thread.Sleep(15);
                }
                else
                {
                    if (_liveViewRunning) { _liveViewRunning = false; _device!.StopLiveView(); }
                    // The battery is only polled when live view is off, so the preview is never
                    // slowed down.
                    HealthCheck();
                    _wake.WaitOne(250);
                }
            }
            catch (CameraDisconnectedException ex)
            {
                Log.Warn(ex.Message);
                DropDevice("Appareil débranché ou éteint.");
            }
            catch (CameraOperationException ex)
            {
                Log.Warn("Appareil : " + ex.Message);
                // The device is kept, but live view is assumed stopped so it is restarted on the
                // next pass.
                _liveViewRunning = false;
                FailPendingCapture(ex);
                // Pause before retrying so a failing operation does not repeat in a tight loop.
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                Log.Error("Erreur inattendue de l'appareil photo", ex);
                // An unknown error is treated like a disconnection: the device is closed and
                // searched for again a second later.
                DropDevice("Erreur de communication avec l'appareil.");
                Thread.Sleep(1000);
            }
        }
        // Runs on the camera thread so the device is released by the thread that used it.
        DropDevice("Arrêt.");
    }

    private bool TryConnect()
    {
        SetStatus(CameraState.Searching, "Recherche de l'appareil photo…");
        ICameraDevice? device;

        var brand = Mode switch
        {
            "nikon" => CameraBrand.Nikon,
            "canon" => CameraBrand.Canon,
            "sony" => CameraBrand.Sony,
            _ => CameraBrand.Unknown,
        };

        // Only these modes detect the brand over USB; "nikon", "canon" and "sony" set the brand directly, and "demo"
        // and "webcam" leave it Unknown.
        if (Mode is "auto" or "ptp")
        {
            var found = CameraDetect.Find().FirstOrDefault(f => f.Brand != CameraBrand.Unknown);
            if (found == null)
            {
                SetStatus(CameraState.Disconnected, "Appareil photo non détecté : vérifiez le câble USB et que l'appareil est allumé.");
                return false;
            }
            // Logged only when the brand changes, not on every retry.
            if (found.Brand != _lastBrand) Log.Info("Appareil branché : " + found);
            _lastBrand = found.Brand;
            brand = found.Brand;
        }

        // Nikon : tester la connexion dans un processus séparé avant d'ouvrir l'appareil ici, pour qu'un
        // échec de son pilote ne fasse pas tomber le processus de la borne.
        if (brand == CameraBrand.Nikon && !NikonProbe.Validated)
        {
            var path = NikonProbe.FindNikon();
            if (path == null)
            {
                SetStatus(CameraState.Disconnected, "Appareil photo non détecté : vérifiez le câble USB et que l'appareil est allumé.");
                return false;
            }
            // Inside the backoff window the status is left as it is and no new child process is
            // started.
            if (DateTime.UtcNow < _nextProbe) return false;
            Log.Info("Nikon branché : " + path + ". Vérification de la connexion dans un processus séparé…");
            SetStatus(CameraState.Searching, "Nikon détecté, vérification de la connexion…");
            var result = NikonProbe.RunInChildProcess();
            if (result != 0)
            {
                // 2 : boîtier encore réveillé par Windows uniquement — on retente vite sans le noter en erreur.
                _nextProbe = DateTime.UtcNow.AddSeconds(result == 2 ? 10 : 60);
                SetStatus(CameraState.Disconnected, result == 2
                    ? "Nikon détecté par Windows, pas encore prêt… (nouvel essai)"
                    : "Nikon détecté mais connexion impossible : " + NikonProbe.Describe(result) + ". Faites « Diagnostic » et envoyez le rapport.");
                return false;
            }
            // Set once per process; later reconnections skip the probe.
            NikonProbe.Validated = true;
        }

        device = Mode switch
        {
            "demo" => new SimulatedCamera(),
            "webcam" => WebcamCamera.TryConnect(),
            _ => brand switch
            {
                CameraBrand.Nikon => NikonCamera.TryConnect(),
                CameraBrand.Canon => CanonCamera.TryConnect(),
                CameraBrand.Sony => SonyCamera.TryConnect(),
                CameraBrand.Unknown => null,
                _ => GenericPtpCamera.TryConnect(brand) // Fuji, Pentax, Olympus
            },
        };

        if (device == null)
        {
            SetStatus(CameraState.Disconnected, Mode == "webcam"
                ? (WebcamCamera.LastProblem.Length > 0 ? "Webcam : " + WebcamCamera.LastProblem : "Webcam non détectée.")
                : "Appareil photo non détecté : vérifiez le câble USB et que l'appareil est allumé.");
            return false;
        }

        _device = device;
        _liveViewRunning = false;
        DeviceName = device.Description;
        try { BatteryLevel = device.GetBatteryLevel(); } catch (CameraOperationException) { BatteryLevel = null; }
        // A disconnection while applying settings propagates to the loop, which drops the device;
        // any other failure only leaves a warning.
        try { ApplySavedSettings(device); } catch (CameraDisconnectedException) { throw; }
        catch (Exception ex) { Log.Warn("Réglages de l'appareil non réappliqués : " + ex.Message); }
        // Starts the 10 s battery interval from the connection, since the level was just read.
        _lastHealthCheck = DateTime.UtcNow;
        SetStatus(CameraState.Ready, device.Description + " prêt");
        return true;
    }

    private void DoCapture(TaskCompletionSource<byte[]> tcs)
    {
        try
        {
            tcs.TrySetResult(_device!.Capture());
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
            // The caller's task is already failed; rethrowing lets the loop decide whether to drop
            // the device or keep it.
            throw; // ça se propage si c'était une déconnexion
        }
    }

    private void HealthCheck()
    {
        // Battery is read at most once every 10 s.
        if (DateTime.UtcNow - _lastHealthCheck < TimeSpan.FromSeconds(10)) return;
        _lastHealthCheck = DateTime.UtcNow;
        var level = _device!.GetBatteryLevel();
        if (level != BatteryLevel) { BatteryLevel = level; StatusChanged?.Invoke(); }
    }

    private TaskCompletionSource<byte[]>? TakePendingCapture()
    {
        lock (_gate) { var c = _pendingCapture; _pendingCapture = null; return c; }
    }

    /// <summary>
    /// Does nothing when no capture is pending.
    /// </summary>
    private void FailPendingCapture(Exception ex) => TakePendingCapture()?.TrySetException(ex);

    private void DropDevice(string reason)
    {
        var dev = _device;
        _device = null;
        _liveViewRunning = false;
        DeviceName = null;
        BatteryLevel = null;
        FailPendingCapture(new CameraDisconnectedException(reason));
        // The Disconnected status is only set when a device was actually closed, so a failed
        // search keeps its more precise message.
        if (dev != null)
        {
            // A failure while closing is ignored; the device is already detached.
            try { dev.Dispose(); } catch { }
            SetStatus(CameraState.Disconnected, reason);
        }
    }

    private void SetStatus(CameraState state, string text)
    {
        // StatusChanged is raised only on a real change, so repeated retries do not spam
        // listeners.
        if (State == state && StatusText == text) return;
        State = state;
        StatusText = text;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Only demo, nikon, canon, sony, ptp and webcam survive; every other value, including null,
    /// becomes "auto".
    /// </summary>
    private static string Normalize(string? mode) => (mode ?? "auto").Trim().ToLowerInvariant() switch
    {
        "demo" or "démo" => "demo",
        "nikon" => "nikon",
        "canon" => "canon",
        "sony" => "sony",
        "ptp" => "ptp",
        "webcam" => "webcam",
        _ => "auto",
    };

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // Waits at most 3 s; if the device is stuck, the background thread is abandoned and _wake
        // is disposed anyway.
        _thread.Join(3000);
        _wake.Dispose();
    }
}
