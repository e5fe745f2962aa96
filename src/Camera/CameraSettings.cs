/*
 * Turns PTP camera property codes and raw values into French display labels, and reads or writes
 * the property descriptors that cameras return for GetDevicePropDesc. ParseDescriptor turns a
 * descriptor into a CameraSetting with its current and allowed values, and CameraSetting.Label
 * sends each value back through Format for display. Encode and TypeOf let a caller write a value
 * in the same data type the descriptor declared. The order of Supported also drives
 * CameraService.ApplySavedSettings, which looks up each code as four hex digits in the saved
 * settings and applies them in that order. The Standard, Canon and Sony arrays choose which codes
 * are read for each brand.
 */
using System.Globalization;

namespace NorlaZa.Borne.Camera;

/// <summary>
/// Réglages d'appareil photo communs : la plupart passent par tous les constructeurs (PTP standard —
/// sensibilité, ouverture, vitesse, balance des blancs, correction d'exposition), et chaque marque
/// ajoute les siens. Codes et valeurs viennent directement des catalogues PTP des boîtiers (GetDevicePropDesc).
/// </summary>
public static class CameraSettings
{
    // Propriétés PTP standard.
    public const ushort WhiteBalance = 0x5005;
    /// <summary>
    /// Format reads this value in hundredths, so 560 means f/5.6.
    /// </summary>
    public const ushort FNumber = 0x5007;
    /// <summary>
    /// Format reads this value in ten-thousandths of a second, so 40 means 1/250 s.
    /// </summary>
    public const ushort ExposureTime = 0x500D;
    public const ushort Iso = 0x500F;
    /// <summary>
    /// Format reads this value in thousandths of a stop, so 333 means +0.3 EV.
    /// </summary>
    public const ushort ExposureBias = 0x5010;

    // Propriétés constructeur.
    public const ushort NikonIsoAuto = 0xD054;     // Nikon : sensibilité auto activée/désactivée
    /// <summary>
    /// Canon values are opaque codes that Format looks up in CanonTables; a code missing from the
    /// table prints in hex.
    /// </summary>
    public const ushort CanonAperture = 0xD101;    // Canon : codes internes opaques
    public const ushort CanonShutter = 0xD102;
    public const ushort CanonIso = 0xD103;
    public const ushort CanonExposureComp = 0xD104;
    public const ushort CanonWhiteBalance = 0xD109;
    public const ushort SonyIso = 0xD21E;          // Sony : 24 bits bas = ISO courant (0xFFFFFF = automatique)
    public const ushort SonyShutter = 0xD20D;      // Sony : 16 bits hauts/bas = numérateur/dénominateur (s)

    /// <summary>Réglages proposés dans le panneau Réglages, quelle que soit la marque connectée.</summary>
    public static readonly (ushort Code, string Name)[] Supported =
    {
        (NikonIsoAuto, "ISO automatique"),
        (Iso, "Sensibilité (ISO)"),
        (CanonIso, "Sensibilité (ISO)"),
        (SonyIso, "Sensibilité (ISO)"),
        (FNumber, "Ouverture"),
        (CanonAperture, "Ouverture"),
        (ExposureTime, "Vitesse d'obturation"),
        (CanonShutter, "Vitesse d'obturation"),
        (SonyShutter, "Vitesse d'obturation"),
        (WhiteBalance, "Balance des blancs"),
        (CanonWhiteBalance, "Balance des blancs"),
        (ExposureBias, "Correction d'exposition"),
        (CanonExposureComp, "Correction d'exposition"),
    };

    /// <summary>Codes des réglages lus selon la marque de l'appareil.</summary>
    public static readonly ushort[] Standard = { NikonIsoAuto, Iso, FNumber, ExposureTime, WhiteBalance, ExposureBias };
    /// <summary>
    /// Canon reads only its own codes, while Sony mixes its own ISO and shutter codes with the
    /// standard aperture, white balance and bias codes.
    /// </summary>
    public static readonly ushort[] Canon = { CanonIso, CanonAperture, CanonShutter, CanonWhiteBalance, CanonExposureComp };
    public static readonly ushort[] Sony = { SonyIso, FNumber, SonyShutter, WhiteBalance, ExposureBias };

    /// <summary>Nom du réglage ; un code inconnu sort en hexadécimal plutôt que vide.</summary>
    public static string Name(ushort code) => Supported.FirstOrDefault(s => s.Code == code).Name ?? $"0x{code:X4}";

    /// <summary>Valeur du catalogue PTP traduite en français (ISO 200, f/5.6, 1/250 s, +0.3 IL…).</summary>
    public static string Format(ushort code, long v)
    {
        // The fr-FR culture puts a comma in decimals, so 5.6 prints as "5,6".
        var fr = CultureInfo.GetCultureInfo("fr-FR");
        switch (code)
        {
            case Iso:
                return "ISO " + v;
            case FNumber:
                // Whole hundreds print with no decimals: 800 gives "f/8" and 560 gives "f/5,6".
                return "f/" + ((v % 100 == 0 ? (v / 100).ToString(fr) : (v / 100.0).ToString("0.#", fr)));
            case ExposureTime:
                // These sentinels are tested before the range checks, because otherwise they would
                // print as very long times in seconds.
                if (v == uint.MaxValue || v == int.MaxValue) return "Pose B";
                if (v == 4294967293L) return "Pose T";
                // Zero or negative values print raw, which also keeps the division below from
                // running on zero.
                if (v <= 0) return v.ToString(fr);
                // One second or more prints as seconds: 25000 gives "2,5 s".
                if (v >= 10000) return (v / 10000.0).ToString("0.#", fr) + " s";
                // Shorter times print as a rounded reciprocal: 40 gives 10000/40 = 250, so
                // "1/250", and 30 gives 333.3, so "1/333".
                return "1/" + Math.Round(10000.0 / v).ToString(fr);
            case ExposureBias:
                // -667 gives "−0,7 IL" with a Unicode minus sign, and zero gives "±0,0 IL".
                var ev = v / 1000.0;
                return (ev > 0 ? "+" : ev < 0 ? "−" : "±") + Math.Abs(ev).ToString("0.0", fr) + " IL";
            case NikonIsoAuto:
                // Any value other than zero counts as enabled.
                return v == 0 ? "Désactivé" : "Activé";
            case WhiteBalance:
                // Named codes are tested first, then 1 to 7 index the array at v-1, and any other
                // value prints in hex as "Mode X".
                return v switch
                {
                    32784 => "Nuageux", 32785 => "Ombre", 32786 => "Température de couleur", 32787 => "Pré-réglage",
                    32790 => "Lampes à vapeur", 32791 => "Automatique (ambiance chaude)",
                    >= 32769 and <= 32774 => "Fluorescent",
                    >= 32800 and <= 32803 => "Personnalisée",
                    _ => v >= 1 && v <= 7 ? new[] { "Manuelle", "Automatique", "Une touche", "Lumière du jour", "Fluorescent", "Incandescent", "Flash" }[v - 1] : $"Mode {v:X}",
                };
            // Canon (codes internes opaques)
            case CanonIso:
                // Zero means automatic and is tested before the table lookup.
                return v == 0 ? "ISO automatique" : CanonTables.Iso.TryGetValue(v, out var i) ? "ISO " + i : $"Code {v:X}";
            case CanonAperture:
                return CanonTables.Aperture.TryGetValue(v, out var a) ? "f/" + a : $"Code {v:X}";
            case CanonShutter:
                return CanonTables.Shutter.TryGetValue(v, out var s) ? s : $"Code {v:X}";
            case CanonExposureComp:
                // Here the label is computed from the value, not looked up.
                return CanonTables.ExposureComp(v);
            case CanonWhiteBalance:
                // Unlike the other Canon fallbacks, an unknown white balance code prints in
                // decimal.
                return CanonTables.WhiteBalance.TryGetValue(v, out var wb) ? wb : $"Mode {v}";
            // Sony
            case SonyIso:
                // The low 24 bits hold the ISO and any higher bit adds "(multi-vues)": 0x01000190
                // gives "ISO 400 (multi-vues)".
                var curIso = v & 0xFFFFFF;
                return curIso == 0xFFFFFF ? "ISO automatique" : "ISO " + curIso + (v >> 24 != 0 ? " (multi-vues)" : "");
            case SonyShutter:
                // Zero is tested before the split, so it never reaches the "Code" fallback.
                if (v == 0) return "Pose B";
                // 0x000100FA splits into 1 and 250, giving "1/250", and 0x000D000A gives 13/10,
                // which prints "1,3 s".
                var num = (v >> 16) & 0xFFFF;
                var den = v & 0xFFFF;
                // A zero numerator or denominator has no meaning as a time, and would also divide
                // by zero below.
                if (num == 0 || den == 0) return $"Code {v:X}";
                return num == 1 && den > 1 ? "1/" + den : ((double)num / den).ToString("0.#", fr) + " s";
            default:
                // Codes with no rule print as a plain decimal number.
                return v.ToString(fr);
        }
    }

    /// <summary>Catalogue d'un réglage (GetDevicePropDesc) : type, valeur courante et valeurs autorisées.</summary>
    internal static CameraSetting ParseDescriptor(byte[] data)
    {
        // Fields are read in a fixed order: property code, data type, writable byte, default
        // value, current value, then an optional form byte. A data type that ReadValue does not
        // handle throws and stops the whole parse.
        var r = new PtpReader(data, 0);
        var code = r.U16();
        var type = r.U16();
        var writable = r.U8();
        // The default value is read only to move the reader past it.
        ReadValue(r, type); // valeur par défaut
        var current = ReadValue(r, type);
        var allowed = new List<long>();
        // With no form byte, or an unknown form value, the allowed list stays empty.
        if (r.HasMore(1))
        {
            var form = r.U8();
            if (form == 1) // plage : min, max, pas
            {
                // A range is listed only if the step is positive and gives at most 400 steps: min
                // 0, max 100, step 5 gives 21 values. Otherwise the list stays empty.
                var min = ReadValue(r, type); var max = ReadValue(r, type); var step = ReadValue(r, type);
                if (step > 0 && (max - min) / step <= 400)
                    for (var v = min; v <= max; v += step) allowed.Add(v);
            }
            else if (form == 2) // liste
            {
                // A 16-bit count is followed by that many values of the declared type.
                var count = r.U16();
                for (var i = 0; i < count; i++) allowed.Add(ReadValue(r, type));
            }
        }
        // This keeps Allowed from ever being empty, because the current value fills it when no
        // values were found.
        if (allowed.Count == 0) allowed.Add(current);
        // The setting is writable only when the byte is exactly 1.
        return new CameraSetting { Code = code, Name = Name(code), Current = current, Writable = writable == 1, Allowed = allowed };
    }

    /// <summary>
    /// Signed types go through a cast so they sign-extend: the byte 0xFF reads as -1 with type 1
    /// and as 255 with type 2.
    /// </summary>
    internal static long ReadValue(PtpReader r, ushort type) => type switch
    {
        0x0001 => (sbyte)r.U8(),
        0x0002 => r.U8(),
        0x0003 => (short)r.U16(),
        0x0004 => r.U16(),
        0x0005 => (int)r.U32(),
        0x0006 => r.U32(),
        _ => throw new NotSupportedException($"Type de réglage PTP 0x{type:X4} non pris en charge"),
    };

    /// <summary>
    /// This is the reverse of ReadValue. It cuts the value down to the width of the type, and
    /// BitConverter writes the bytes in the machine's byte order.
    /// </summary>
    internal static byte[] Encode(ushort type, long value) => type switch
    {
        0x0001 or 0x0002 => new[] { (byte)value },
        0x0003 or 0x0004 => BitConverter.GetBytes((ushort)value),
        0x0005 or 0x0006 => BitConverter.GetBytes((uint)value),
        _ => throw new NotSupportedException($"Type de réglage PTP 0x{type:X4} non pris en charge"),
    };

    /// <summary>
    /// The data type sits in bytes 2 and 3, just after the 16-bit property code, which matches the
    /// order ParseDescriptor reads. The descriptor therefore needs at least 4 bytes.
    /// </summary>
    internal static ushort TypeOf(byte[] descriptor) => BitConverter.ToUInt16(descriptor, 2);
}

/// <summary>Catalogues Canon — codes internes opaques.</summary>
internal static class CanonTables
{
    /// <summary>Correction d'exposition : octet signé en huitièmes de cran (3 = 1/3 IL, 8 = 1 IL).</summary>
    public static string ExposureComp(long raw)
    {
        // Only the low byte counts, read as a signed number: 0xFD is -3, which gives "−1/3 IL".
        var b = (sbyte)(raw & 0xFF);
        if (b == 0) return "±0 IL";
        // 11 splits into 1 whole stop and 3 eighths, which gives "+1 1/3 IL", and 16 gives "+2
        // IL". A remainder of 1, 2, 6 or 7 stays in eighths, such as "6/8".
        var n = Math.Abs((int)b);
        var units = n / 8;
        var fraction = (n % 8) switch { 0 => "", 3 => "1/3", 4 => "1/2", 5 => "2/3", _ => $"{n % 8}/8" };
        var magnitude = units == 0 ? fraction : fraction.Length == 0 ? units.ToString() : $"{units} {fraction}";
        return (b > 0 ? "+" : "−") + magnitude + " IL";
    }

    /// <summary>
    /// The labels already use decimal commas, and Format puts "f/" in front of them. Some
    /// neighbouring codes share the same label.
    /// </summary>
    public static readonly Dictionary<long, string> Aperture = new()
    {
        [0x08] = "1", [0x0B] = "1,1", [0x0C] = "1,2", [0x0D] = "1,2", [0x10] = "1,4", [0x13] = "1,6",
        [0x14] = "1,8", [0x15] = "1,8", [0x18] = "2", [0x1B] = "2,2", [0x1C] = "2,5", [0x1D] = "2,5",
        [0x20] = "2,8", [0x23] = "3,2", [0x24] = "3,5", [0x25] = "3,5", [0x28] = "4", [0x2B] = "4,5",
        [0x2C] = "4,5", [0x2D] = "5", [0x30] = "5,6", [0x33] = "6,3", [0x34] = "6,7", [0x35] = "7,1",
        [0x38] = "8", [0x3B] = "9", [0x3C] = "9,5", [0x3D] = "10", [0x40] = "11", [0x43] = "13",
        [0x44] = "13", [0x45] = "14", [0x48] = "16", [0x4B] = "18", [0x4C] = "19", [0x4D] = "20",
        [0x50] = "22", [0x53] = "25", [0x54] = "27", [0x55] = "29", [0x58] = "32", [0x5B] = "36",
        [0x5C] = "38", [0x5D] = "40", [0x60] = "45", [0x63] = "51", [0x64] = "54", [0x65] = "57",
        [0x68] = "64", [0x6B] = "72", [0x6C] = "76", [0x6D] = "80", [0x70] = "91",
    };

    /// <summary>
    /// Format returns these labels exactly as stored.
    /// </summary>
    public static readonly Dictionary<long, string> Shutter = new()
    {
        [0x0C] = "Pose B", [0x10] = "30 s", [0x13] = "25 s", [0x14] = "20 s", [0x15] = "20 s", [0x18] = "15 s",
        [0x1B] = "13 s", [0x1C] = "10 s", [0x1D] = "10 s", [0x20] = "8 s", [0x23] = "6 s", [0x24] = "6 s",
        [0x25] = "5 s", [0x28] = "4 s", [0x2B] = "3,2 s", [0x2C] = "3 s", [0x2D] = "2,5 s", [0x30] = "2 s",
        [0x33] = "1,6 s", [0x34] = "1,5 s", [0x35] = "1,3 s", [0x38] = "1 s", [0x3B] = "0,8 s", [0x3C] = "0,7 s",
        [0x3D] = "0,6 s", [0x40] = "0,5 s", [0x43] = "0,4 s", [0x44] = "0,3 s", [0x45] = "0,3 s",
        [0x48] = "1/4", [0x4B] = "1/5", [0x4C] = "1/6", [0x4D] = "1/6", [0x50] = "1/8", [0x53] = "1/10",
        [0x54] = "1/10", [0x55] = "1/13", [0x58] = "1/15", [0x5B] = "1/20", [0x5C] = "1/20", [0x5D] = "1/25",
        [0x60] = "1/30", [0x63] = "1/40", [0x64] = "1/45", [0x65] = "1/50", [0x68] = "1/60", [0x6B] = "1/80",
        [0x6C] = "1/90", [0x6D] = "1/100", [0x70] = "1/125", [0x73] = "1/160", [0x74] = "1/180", [0x75] = "1/200",
        [0x78] = "1/250", [0x7B] = "1/320", [0x7C] = "1/350", [0x7D] = "1/400", [0x80] = "1/500", [0x83] = "1/640",
        [0x84] = "1/750", [0x85] = "1/800", [0x88] = "1/1000", [0x8B] = "1/1250", [0x8C] = "1/1500", [0x8D] = "1/1600",
        [0x90] = "1/2000", [0x93] = "1/2500", [0x94] = "1/3000", [0x95] = "1/3200", [0x98] = "1/4000",
        [0x9B] = "1/5000", [0x9C] = "1/6000", [0x9D] = "1/6400", [0xA0] = "1/8000",
    };

    /// <summary>ISO Canon : code interne → valeur.</summary>
    public static readonly Dictionary<long, int> Iso = new()
    {
        [0x40] = 50, [0x48] = 100, [0x4B] = 125, [0x4D] = 160, [0x50] = 200, [0x53] = 250, [0x55] = 320,
        [0x58] = 400, [0x5B] = 500, [0x5D] = 640, [0x60] = 800, [0x63] = 1000, [0x65] = 1250, [0x68] = 1600,
        [0x6B] = 2000, [0x6D] = 2500, [0x70] = 3200, [0x73] = 4000, [0x75] = 5000, [0x78] = 6400, [0x7B] = 8000,
        [0x7D] = 10000, [0x80] = 12800, [0x83] = 16000, [0x85] = 20000, [0x88] = 25600, [0x8B] = 32000,
        [0x8D] = 40000, [0x90] = 51200, [0x98] = 102400,
    };

    /// <summary>
    /// Keys are decimal codes, and a code not in the table is shown as "Mode n" by Format.
    /// </summary>
    public static readonly Dictionary<long, string> WhiteBalance = new()
    {
        [0] = "Automatique", [1] = "Lumière du jour", [2] = "Nuageux", [3] = "Incandescent",
        [4] = "Fluorescent", [5] = "Flash", [6] = "Personnalisée", [8] = "Ombre",
        [9] = "Température de couleur", [23] = "Automatique (priorité blanc)",
    };
}
