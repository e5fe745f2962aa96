/*
 * Holds the PTP operation, response, event and property codes, plus a helper that turns response
 * codes into French messages. PtpReader walks a byte buffer with one moving cursor, and
 * PtpDeviceInfo.Parse uses it to decode a GetDeviceInfo dataset in its fixed field order. Every
 * read advances the shared cursor, so fields must be read strictly in sequence, and fields that
 * are not kept are still read to step past them.
 */
namespace NorlaZa.Borne.Camera;

using System.Collections.Generic;
using System.Text;

/// <summary>
/// Codes du protocole PTP (ISO 15740) et extensions Nikon utilisés par la borne.
/// </summary>
internal static class Ptp
{
    // Opérations standard – ISO 15740, les mêmes sur tous les appareils.
    public const ushort OpGetDeviceInfo = 0x1001, OpGetObjectInfo = 0x1008,
                        OpGetObject = 0x1009, OpDeleteObject = 0x100B,
                        OpGetDevicePropDesc = 0x1014,
                        OpGetDevicePropValue = 0x1015, OpSetDevicePropValue = 0x1016;

    /// <summary>
    /// These two codes have no case in Describe, so they fall through to the hexadecimal default
    /// text.
    /// </summary>
    public const ushort RespAccessDenied = 0x200F, RespInvalidDevicePropValue = 0x201C;

    // Opérations Nikon.
    public const ushort NikonInitiateCaptureRecInSdram = 0x90C0,
                        NikonAfDrive = 0x90C1, NikonCheckEvent = 0x90C7,
                        NikonDeviceReady = 0x90C8, NikonStartLiveView = 0x9201,
                        NikonEndLiveView = 0x9202, NikonGetLiveViewImage = 0x9203,
                        NikonInitiateCaptureRecInMedia = 0x9207;

    public const ushort RespOk = 0x2001, RespGeneralError = 0x2002,
                        RespOperationNotSupported = 0x2005, RespDeviceBusy = 0x2019,
                        NikonRespHardwareError = 0xA001, NikonRespOutOfFocus = 0xA002,
                        NikonRespChangeCameraModeFailed = 0xA003, NikonRespInvalidStatus = 0xA004,
                        NikonRespNotLiveView = 0xA00B;           // 40971 – live view inactif

    // Événements PTP.
    public const ushort EvObjectAdded = 0x4002, EvCaptureComplete = 0x400D,
                        NikonEvObjectAddedInSdram = 0xC101, NikonEvCaptureCompleteRecInSdram = 0xC102;

    public const ushort PropBatteryLevel = 0x5001, FormatExifJpeg = 0x3801;

    /// Handle des objets Nikon capturés en SDRAM.
    public const uint NikonSdramObjectHandle = 0xFFFF0001;

    /// <summary>
    /// Known response codes map to French text; any other value, for example 0x2003, gives "code
    /// 0x2003" with four uppercase hex digits.
    /// </summary>
    public static string Describe(ushort code) => code switch
    {
        RespOk => "OK",
        RespGeneralError => "erreur générale",
        RespOperationNotSupported => "opération non prise en charge",
        RespDeviceBusy => "appareil occupé",
        NikonRespHardwareError => "erreur matérielle (objectif, batterie ?)",
        NikonRespOutOfFocus => "mise au point impossible",
        NikonRespChangeCameraModeFailed => "changement de mode refusé",
        NikonRespInvalidStatus => "état de l'appareil invalide (molette, menu ouvert, carte ?)",
        NikonRespNotLiveView => "live view inactif",
        _ => $"code 0x{code:X4}",
    };
}

/// Lecture séquentielle dans un tampon PTP (little-endian). Les textes y
/// sont stockés en UTF-16LE avec octet de longueur et terminaison nulle.
internal sealed class PtpReader
{
    private readonly byte[] _buffer;
    /// <summary>
    /// Cursor shared by every read method; each call moves it forward by exactly the bytes it
    /// consumed.
    /// </summary>
    private int _position;

    public PtpReader(byte[] buffer, int offset = 0) { _buffer = buffer; _position = offset; }

    /// <summary>
    /// Checks that count bytes remain from the cursor: with a 10-byte buffer at position 9,
    /// HasMore(1) is true and HasMore(2) is false.
    /// </summary>
    public bool HasMore(int count) => _position + count <= _buffer.Length;

    public byte U8() => _buffer[_position++];
    /// <summary>
    /// BitConverter uses the host's byte order, which matches the little-endian PTP layout on
    /// little-endian machines; it throws if fewer than two bytes remain.
    /// </summary>
    public ushort U16() { var v = BitConverter.ToUInt16(_buffer, _position); _position += 2; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(_buffer, _position); _position += 4; return v; }

    public string String()
    {
        // The length byte counts UTF-16 units including the terminating null: "D5" is stored as 3
        // followed by six bytes, all of which are read, and the trailing null is then trimmed.
        int len = U8();
        // A zero length consumes only the length byte itself.
        if (len == 0) return "";
        var s = Encoding.Unicode.GetString(_buffer, _position, len * 2);
        _position += len * 2;
        return s.TrimEnd('\0');
    }

    public ushort[] U16Array()
    {
        // A 32-bit count precedes the values, so a two-element array consumes 4 + 2×2 = 8 bytes.
        uint n = U32();
        var a = new ushort[n];
        for (uint i = 0; i < n; i++) a[i] = U16();
        return a;
    }
}

/// Informations d'appareil (PTP GetDeviceInfo).
internal sealed class PtpDeviceInfo
{
    /// <summary>
    /// Sets make "is this operation supported" checks direct; duplicate codes from the device
    /// collapse into one entry.
    /// </summary>
    public HashSet<ushort> Operations { get; init; } = [];
    public HashSet<ushort> Properties { get; init; } = [];
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string Version { get; init; } = "";
    public string SerialNumber { get; init; } = "";

    /// <summary>
    /// Fields are consumed in dataset order, and the serial number is read only if at least one
    /// byte is left, otherwise it stays empty.
    /// </summary>
    public static PtpDeviceInfo Parse(byte[] data)
    {
        var r = new PtpReader(data);
        r.U16();                                     // version
        r.U32();                                     // vendor extension id
        r.U16();                                     // vendor extension version
        r.String();                                  // vendor extension description
        r.U16();                                     // functional mode
        var ops = r.U16Array();
        r.U16Array();                                // événements
        var props = r.U16Array();
        r.U16Array(); r.U16Array();                  // formats de capture et d'image
        return new PtpDeviceInfo
        {
            Operations = [.. ops],
            Properties = [.. props],
            Manufacturer = r.String(),
            Model = r.String(),
            Version = r.String(),
            SerialNumber = r.HasMore(1) ? r.String() : "",
        };
    }
}
