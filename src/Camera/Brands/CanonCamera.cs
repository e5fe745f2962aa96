/*
 * Drives a Canon EOS body over PTP. TryConnect opens the first Canon entry, and Init switches the
 * camera into remote and event mode. From then on, every setting value, list of allowed values,
 * battery level and new photo is learned by parsing the event log that ReadEvents fetches with
 * OpGetEvent. ReadEvents fills the shared _values, _avail and _battery state read by ReadSettings,
 * ApplySetting and GetBatteryLevel, and returns the handles of added objects, which Capture
 * downloads. Writes go through SetProp, which retries while the device is busy, and Dispose leaves
 * the live view, event and remote modes before closing the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Brands;

/// <summary>
/// Canon EOS sur le protocole PTP/EDSDK embarqué : déclenchement RemoteRelease, changement des
/// réglages via les propriétés EDSDK portées dans PTP, et aperçu en direct via
/// <c>OP_GetViewFinderData</c>.
/// </summary>
internal sealed class CanonCamera : PtpCameraBase
{
    private const ushort OpSetDevicePropValueEx = 0x9110;
    private const ushort OpSetRemoteMode = 0x9114;
    private const ushort OpSetEventMode = 0x9115;
    private const ushort OpGetEvent = 0x9116;
    private const ushort OpTransferComplete = 0x9117;
    private const ushort OpRemoteRelease = 0x910F;
    private const ushort OpRemoteReleaseOn = 0x9128;
    private const ushort OpRemoteReleaseOff = 0x9129;
    private const ushort OpGetViewFinderData = 0x9153;

    private const uint PropCaptureDestination = 0xD11C;
    private const uint PropEvfOutputDevice = 0xD1B0;
    private const uint PropEvfMode = 0xD1B3;
    private const uint PropBatteryLevel = 0xD111;
    private const uint EvObjectAddedEx = 0xC181, EvObjectAddedEx64 = 0xC1A7, EvPropValueChanged = 0xC189, EvAvailListChanged = 0xC18A;
    private const ushort RespNotReady = 0xA102;

    /// <summary>
    /// True only between a successful StartLiveView and StopLiveView; GetLiveViewFrame uses it to
    /// start live view on demand, and StopLiveView uses it so that calling it twice writes nothing.
    /// </summary>
    private bool _liveView;
    private int? _battery;
    /// <summary>
    /// Last value seen for each property, keyed by property code; only ReadEvents writes it, so it
    /// stays empty until an event has reported a value.
    /// </summary>
    private readonly Dictionary<uint, long> _values = new();
    /// <summary>
    /// Allowed values for each property, replaced as a whole each time the camera sends a new list.
    /// </summary>
    private readonly Dictionary<uint, List<long>> _avail = new();

    private CanonCamera(MtpDevice dev, PtpDeviceInfo info) : base(dev, info, "Canon") { }

    public static CanonCamera? TryConnect()
    {
        // Only entries whose reported manufacturer contains "Canon" (case ignored) are accepted;
        // other entries are left for the other brand classes.
        var pair = OpenFirst(CameraBrand.Canon, i => i.Manufacturer.Contains("Canon", StringComparison.OrdinalIgnoreCase));
        if (pair is null) return null;
        var cam = new CanonCamera(pair.Value.Device, pair.Value.Info);
        // If Init fails, the opened device is disposed before returning null, so a rejected body
        // does not keep the MTP entry open.
        try { cam.Init(); return cam; }
        catch (Exception ex)
        {
            Log.Warn($"Canon : initialisation impossible : {ex.Message}");
            cam.Dev.Dispose();
            return null;
        }
    }

    private void Init()
    {
        // Without OpGetEvent there is no way to learn settings or new photos, and without one of
        // the two release operations Capture cannot trigger, so such a body is refused up front.
        if (!Supports(OpGetEvent) || (!Supports(OpRemoteReleaseOn) && !Supports(OpRemoteRelease)))
            throw new CameraOperationException("ce boîtier Canon ne propose pas la prise de vue à distance par USB (EOS uniquement)", 0);

        // Remote mode and event mode must both be accepted before any property write; either
        // refusal throws, and TryConnect turns that into a null result.
        Check(Call(() => Dev.Execute(OpSetRemoteMode, 1)), "mode distant");
        Check(Call(() => Dev.Execute(OpSetEventMode, 1)), "mode événements");
        // This first read loads the initial property values and allowed lists into _values and
        // _avail before anything queries them.
        ReadEvents();

        // La photo doit revenir par USB.
        SetProp(PropCaptureDestination, 4);
        Log.Info($"Canon prêt : {Description} (déclenchement {(Supports(OpRemoteReleaseOn) ? "RemoteReleaseOn" : "RemoteRelease")}, aperçu {(Supports(OpGetViewFinderData) ? "oui" : "NON")}).");
    }

    private static void Check(MtpResponse r, string what)
    {
        if (!r.IsOk) throw new CameraOperationException($"Canon : {what} refusé ({Ptp.Describe(r.Code)})", r.Code);
    }

    /// <summary>Écrit une propriété EDSDK ; réessaie tant que l'appareil est occupé.</summary>
    private bool SetProp(uint prop, uint value)
    {
        // Retries at most 10 times with 100 ms pauses, so a busy camera is given about one second;
        // any other error gives up at once.
        for (int i = 0; i < 10; i++)
        {
            // Payload is three 32-bit words: the block length 12, the property code and the value.
            var r = Call(() => Dev.ExecuteWrite(OpSetDevicePropValueEx, U32Le(12, prop, value)));
            if (r.IsOk) return true;
            if (r.Code != Ptp.RespDeviceBusy)
            {
                Log.Warn($"Canon : réglage 0x{prop:X4} = {value} refusé ({Ptp.Describe(r.Code)}).");
                return false;
            }
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// Lit le carnet d'événements EDSDK et met à jour l'état connu :
    /// photo(s) ajoutée(s), changements de valeur, nouvelle liste de valeurs proposées.
    /// </summary>
    private List<uint> ReadEvents()
    {
        var added = new List<uint>();
        // A failed read returns an empty list and leaves the known state unchanged.
        var r = Call(() => Dev.ExecuteRead(OpGetEvent));
        if (!r.IsOk) return added;
        var d = r.Data;
        int off = 0;
        // Each record starts with a 32-bit size and a 32-bit type; a record of size 12 and type
        // EvObjectAddedEx, for example, carries the object handle at offset 8.
        while (off + 8 <= d.Length)
        {
            uint size = BitConverter.ToUInt32(d, off);
            uint type = BitConverter.ToUInt32(d, off + 4);
            // Parsing stops on a size below the header, on a record running past the buffer, or on
            // the 8-byte record with type 0 that ends the log.
            if (size < 8 || off + (long)size > d.Length || (size == 8 && type == 0)) break;

            if (type is EvObjectAddedEx or EvObjectAddedEx64)
            {
                if (size >= 12) added.Add(BitConverter.ToUInt32(d, off + 8));
            }
            else if (type == EvPropValueChanged && size >= 16)
            {
                uint prop = BitConverter.ToUInt32(d, off + 8);
                uint value = BitConverter.ToUInt32(d, off + 12);
                // The battery value goes to _battery instead of _values, so it never shows up
                // among the settings.
                if (prop == PropBatteryLevel) _battery = BatteryPercent(value);
                else _values[prop] = Normalize(prop, value);
            }
            else if (type == EvAvailListChanged && size >= 20)
            {
                uint prop = BitConverter.ToUInt32(d, off + 8);
                uint n = BitConverter.ToUInt32(d, off + 16);
                var list = new List<long>();
                // Reads at most n values and never beyond the record: a record of size 32 holds at
                // most (32 − 20) / 4 = 3 values, even if n claims more.
                for (int i = 0; i < n && off + 20 + (i + 1) * 4 <= off + size; i++)
                    list.Add(Normalize(prop, BitConverter.ToUInt32(d, off + 20 + i * 4)));
                _avail[prop] = list;
            }
            // Advancing by the record size skips event types the code does not handle.
            off += (int)size;
        }
        return added;
    }

    /// <summary>Cette propriété est annoncée en octet signé : on la ramène en octet non signé.</summary>
    private static long Normalize(uint prop, uint raw) => prop == CameraSettings.CanonExposureComp ? raw & 0xFF : raw;

    public override IReadOnlyList<CameraSetting> ReadSettings()
    {
        // Les réglages Canon sont connus par les événements lus via OP_GetEvent.
        ReadEvents();
        var result = new List<CameraSetting>();
        // Only properties that ReadEvents has already reported appear in the result; the others
        // are skipped silently.
        foreach (ushort code in CameraSettings.Canon)
        {
            if (!_values.TryGetValue(code, out long current)) continue;
            // With no known list, or an empty one, the current value alone becomes the allowed
            // list, which makes the setting read-only.
            var allowed = _avail.TryGetValue(code, out var list) && list.Count > 0 ? list : new List<long> { current };
            result.Add(new CameraSetting { Code = code, Name = CameraSettings.Name(code), Current = current, Allowed = allowed, Writable = allowed.Count > 1 });
        }
        return result;
    }

    public override string? ApplySetting(ushort code, long value)
    {
        // Checks run in order: a supported code, a value known to the camera, no change needed,
        // then membership in the allowed list when one is known.
        if (Array.IndexOf(CameraSettings.Canon, code) < 0) return "non pris en charge par les Canon";
        ReadEvents();
        if (!_values.TryGetValue(code, out long current)) return "réglage absent sur ce boîtier";
        if (current == value) return null;
        // When no allowed list has arrived yet, the write is attempted without validation.
        if (_avail.TryGetValue(code, out var allowed))
        {
            if (allowed.Count <= 1) return "non modifiable dans ce mode (molette sur M ?)";
            if (!allowed.Contains(value)) return "valeur non proposée par l'objectif ou le mode actuel";
        }
        // For exposure compensation the byte is sign-extended. For example, 248 (0xF8) becomes
        // (sbyte)−8 and is sent as 0xFFFFFFF8, which Normalize turns back into 248 when the camera
        // reports it.
        uint raw = code == CameraSettings.CanonExposureComp ? unchecked((uint)(sbyte)(byte)value) : (uint)value;
        if (!SetProp(code, raw)) return "refusé par l'appareil (molette sur M ?)";
        // Waits up to about one second for an event confirming the new value, only to log it; the
        // result is null whether or not the confirmation arrives.
        for (int i = 0; i < 10; i++)
        {
            Thread.Sleep(100);
            ReadEvents();
            if (_values.TryGetValue(code, out long now) && now == value) { Log.Info($"Canon : {CameraSettings.Name(code)} = {CameraSettings.Format(code, value)}."); return null; }
        }
        return null; // l'écriture est partie : l'état réel sera relu au rafraîchissement
    }

    private static int? BatteryPercent(uint raw)
    {
        // Values above 100 are not taken as a percentage and clear the level to null.
        if (raw <= 100) return (int)raw;
        return null;
    }

    public override int? GetBatteryLevel() => _battery;

    // ————————————————————————————————————————————————————————————————————————
    // Aperçu en direct
    // ————————————————————————————————————————————————————————————————————————

    public override void StartLiveView()
    {
        // Calling it while live view is already active does nothing, so GetLiveViewFrame can call
        // it freely.
        if (_liveView) return;
        if (!Supports(OpGetViewFinderData)) throw new CameraOperationException("Ce boîtier Canon ne propose pas l'aperçu en direct par USB.", 0);
        // Mode d'aperçu photo, puis sortie de l'aperçu vers le PC.
        SetProp(PropEvfMode, 1);
        // Only the output-device write is checked, and _liveView is set only after it succeeds, so
        // a refused start can be retried.
        if (!SetProp(PropEvfOutputDevice, 2)) throw new CameraOperationException("Canon : aperçu en direct refusé (molette sur un mode créatif P/Av/Tv/M ?)", 0);
        _liveView = true;
        // Gives the camera time before the first frame request.
        Thread.Sleep(300);
    }

    /// <summary>
    /// _liveView is cleared before the write, so the flag is off even if the camera refuses to stop
    /// the output.
    /// </summary>
    public override void StopLiveView() { if (!_liveView) return; _liveView = false; SetProp(PropEvfOutputDevice, 0); }

    public override byte[]? GetLiveViewFrame()
    {
        if (!_liveView) StartLiveView();
        // The second argument is passed to ExecuteRead along with the operation.
        var r = Call(() => Dev.ExecuteRead(OpGetViewFinderData, 0x0020_0000));
        // Returning null instead of throwing lets the caller simply ask again for the next frame.
        if (r.Code is Ptp.RespDeviceBusy or RespNotReady) return null; // pas encore d'image, ou aperçu interrompu par l'appareil
        if (!r.IsOk) throw new CameraOperationException("Image d'aperçu Canon : " + Ptp.Describe(r.Code), r.Code);
        var data = r.Data;
        int off = 0;
        // The reply is a sequence of size/type blocks like the event log; a block of type 1 is
        // returned as the frame without its 8-byte header.
        while (off + 8 <= data.Length)
        {
            int size = (int)BitConverter.ToUInt32(data, off);
            uint type = BitConverter.ToUInt32(data, off + 4);
            if (size < 8 || off + size > data.Length) break;
            if (type == 1)
            {
                var jpg = new byte[size - 8];
                Buffer.BlockCopy(data, off + 8, jpg, 0, jpg.Length);
                return jpg;
            }
            off += size;
        }
        // When no type 1 block is found, the buffer is searched for a JPEG start marker instead,
        // giving null if there is none.
        return ExtractJpeg(data);
    }

    // ————————————————————————————————————————————————————————————————————————
    // Prise de vue
    // ————————————————————————————————————————————————————————————————————————

    public override byte[] Capture()
    {
        // On vide le carnet d'événements d'abord : seules les photos ajoutées APRÈS le déclenchement
        // comptent (sinon une photo faite sur place en mode libre serait prise pour la nôtre).
        ReadEvents();
        MtpResponse r;
        // RemoteReleaseOn is preferred when available; it is followed by two release-off calls
        // whose results are ignored, and only the release-on result decides success.
        if (Supports(OpRemoteReleaseOn))
        {
            r = Call(() => Dev.Execute(OpRemoteReleaseOn, 0x03, 0x00));
            // Relâchement systématique du déclencheur.
            Call(() => Dev.Execute(OpRemoteReleaseOff, 0x03));
            Call(() => Dev.Execute(OpRemoteReleaseOff, 0x01));
        }
        else r = Call(() => Dev.Execute(OpRemoteRelease));

        if (!r.IsOk) throw new CameraOperationException("Déclenchement Canon refusé : " + Ptp.Describe(r.Code) + (r.Code is 0xA00B or Ptp.RespDeviceBusy ? " (mise au point impossible ?)" : ""), r.Code);

        var sw = Stopwatch.StartNew();
        // Polls for up to 15 s with 80 ms pauses; each ReadEvents call returns only objects added
        // since the previous read.
        while (sw.Elapsed < TimeSpan.FromSeconds(15))
        {
            foreach (uint h in ReadEvents())
            {
                byte[]? jpg = TryDownloadJpeg(h);
                // Sent for every added handle, including non-JPEG ones that were skipped, before
                // looking at the next one.
                Call(() => Dev.Execute(OpTransferComplete, h));
                if (jpg != null) { Log.Info($"Photo Canon reçue ({jpg.Length / 1024} Ko)."); return jpg; }
            }
            Thread.Sleep(80);
        }
        throw new CameraOperationException("La photo Canon n'est pas arrivée (délai dépassé). Vérifiez que l'appareil est en JPEG.", 0);
    }

    public override void Dispose()
    {
        // Modes are left in the reverse order of Init; any failure is ignored so that the device
        // is still disposed.
        try { StopLiveView(); Call(() => Dev.Execute(OpSetEventMode, 0)); Call(() => Dev.Execute(OpSetRemoteMode, 0)); } catch { }
        Dev.Dispose();
    }
}
