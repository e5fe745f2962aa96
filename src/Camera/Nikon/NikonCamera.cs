/*
 * Drives a Nikon body over PTP through the Windows WPD/MTP device layer. It finds and opens the
 * camera, reads and writes settings, streams live view frames, fires the shutter, fetches the
 * resulting JPEG and reads the battery level. Every device call goes through Call, which turns COM
 * failures into CameraDisconnectedException, so callers can tell a dropped link from a refused
 * command. Capture runs WaitReady, DrainEvents, Autofocus and TriggerCapture in that order, then
 * WaitAndDownload polls events or readiness until TryDownloadJpeg returns data that starts with a
 * JPEG marker. The _liveView flag is the state shared by the live view methods, Capture and
 * Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Nikon
{
    /// <summary>
    /// Appareil Nikon piloté en PTP via le transport WPD/MTP de Windows : live view, déclenchement avec
    /// mise au point, téléchargement du JPEG, réglages et niveau de batterie.
    /// </summary>
    internal sealed class NikonCamera : ICameraDevice
    {
        /// <summary>
        /// Vendor operation codes; optional ones are used only after Supports finds them in the
        /// operation list reported by GetDeviceInfo.
        /// </summary>
        private const ushort OpNikonCaptureInSdram = 0x90C0;
        private const ushort OpNikonAfDrive = 0x90C1;
        private const ushort OpNikonGetEvent = 0x90C7;
        private const ushort OpNikonDeviceReady = 0x90C8;
        private const ushort OpNikonStartLiveView = 0x9201;
        private const ushort OpNikonEndLiveView = 0x9202;
        private const ushort OpNikonGetLiveViewImage = 0x9203;
        private const ushort OpNikonCaptureInMedia = 0x9207;
        /// <summary>
        /// Response codes compared against MtpResponse.Code to choose between retrying, restarting
        /// live view or reporting a refusal.
        /// </summary>
        private const ushort RespAccessDenied = 0x200F;
        private const ushort RespNikonOutOfFocus = 0xA002;
        private const ushort RespNikonNotInLiveView = 0xA00B;
        /// <summary>
        /// Event codes read from the GetEvent payload in WaitAndDownload.
        /// </summary>
        private const ushort EventCaptureComplete = 0x400D;
        private const ushort EventNikonObjectAddedInSdram = 0xC101;
        private const ushort EventNikonCaptureCompleteInSdram = 0xC102;
        /// <summary>
        /// Fixed object handle for the image held in camera memory. It is used when an SDRAM event
        /// carries a zero argument, and as the fallback download target.
        /// </summary>
        private const uint SdramHandle = 0xFFFF0001;

        private readonly MtpDevice _dev;
        /// <summary>
        /// Parsed device description whose Operations and Properties lists gate every optional
        /// feature and every setting.
        /// </summary>
        private readonly PtpDeviceInfo _info;
        /// <summary>
        /// Whether this object believes live view is running. The camera can leave live view on its
        /// own, which GetLiveViewFrame detects through RespNikonNotInLiveView.
        /// </summary>
        private bool _liveView;
        /// <summary>
        /// Static, so it throttles the "no Nikon seen" log across all connection attempts to once
        /// every two minutes. Its default value lets the first attempt log.
        /// </summary>
        private static DateTime _lastListLog;

        public string Description { get; }

        /// <summary>
        /// Private: only TryConnect builds instances, and only after GetDeviceInfo has succeeded on
        /// the opened device.
        /// </summary>
        private NikonCamera(MtpDevice dev, PtpDeviceInfo info)
        {
            _dev = dev;
            _info = info;
            string model = info.Model.Trim();
            // A model string that does not start with "Nikon" gets that prefix. One that already
            // starts with it, in any letter case, is kept unchanged.
            Description = model.StartsWith("Nikon", StringComparison.OrdinalIgnoreCase) ? model : "Nikon " + model;
        }

        /// <summary>
        /// Cherche un boîtier Nikon parmi les appareils vus par Windows (ou par détection directe)
        /// et l'ouvre. Null si aucun ne répond.
        /// </summary>
        public static NikonCamera? TryConnect()
        {
            // The list is mutable, so the direct probe below can append its result before the
            // connection loop runs.
            List<MtpDevice.DeviceEntry> devices = MtpDevice.ListDevices();
            if (!devices.Any(IsNikonEntry) && DateTime.UtcNow - _lastListLog > TimeSpan.FromMinutes(2))
            {
                _lastListLog = DateTime.UtcNow;
                Log.Info(devices.Count == 0
                    ? "Aucun appareil photo/portable vu par Windows (WPD)."
                    : "Appareils vus par Windows, aucun Nikon : "
                        + string.Join(" | ", devices.Select(d => d.FriendlyName + " (" + d.Manufacturer + ")")));
            }

            // Aucun Nikon dans la liste WPD : on tente une détection directe et on l'ajoute.
            if (!devices.Any(IsNikonEntry))
            {
                // Fallback probe. The entry it adds carries a Nikon manufacturer string, so
                // IsNikonEntry accepts it in the loop below.
                var found = NikonProbe.FindNikonDevice();
                if (found.HasValue)
                    devices.Add(new MtpDevice.DeviceEntry(found.Value.Id, found.Value.Name, "Nikon Corporation"));
            }

            // Tries each Nikon-looking entry in order. The first one that answers GetDeviceInfo
            // with a Nikon manufacturer is returned; any failure is logged and the next entry is
            // tried.
            foreach (MtpDevice.DeviceEntry entry in devices)
            {
                if (!IsNikonEntry(entry)) continue;
                MtpDevice? dev = null;
                try
                {
                    dev = MtpDevice.Open(entry.Id);
                    // GetDeviceInfo serves both as the connectivity check and as the source of
                    // _info.
                    MtpResponse r = dev.ExecuteRead(Ptp.OpGetDeviceInfo);
                    if (!r.IsOk || r.Data.Length == 0)
                        throw new CameraOperationException("GetDeviceInfo : " + Ptp.Describe(r.Code), r.Code);
                    var info = PtpDeviceInfo.Parse(r.Data);
                    // An entry matched by name or id can still report another manufacturer. In
                    // that case it is closed and skipped.
                    if (!info.Manufacturer.Contains("Nikon", StringComparison.OrdinalIgnoreCase))
                    {
                        dev.Dispose();
                        continue;
                    }

                    // From here the opened device belongs to the camera object and is released by
                    // its Dispose, not here.
                    var cam = new NikonCamera(dev, info);
                    Log.Info($"Appareil connecté : {cam.Description} (firmware {info.Version}, n° {info.SerialNumber}). " +
                             $"Live view : {(info.Operations.Contains(OpNikonGetLiveViewImage) ? "oui" : "NON")}, " +
                             $"déclenchement en mémoire : {(info.Operations.Contains(OpNikonCaptureInSdram) ? "oui" : "non")}, " +
                             $"événements : {(info.Operations.Contains(OpNikonGetEvent) ? "oui" : "non")}.");
                    Log.Info("Commandes PTP : " + string.Join(" ", info.Operations.Select(o => o.ToString("X4"))));
                    return cam;
                }
                catch (Exception ex)
                {
                    Log.Warn("Ouverture de « " + entry.FriendlyName + " » impossible : " + ex.Message);
                    // dev is still null when MtpDevice.Open itself threw.
                    dev?.Dispose();
                }
            }
            // Reached when there are no entries, or when every Nikon candidate failed or reported
            // another manufacturer.
            return null;
        }

        /// <summary>Lit les réglages du boîtier qu'on sait régler. Tolérant : un réglage illisible est sauté.</summary>
        public IReadOnlyList<CameraSetting> ReadSettings()
        {
            // Only codes present both in CameraSettings.Standard and in the device's property list
            // are queried. The result keeps the order of Standard.
            var result = new List<CameraSetting>();
            foreach (ushort code in CameraSettings.Standard)
            {
                if (!_info.Properties.Contains(code)) continue;
                // A disconnection is rethrown so the caller can react to it. Any other failure
                // only skips that setting. Replies shorter than 6 bytes are dropped without a log.
                try
                {
                    MtpResponse r = Call(() => _dev.ExecuteRead(Ptp.OpGetDevicePropDesc, code));
                    if (r.IsOk && r.Data.Length >= 6) result.Add(CameraSettings.ParseDescriptor(r.Data));
                }
                catch (CameraDisconnectedException) { throw; }
                catch (Exception ex)
                {
                    Log.Warn("Lecture du réglage " + CameraSettings.Name(code) + " impossible : " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>Écrit un réglage ; renvoie la raison du refus en français, ou null si ça a marché.</summary>
        public string? ApplySetting(ushort code, long value)
        {
            // Both checks give the same refusal: the code is either outside the known list or not
            // advertised by this body.
            if (Array.IndexOf(CameraSettings.Standard, code) < 0)
                return "non pris en charge par ce boîtier";
            if (!_info.Properties.Contains(code))
                return "non pris en charge par ce boîtier";

            // Valeur actuelle & capacité d'écriture (la molette sur M, p.ex., verrouille plusieurs réglages).
            MtpResponse r = Call(() => _dev.ExecuteRead(Ptp.OpGetDevicePropDesc, code));
            // The descriptor is read again before each write instead of relying on ReadSettings,
            // so the current value and writability reflect the dial position now.
            if (!r.IsOk || r.Data.Length < 6) return "réglage illisible (" + Ptp.Describe(r.Code) + ")";
            CameraSetting now = CameraSettings.ParseDescriptor(r.Data);
            // An equal value counts as success even when the setting is locked, and no write is
            // sent.
            if (now.Current == value) return null;                       // déjà à la bonne valeur
            if (!now.Writable) return "non modifiable dans ce mode (molette sur M ?)";

            // The value is encoded with the data type taken from the same descriptor bytes, so the
            // buffer width matches what the camera expects.
            byte[] buf = CameraSettings.Encode(CameraSettings.TypeOf(r.Data), value);
            // DeviceBusy : l'appareil encaisse la retouche précédente, on réessaie un court instant.
            for (int i = 0; i < 15; i++)
            {
                // Up to 15 tries 100 ms apart, about 1.5 s in the worst case. Only DeviceBusy is
                // retried; any other reply ends the loop.
                MtpResponse w = Call(() => _dev.ExecuteWrite(Ptp.OpSetDevicePropValue, buf, code));
                if (w.IsOk) { Log.Info($"Réglage {now.Name} : {CameraSettings.Format(code, value)}."); return null; }
                if (w.Code != Ptp.RespDeviceBusy) return w.Code switch
                {
                    RespAccessDenied => "refusé par l'appareil (mettez la molette sur M)",
                    Ptp.RespInvalidDevicePropValue => "valeur refusée par l'appareil",
                    _ => "refusé : " + Ptp.Describe(w.Code),
                };
                Thread.Sleep(100);
            }
            // Reached only after 15 consecutive DeviceBusy replies.
            return "appareil occupé, réessayez";
        }

        /// <summary>Reconnaît un boîtier Nikon à son fabricant, à son nom ou à son id matériel (VID 04B0).</summary>
        internal static bool IsNikonEntry(MtpDevice.DeviceEntry entry) =>
            entry.Manufacturer.Contains("Nikon", StringComparison.OrdinalIgnoreCase)
            || entry.FriendlyName.Contains("Nikon", StringComparison.OrdinalIgnoreCase)
            || entry.Id.Contains("vid_04b0", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks the operation list captured at connection time; the camera is not queried again.
        /// </summary>
        private bool Supports(ushort op) => _info.Operations.Contains(op);

        // --- Live view ---

        public void StartLiveView()
        {
            // Idempotent: a second call while the flag is set sends nothing.
            if (_liveView) return;
            if (!Supports(OpNikonStartLiveView))
                throw new CameraOperationException("Cet appareil ne propose pas le live view en USB.", 0);
            WaitReady(3000);
            MtpResponse r = Call(() => _dev.Execute(OpNikonStartLiveView));
            // A single retry after one more readiness wait. A second busy reply falls through to
            // the refusal below.
            if (r.Code == Ptp.RespDeviceBusy)
            {
                WaitReady(3000);
                r = Call(() => _dev.Execute(OpNikonStartLiveView));
            }
            if (!r.IsOk)
                throw new CameraOperationException("Démarrage du live view refusé : " + Ptp.Describe(r.Code), r.Code);
            // Gives the camera up to 5 s to settle before frames are requested. The flag is set
            // only here, so an exception above leaves it false.
            WaitReady(5000);
            _liveView = true;
        }

        public void StopLiveView()
        {
            if (!_liveView) return;
            // The flag is cleared before the command is sent, so a failure cannot leave the object
            // believing live view is on, and Dispose will not stop it twice.
            _liveView = false;
            // RespNikonNotInLiveView counts as already stopped. Only CameraOperationException is
            // caught here; other exceptions propagate.
            try
            {
                MtpResponse r = Call(() => _dev.Execute(OpNikonEndLiveView));
                if (!r.IsOk && r.Code != RespNikonNotInLiveView)
                    Log.Warn("Arrêt du live view : " + Ptp.Describe(r.Code));
                WaitReady(3000);
            }
            catch (CameraOperationException ex)
            {
                Log.Warn("Arrêt du live view : " + ex.Message);
            }
        }

        /// <summary>Image du viseur en cours (JPEG). Null si pas encore d'image disponible.</summary>
        public byte[]? GetLiveViewFrame()
        {
            // Starts live view lazily, so callers can poll frames without calling StartLiveView
            // first.
            if (!_liveView) StartLiveView();
            MtpResponse r = Call(() => _dev.ExecuteRead(OpNikonGetLiveViewImage));
            // The camera left live view, for example after a capture. It is restarted and this
            // round yields no frame.
            if (r.Code == RespNikonNotInLiveView) { _liveView = false; StartLiveView(); return null; }
            // Busy means no frame yet. Returning null lets the caller simply poll again.
            if (r.Code == Ptp.RespDeviceBusy) return null;
            if (!r.IsOk) throw new CameraOperationException("Image live view : " + Ptp.Describe(r.Code), r.Code);
            // The reply may carry bytes before the image, so the JPEG start-of-image marker is
            // searched for. If none is found, the frame is skipped.
            int start = FindJpegStart(r.Data);
            if (start < 0) return null;
            // No copy is made when the image already starts at offset 0.
            if (start == 0) return r.Data;
            // Example: a marker at offset 10 in a 1,000-byte reply gives a 990-byte array holding
            // bytes 10 to 999.
            var jpeg = new byte[r.Data.Length - start];
            Buffer.BlockCopy(r.Data, start, jpeg, 0, jpeg.Length);
            return jpeg;
        }

        // --- Déclenchement ---

        /// <summary>
        /// Prend une photo et renvoie le JPEG. Si le déclenchement est refusé en live view, on sort du
        /// live view et on réessaie une fois.
        /// </summary>
        public byte[] Capture()
        {
            WaitReady(3000);
            // Discards events queued before this shot, so WaitAndDownload only reacts to objects
            // produced by this capture.
            DrainEvents();
            Autofocus();
            MtpResponse r = TriggerCapture();
            // The retry outside live view happens only when the flag says live view was on.
            // Otherwise the refusal is thrown directly.
            if (!r.IsOk && _liveView)
            {
                Log.Warn("Déclenchement en live view refusé (" + Ptp.Describe(r.Code) + "), nouvel essai hors live view.");
                StopLiveView();
                Autofocus();
                r = TriggerCapture();
            }
            if (!r.IsOk)
                throw new CameraOperationException("Déclenchement refusé : " + Ptp.Describe(r.Code), r.Code);
            byte[] jpeg = WaitAndDownload(TimeSpan.FromSeconds(15));
            // Integer division by 1024. For example, 2,500,000 bytes is logged as 2441 Ko.
            Log.Info($"Photo reçue ({jpeg.Length / 1024} Ko).");
            return jpeg;
        }

        /// <summary>
        /// Mise au point automatique avant le déclenchement, si elle est activée et que le boîtier la
        /// propose. Un échec n'empêche pas la photo.
        /// </summary>
        private void Autofocus()
        {
            // Skipped when disabled in the configuration or when the body lacks the AF drive
            // operation.
            if (!App.Config.MiseAuPointAuto || !Supports(OpNikonAfDrive)) return;

            // Started before the drive command, so the 4 s bound below also covers the drive call
            // and its busy retry.
            var sw = Stopwatch.StartNew();
            MtpResponse drive = Call(() => _dev.Execute(OpNikonAfDrive));
            if (drive.Code == Ptp.RespDeviceBusy) { WaitReady(1500); drive = Call(() => _dev.Execute(OpNikonAfDrive)); }
            if (!drive.IsOk)
            {
                Log.Warn("Mise au point refusée (" + Ptp.Describe(drive.Code)
                    + ") : objectif ou boîtier sur MF ? Photo prise quand même.");
                return;
            }
            // Attente bornée que l'appareil ne soit plus occupé par la mise au point.
            ushort focused = Ptp.RespDeviceBusy;
            // Polls every 40 ms until the ready check stops answering busy, or 4 s have passed
            // since the start. Without the ready operation, the first pass counts as done.
            while (sw.ElapsedMilliseconds < 4000)
            {
                Thread.Sleep(40);
                focused = Supports(OpNikonDeviceReady) ? Call(() => _dev.Execute(OpNikonDeviceReady)).Code : Ptp.RespOk;
                if (focused != Ptp.RespDeviceBusy) break;
            }
            // Out of focus is only logged. Capture takes the picture in every case.
            if (focused == RespNikonOutOfFocus)
                Log.Warn("Mise au point impossible (sujet trop proche, trop sombre ou sans contraste) : photo prise quand même.");
            else
                Log.Info($"Mise au point faite en {sw.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Déclenche, avec jusqu'à 3 essais tant que l'appareil répond DeviceBusy.
        /// </summary>
        private MtpResponse TriggerCapture()
        {
            MtpResponse r = default;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // In-memory capture is preferred. In-media capture is used only when the in-memory
                // operation is absent.
                if (Supports(OpNikonCaptureInSdram))
                {
                    r = Call(() => _dev.Execute(OpNikonCaptureInSdram, 0xFFFFFFFF));
                }
                else if (Supports(OpNikonCaptureInMedia))
                {
                    r = Call(() => _dev.Execute(OpNikonCaptureInMedia, 0xFFFFFFFF, 1u));
                }
                else
                {
                    // Thrown on the first pass when neither capture operation is advertised.
                    throw new CameraOperationException("Cet appareil ne permet pas le déclenchement à distance.", 0);
                }
                // Any non-busy reply, including an error, is returned at once, and Capture judges
                // it.
                if (r.Code != Ptp.RespDeviceBusy) return r;
                WaitReady(2000);
            }
            // After three busy replies, the last busy response is returned and Capture turns it
            // into a refusal.
            return r;
        }

        private byte[] WaitAndDownload(TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            // With GetEvent, event codes drive the download. Without it, readiness of the device
            // is the only signal.
            bool hasEvents = Supports(OpNikonGetEvent);
            var pending = new Queue<uint>();
            bool sawStored = false;
            while (sw.Elapsed < timeout)
            {
                if (hasEvents)
                {
                    foreach (var (code, arg) in CheckEvents())
                    {
                        switch (code)
                        {
                            case Ptp.EvObjectAdded:
                                // A standard ObjectAdded event carries the object handle as its
                                // argument.
                                pending.Enqueue(arg);
                                break;
                            case EventNikonObjectAddedInSdram:
                                // A zero argument from the SDRAM event is replaced by the fixed
                                // in-memory handle.
                                pending.Enqueue(arg != 0 ? arg : SdramHandle);
                                break;
                            case EventCaptureComplete:
                            case EventNikonCaptureCompleteInSdram:
                                // Completion events carry no usable handle. They only allow direct
                                // in-memory downloads below.
                                sawStored = true;
                                break;
                        }
                    }
                    // Every queued handle is tried. Non-JPEG objects and short replies make
                    // TryDownloadJpeg return null, and the next handle is tried.
                    while (pending.Count > 0)
                    {
                        uint handle = pending.Dequeue();
                        var jpeg = TryDownloadJpeg(handle);
                        if (jpeg != null) return jpeg;
                    }
                    // Once completion was seen and at least 2 s have elapsed since the start, the
                    // in-memory handle is tried on each pass.
                    if (sawStored && sw.Elapsed > TimeSpan.FromSeconds(2))
                    {
                        var jpeg = TryDownloadJpeg(SdramHandle);
                        if (jpeg != null) return jpeg;
                    }
                }
                else if (IsReady())
                {
                    var jpeg = TryDownloadJpeg(SdramHandle);
                    if (jpeg != null) return jpeg;
                }
                // 60 ms between passes, so a 15 s timeout allows about 250 polls.
                Thread.Sleep(60);
            }
            // After the timeout, one last in-memory download is attempted after up to 2 s of
            // readiness waiting. It throws only if that also fails.
            WaitReady(2000);
            return TryDownloadJpeg(SdramHandle)
                ?? throw new CameraOperationException("La photo n'est pas arrivée (délai dépassé). Vérifiez que l'appareil est en JPEG.", 0);
        }

        private byte[]? TryDownloadJpeg(uint handle)
        {
            MtpResponse info = Call(() => _dev.ExecuteRead(Ptp.OpGetObjectInfo, handle));
            // The object format is read at offset 4, after the 4-byte storage id in the PTP
            // ObjectInfo layout. If the info is missing or short, the download is tried anyway.
            if (info.IsOk && info.Data.Length >= 6)
            {
                ushort format = BitConverter.ToUInt16(info.Data, 4);
                if (format != Ptp.FormatExifJpeg) { Log.Info($"Objet 0x{handle:X8} ignoré (format 0x{format:X4})."); return null; }
            }
            MtpResponse r = Call(() => _dev.ExecuteRead(Ptp.OpGetObject, handle));
            // Replies under 1000 bytes are treated as not yet holding a photo.
            if (!r.IsOk || r.Data.Length < 1000) return null;
            // Unlike live view frames, a downloaded object must start with the marker exactly at
            // offset 0.
            if (FindJpegStart(r.Data) != 0) return null;
            return r.Data;
        }

        private List<(ushort code, uint arg)> CheckEvents()
        {
            var list = new List<(ushort, uint)>();
            MtpResponse r = Call(() => _dev.ExecuteRead(OpNikonGetEvent));
            // The payload is a 16-bit count followed by 6-byte entries, each a 16-bit code and a
            // 32-bit argument. An error or a payload under 2 bytes gives an empty list.
            if (!r.IsOk || r.Data.Length < 2) return list;
            var reader = new PtpReader(r.Data);
            ushort count = reader.U16();
            // Stops at the announced count or when fewer than 6 bytes remain. Example: count 2 in
            // 14 bytes reads both entries; in 10 bytes it reads one.
            for (int i = 0; i < count && reader.HasMore(6); i++)
                list.Add((reader.U16(), reader.U32()));
            return list;
        }

        private void DrainEvents()
        {
            if (!Supports(OpNikonGetEvent)) return;
            // The events are read only to clear the queue, so the result is discarded. An
            // operation failure here does not stop the capture.
            try { CheckEvents(); } catch (CameraOperationException) { }
        }

        /// <summary>
        /// A body without the ready operation is always considered ready. Otherwise only an OK
        /// reply counts.
        /// </summary>
        private bool IsReady() => !Supports(OpNikonDeviceReady) || Call(() => _dev.Execute(OpNikonDeviceReady)).IsOk;

        private void WaitReady(int timeoutMs)
        {
            // Without the ready operation it returns immediately. Otherwise it returns on the
            // first non-busy reply, including errors, and on timeout it returns silently.
            if (!Supports(OpNikonDeviceReady)) return;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (Call(() => _dev.Execute(OpNikonDeviceReady)).Code != Ptp.RespDeviceBusy) return;
                Thread.Sleep(25);
            }
        }

        /// <summary>Niveau de batterie (premier octet de la propriété), ou null.</summary>
        public int? GetBatteryLevel()
        {
            MtpResponse r = Call(() => _dev.ExecuteRead(Ptp.OpGetDevicePropValue, Ptp.PropBatteryLevel));
            if (!r.IsOk || r.Data.Length == 0) return null;
            // The first raw byte is returned without scaling, so it lies between 0 and 255.
            return r.Data[0];
        }

        /// <summary>Convertit les exceptions techniques (COM mort, port coupé) en CameraDisconnectedException.</summary>
        private static MtpResponse Call(Func<MtpResponse> action)
        {
            // Only COMException and InvalidComObjectException are converted. Any other exception,
            // and every non-OK response, passes through unchanged.
            try { return action(); }
            catch (COMException ex) { throw new CameraDisconnectedException($"L'appareil ne répond plus (0x{ex.HResult:X8}).", ex); }
            catch (InvalidComObjectException ex) { throw new CameraDisconnectedException("L'appareil ne répond plus.", ex); }
        }

        private static int FindJpegStart(byte[] data)
        {
            // Needs three bytes, so arrays shorter than 3 give -1. The first match wins.
            for (int i = 0; i + 2 < data.Length; i++)
                if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
                    return i;
            return -1;
        }

        public void Dispose()
        {
            // Errors while stopping live view are ignored, so the device handle is still released
            // on the next line.
            try { if (_liveView) StopLiveView(); } catch { }
            _dev.Dispose();
        }
    }
}
