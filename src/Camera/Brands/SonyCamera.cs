/*
 * Drives a Sony body through PTP vendor operations: `TryConnect` opens the first device whose
 * manufacturer contains "Sony" and runs a handshake before returning the camera. After that,
 * capture, live view and settings all go through the base class's `Call` and `Dev`. Settings come
 * from one bulk property read that `ReadAllProps` parses into `SonyProp` records. `ApplySetting`,
 * `WaitFor` and `PhotoWaiting` re-read that whole block each time they poll, so every poll is a
 * full round trip.
 */
using System.Diagnostics;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Brands;

/// <summary>
/// Sony en PC Remote (SDIO).
///
/// Les propriétés de Sony n'ont pas les mêmes codes que les autres marques.
/// </summary>
internal sealed class SonyCamera : PtpCameraBase
{
    // --- Sony SDIO ---
    private const ushort OpSdioConnect = 0x9201, OpGetSdioExtDeviceInfo = 0x9202, OpSetControlDeviceA = 0x9205, OpSetControlDeviceB = 0x9207, OpGetAllDevicePropData = 0x9209;
    private const ushort OpGetObject = 0x1009;
    // Les propriétés Sony sont à part.
    private const uint PropAutofocus = 0xD2C1;
    private const uint PropShutter = 0xD2C2;
    // L'appareil annonce ici qu'il a une photo prête.
    private const ushort PropObjectInMemory = 0xD215;
    // La dernière photo prise par l'appareil.
    private const uint CapturedImageHandle = 0xFFFFC001;
    // La vidéo en direct se lit comme un objet sous cette poignée.
    private const uint LiveViewHandle = 0xFFFFC002;

    private SonyCamera(Wpd.MtpDevice dev, PtpDeviceInfo info)
        : base(dev, info, "Sony") { }

    /// <summary>
    /// Returns null both when no matching device is found and when the handshake throws; in the
    /// second case the opened device is disposed first so it is not left held.
    /// </summary>
    public static SonyCamera? TryConnect()
    {
        var open = OpenFirst(CameraBrand.Sony,
            i => i.Manufacturer.Contains("Sony", StringComparison.OrdinalIgnoreCase));
        if (open == null) return null;
        var cam = new SonyCamera(open.Value.Device, open.Value.Info);
        try { cam.Init(); return cam; }
        catch (Exception ex) { Log.Warn("Sony : initialisation impossible : " + ex.Message); cam.Dev.Dispose(); return null; }
    }

    private void Init()
    {
        if (!Supports(OpSdioConnect))
            throw new CameraOperationException("mode « PC Remote » absent : sur l'appareil, réglez Connexion USB = PC Remote", 0);
        // The three connect phases run in order 1, 2, 3 with the extended-info read between them;
        // only the result of phase 3 is checked, so a refusal at that step is what aborts the
        // connection.
        Call(() => Dev.ExecuteRead(OpSdioConnect, 1, 0, 0));
        Call(() => Dev.ExecuteRead(OpSdioConnect, 2, 0, 0));
        Call(() => Dev.ExecuteRead(OpGetSdioExtDeviceInfo, 200));
        var r = Call(() => Dev.ExecuteRead(OpSdioConnect, 3, 0, 0));
        if (!r.IsOk) throw new CameraOperationException("connexion PC Remote refusée (" + Ptp.Describe(r.Code) + ")", r.Code);
        Log.Info("Sony prêt : " + Description + ".");
    }

    // La commande Sony passe par une liste fermée de codes courts, pas par un
    // code de propriété libre.
    private void Control(uint prop, ushort value)
    {
        // The value goes out as the two bytes from `BitConverter` with the property code as
        // parameter; a refused command is only logged, so callers carry on regardless.
        var r = Call(() => Dev.ExecuteWrite(OpSetControlDeviceB, BitConverter.GetBytes(value), prop));
        if (!r.IsOk) Log.Warn($"Sony : commande 0x{prop:X4} = {value} : {Ptp.Describe(r.Code)}");
    }

    public override void StartLiveView() { /* l'appareil sert le direct sans préparation */ }
    public override void StopLiveView() { }

    public override byte[]? GetLiveViewFrame()
    {
        // The reply starts with a header whose first two 32-bit words are read as the offset and
        // size of the JPEG inside the buffer.
        var r = Call(() => Dev.ExecuteRead(OpGetObject, LiveViewHandle));
        if (!r.IsOk || r.Data.Length < 16) return null;
        uint dataOffset = BitConverter.ToUInt32(r.Data, 0), dataSize = BitConverter.ToUInt32(r.Data, 4);
        // The slice is used only when it lies inside the buffer and starts with the JPEG start
        // marker 0xFF 0xD8; for example offset 16 and size 5000 need at least 5016 bytes.
        if (dataOffset > 0 && dataSize > 0 && dataOffset + dataSize <= r.Data.Length
            && r.Data[(int)dataOffset] == 0xFF && r.Data[(int)dataOffset + 1] == 0xD8)
        {
            var frame = new byte[dataSize];
            Buffer.BlockCopy(r.Data, (int)dataOffset, frame, 0, (int)dataSize);
            return frame;
        }
        // Any other layout falls back to `ExtractJpeg` on the whole reply.
        return ExtractJpeg(r.Data);
    }

    /// <summary>
    /// Codes are set to 2 and back to 1, with the shutter pair nested inside the autofocus pair and
    /// short sleeps giving the body time to react between steps.
    /// </summary>
    public override byte[] Capture()
    {
        // La mise au point se fait d'abord pour que l'obturateur ne déclenche pas à vide.
        Control(PropAutofocus, 0x0002);
        Thread.Sleep(250);
        Control(PropShutter, 0x0002);
        Thread.Sleep(120);
        Control(PropShutter, 0x0001);
        Control(PropAutofocus, 0x0001);
        // L'appareil signale la photo prête par un drapeau dans ses propriétés.
        // On attend avant de demander l'image.
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms for up to 15 seconds, downloading only once the ready flag is seen,
        // then makes one last unconditional download attempt before throwing.
        while (sw.Elapsed < TimeSpan.FromSeconds(15))
        {
            if (PhotoWaiting())
            {
                var b = TryDownloadJpeg(CapturedImageHandle);
                if (b != null) { Log.Info($"Photo Sony reçue ({b.Length / 1024} Ko)."); return b; }
            }
            Thread.Sleep(100);
        }
        return TryDownloadJpeg(CapturedImageHandle)
            ?? throw new CameraOperationException("La photo Sony n'est pas arrivée : réglez « Dest. sauvegarde » sur PC, et le format en JPEG.");
    }

    // -----------------------------------------------------------------
    //  Réglages Sony
    // -----------------------------------------------------------------

    private Dictionary<ushort, SonyProp> ReadAllProps()
    {
        var props = new Dictionary<ushort, SonyProp>();
        var r = Call(() => Dev.ExecuteRead(OpGetAllDevicePropData));
        if (!r.IsOk || r.Data.Length < 8) return props;
        var d = r.Data;
        // The first 8 bytes are the block header, so records start at offset 8.
        int p = 8; // [longueur][compte]
        try
        {
            // Each record is code (2 bytes), type (2), writable flag, get flag, factory value,
            // current value, then a form byte that decides what follows.
            while (p + 6 <= d.Length)
            {
                ushort code = BitConverter.ToUInt16(d, p);
                ushort type = BitConverter.ToUInt16(d, p + 2);
                byte writable = d[p + 4], get = d[p + 5];
                p += 6;
                Skip(d, ref p, type); // valeur d'usine
                var current = Value(d, ref p, type);
                byte form = d[p++];
                var allowed = new List<long>();
                if (form == 1)
                {
                    var min = Value(d, ref p, type); var max = Value(d, ref p, type); var step = Value(d, ref p, type);
                    if (min.HasValue && max.HasValue && step is > 0)
                    {
                        long steps = (max.Value - min.Value) / step.Value;
                        // A range form is expanded into explicit values only up to 400 steps; for
                        // example min 0, max 10, step 2 gives 0, 2, 4, 6, 8, 10, while a larger
                        // range leaves the list empty.
                        if (steps <= 400) for (long v = min.Value; v <= max.Value; v += step.Value) allowed.Add(v);
                    }
                }
                else if (form == 2)
                {
                    // An enumeration form carries a 16-bit count followed by that many values;
                    // values that decode to null are dropped.
                    ushort n = BitConverter.ToUInt16(d, p); p += 2;
                    for (int i = 0; i < n; i++) { var value = Value(d, ref p, type); if (value != null) allowed.Add(value.Value); }
                }
                // Records whose current value is null, such as string-typed ones, are parsed past
                // but not stored; a later duplicate code overwrites the earlier one.
                if (current != null) props[code] = new SonyProp(code, type, writable == 1 && get == 1, current.Value, allowed);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or NotSupportedException) { }
        // A parse error stops reading but keeps every property gathered before it.
        return props;
    }

    /// <summary>
    /// Maps the type code to its byte width; -1 marks a type that `Value` cannot step over.
    /// </summary>
    private static int SizeOf(ushort type) => type switch { 0x01 or 0x02 => 1, 0x03 or 0x04 => 2, 0x05 or 0x06 => 4, 0x07 or 0x08 => 8, 0x09 or 0x0A => 16, _ => -1 };
    private static void Skip(byte[] d, ref int p, ushort type) => Value(d, ref p, type);
    private static long? Value(byte[] d, ref int p, ushort type)
    {
        // A string value is a length byte followed by that many 2-byte units, skipped here and
        // reported as null.
        if (type == 0xFFFF) { byte n = d[p++]; p += n * 2; return null; }
        int sz = SizeOf(type);
        if (sz < 0) throw new NotSupportedException();
        // Types 0x09 and 0x0A advance the position by 16 bytes but yield null, as do strings.
        long? v = type switch { 0x01 => (sbyte)d[p], 0x02 => d[p], 0x03 => BitConverter.ToInt16(d, p), 0x04 => BitConverter.ToUInt16(d, p), 0x05 => BitConverter.ToInt32(d, p), 0x06 => BitConverter.ToUInt32(d, p), 0x07 => BitConverter.ToInt64(d, p), 0x08 => BitConverter.ToInt64(d, p), _ => null };
        p += sz;
        return v;
    }

    public override IReadOnlyList<CameraSetting> ReadSettings()
    {
        var props = ReadAllProps();
        var list = new List<CameraSetting>();
        // The result keeps the order of `CameraSettings.Sony`, and a property with no allowed list
        // gets a list holding only its current value.
        foreach (var code in CameraSettings.Sony)
            if (props.TryGetValue(code, out var pr))
                list.Add(new CameraSetting { Code = code, Name = CameraSettings.Name(code), Current = pr.Current, Allowed = pr.Allowed.Count > 0 ? pr.Allowed : [pr.Current], Writable = pr.Writable });
        return list;
    }

    /// <summary>
    /// Returns null on success and a French message on refusal; nothing is sent if the value is
    /// already current or the property is read-only.
    /// </summary>
    public override string? ApplySetting(ushort code, long value)
    {
        if (Array.IndexOf(CameraSettings.Sony, code) < 0) return "non pris en charge par les Sony";
        if (!ReadAllProps().TryGetValue(code, out var prop)) return "réglage absent sur ce boîtier";
        if (prop.Current == value) return null;
        if (!prop.Writable) return "non modifiable dans ce mode (molette sur M ?)";

        // Les réglages de 1, 2 ou 4 octets s'essaient d'abord en écriture
        // directe de la valeur.
        int size = SizeOf(prop.Type);
        // Only 1, 2 and 4-byte types try the direct write, and that path counts only if the body
        // reports the target value within 800 ms.
        if (size is 1 or 2 or 4 && Call(() => Dev.ExecuteWrite(OpSetControlDeviceA, CameraSettings.Encode(prop.Type, value), code)).IsOk)
        {
            if (WaitFor(code, value, 800) == value) return Done(code, value);
        }

        // Sinon on tourne la molette d'un cran à la fois vers la valeur
        // cible ; si un cran éloigne de la cible, on inverse le sens. Après
        // trois crans sans effet, on abandonne.
        bool invert = false;
        int stuck = 0;
        // Stepping starts from a fresh read so that a failed direct write that still moved the
        // value is taken into account.
        long current = ReadAllProps().TryGetValue(code, out var cur) ? cur.Current : prop.Current;
        for (int i = 0; i < 60 && current != value; i++)
        {
            bool up = Rank(code, value, prop.Allowed) > Rank(code, current, prop.Allowed);
            if (invert) up = !up;
            // One step is a single byte, 0x01 for up and 0xFF for down, sent with the stepping
            // operation.
            Call(() => Dev.ExecuteWrite(OpSetControlDeviceB, new byte[] { up ? (byte)0x01 : (byte)0xFF }, code));
            // Waits for any change from the previous value rather than for the target, since each
            // step moves by one notch.
            long now = WaitFor(code, current, 600, changed: true) ?? current;
            // Three steps in a row with no change end the loop; at most 60 steps are tried in
            // total.
            if (now == current)
            { if (++stuck >= 3) break; continue; }
            stuck = 0;
            // If a step moved further from the target in rank, the direction is flipped for the
            // next steps, which covers lists ordered opposite to the codes.
            if (Math.Abs(Rank(code, value, prop.Allowed) - Rank(code, now, prop.Allowed)) > Math.Abs(Rank(code, value, prop.Allowed) - Rank(code, current, prop.Allowed)))
                invert = !invert;
            current = now;
        }
        if (current != value) return "valeur non atteinte (réglage bloqué par le mode de l'appareil ?)";
        return Done(code, value);
    }

    private string? Done(ushort code, long value)
    {
        Log.Info($"Sony : {CameraSettings.Name(code)} = {CameraSettings.Format(code, value)}.");
        return null;
    }

    /// <summary>
    /// Polls every 80 ms until the value matches, or differs when `changed` is set; it reads at
    /// least once and returns the last value seen, or null if the property never appeared.
    /// </summary>
    private long? WaitFor(ushort code, long value, int ms, bool changed = false)
    {
        var sw = Stopwatch.StartNew();
        long? cur = null;
        do
        {
            Thread.Sleep(80);
            if (ReadAllProps().TryGetValue(code, out var p)) cur = p.Current;
            if (cur != null && (changed ? cur.Value != value : cur.Value == value)) return cur;
        }
        while (sw.ElapsedMilliseconds < ms);
        return cur;
    }

    // Où la commande a intérêt à pousser : vers l'indice de la valeur cible
    // dans son jeu. Les fractionnaires se comparent par leur délai.
    private static double Rank(ushort code, long v, List<long> allowed)
    {
        // The position in the allowed list is the rank whenever the value is in it, so ranks
        // follow the list order.
        int i = allowed.IndexOf(v);
        if (i >= 0) return i;
        // For shutter, the high and low 16 bits are divided, so 0x000100FA ranks as 1/250 = 0.004
        // and zero ranks as 1e6; for ISO only the low 24 bits count, and all-ones ranks 0.
        return code switch { CameraSettings.SonyShutter => v == 0 ? 1e6 : ((v >> 16) & 0xFFFF) / (double)Math.Max(1L, v & 0xFFFF), CameraSettings.SonyIso => (v & 0xFFFFFF) == 0xFFFFFF ? 0 : v & 0xFFFFFF, _ => v };
    }

    // Le drapeau que l'appareil lève dès qu'une photo est prête.
    // À défaut, on le cherche directement dans le bloc brut des propriétés.
    private bool PhotoWaiting()
    {
        // The flag counts as set above 0x8000 when the parsed read finds it.
        if (ReadAllProps().TryGetValue(PropObjectInMemory, out var prop)) return prop.Current > 0x8000;
        var r = Call(() => Dev.ExecuteRead(OpGetAllDevicePropData));
        if (!r.IsOk || r.Data.Length < 8) return false;
        var d = r.Data;
        // When parsing fails, a byte scan looks for the code with type 4 and reads the 16-bit
        // value at offset +8, just past code, type, the two flags and the 2-byte factory value.
        for (int p = 8; p + 8 < d.Length; p++)
            if (BitConverter.ToUInt16(d, p) == PropObjectInMemory && BitConverter.ToUInt16(d, p + 2) == 4)
                return BitConverter.ToUInt16(d, p + 8) > 0x8000;
        return false;
    }

    /// <summary>
    /// `Writable` is true only when both the writable byte and the get byte equal 1.
    /// </summary>
    private sealed record SonyProp(ushort Code, ushort Type, bool Writable, long Current, List<long> Allowed);
}
