/*
 * Shared base for the PTP camera classes. OpenFirst finds and opens a matching MTP entry, the
 * constructor builds the display description, and every device call goes through Call, which turns
 * COM failures into CameraDisconnectedException. It supplies versions of battery, setting reading
 * and setting writing based on standard properties, plus TryDownloadJpeg, ExtractJpeg and U32Le
 * for the subclasses to reuse, while each brand supplies live view and capture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Brands;

/// <summary>
/// Briques communes aux boîtiers reconnus par protocole PTP embarqué :
/// ouverture de l'entrée MTP de l'appareil, lecture des propriétés PTP standard
/// (batterie, réglages) et téléchargement des objets photo en JPEG.
/// </summary>
internal abstract class PtpCameraBase : ICameraDevice
{
    protected readonly MtpDevice Dev;
    protected readonly PtpDeviceInfo Info;

    protected PtpCameraBase(MtpDevice dev, PtpDeviceInfo info, string brand)
    {
        Dev = dev;
        Info = info;
        string model = info.Model.Trim();
        // Avoids doubling the brand: model "EOS 250D" with brand "Canon" gives "Canon EOS 250D",
        // while a model already starting with "Canon" is kept as is.
        Description = model.StartsWith(brand, StringComparison.OrdinalIgnoreCase) ? model : $"{brand} {model}";
    }

    public string Description { get; }

    /// <summary>Essaie chaque entrée MTP du fabricant visé jusqu'à en trouver une que le filtre accepte.</summary>
    protected static (MtpDevice Device, PtpDeviceInfo Info)? OpenFirst(CameraBrand brand, Func<PtpDeviceInfo, bool> accept)
    {
        foreach (var entry in CameraDetect.EntriesFor(brand))
        {
            MtpDevice? device = null;
            try
            {
                // Any failure while opening or reading device info is logged and the device
                // disposed, and the search moves on to the next entry.
                device = MtpDevice.Open(entry.Id);
                var ri = device.ExecuteRead(Ptp.OpGetDeviceInfo);
                if (!ri.IsOk || ri.Data.Length == 0) throw new CameraOperationException("GetDeviceInfo : " + Ptp.Describe(ri.Code), ri.Code);
                var info = PtpDeviceInfo.Parse(ri.Data);
                // A rejected entry is closed before continuing, so only the returned device stays
                // open.
                if (!accept(info)) { device.Dispose(); continue; }
                Log.Info($"{brand} : {info.Manufacturer} {info.Model}, firmware {info.Version}. Commandes PTP : {string.Join(" ", info.Operations.Select(o => o.ToString("X4")))}");
                return (device, info);
            }
            catch (Exception ex) { Log.Warn($"Ouverture de « {entry.FriendlyName} » impossible : {ex.Message}"); device?.Dispose(); }
        }
        return null;
    }

    protected bool Supports(ushort op) => Info.Operations.Contains(op);

    public virtual int? GetBatteryLevel()
    {
        if (!Info.Properties.Contains(Ptp.PropBatteryLevel)) return null;
        var r = Call(() => Dev.ExecuteRead(Ptp.OpGetDevicePropValue, Ptp.PropBatteryLevel));
        // The level is taken from the first byte of the reply; an empty or failed reply gives
        // null.
        return r.IsOk && r.Data.Length > 0 ? r.Data[0] : null;
    }

    public virtual IReadOnlyList<CameraSetting> ReadSettings()
    {
        var result = new List<CameraSetting>();
        foreach (var code in CameraSettings.Standard)
        {
            if (!Info.Properties.Contains(code)) continue;
            try
            {
                var r = Call(() => Dev.ExecuteRead(Ptp.OpGetDevicePropDesc, code));
                if (r.IsOk && r.Data.Length >= 6) result.Add(CameraSettings.ParseDescriptor(r.Data));
            }
            catch (CameraDisconnectedException) { throw; }
            catch (Exception ex) { Log.Warn($"Lecture du réglage {CameraSettings.Name(code)} impossible : {ex.Message}"); }
        }
        return result;
    }

    public virtual string? ApplySetting(ushort code, long value)
    {
        // A code must be both in the standard list and advertised by the device.
        if (Array.IndexOf(CameraSettings.Standard, code) < 0 || !Info.Properties.Contains(code)) return "non pris en charge par ce boîtier";
        var rd = Call(() => Dev.ExecuteRead(Ptp.OpGetDevicePropDesc, code));
        if (!rd.IsOk || rd.Data.Length < 6) return "réglage illisible (" + Ptp.Describe(rd.Code) + ")";
        var desc = CameraSettings.ParseDescriptor(rd.Data);
        if (desc.Current == value) return null;
        if (!desc.Writable) return "non modifiable dans ce mode (molette sur M ?)";
        // The value is encoded with the data type taken from the raw descriptor, then written up
        // to 15 times with 100 ms pauses while the device reports busy.
        byte[] data = CameraSettings.Encode(CameraSettings.TypeOf(rd.Data), value);
        for (int attempt = 0; attempt < 15; attempt++)
        {
            var r = Call(() => Dev.ExecuteWrite(Ptp.OpSetDevicePropValue, data, code));
            if (r.IsOk) return null;
            if (r.Code != Ptp.RespDeviceBusy) return "refusé : " + Ptp.Describe(r.Code);
            Thread.Sleep(100);
        }
        return "appareil occupé, réessayez";
    }

    /// <summary>Vérifie le format d'objet puis lit l'objet ; renvoie le JPEG, ou null si ce n'est pas une image JPEG.</summary>
    protected byte[]? TryDownloadJpeg(uint handle)
    {
        var info = Call(() => Dev.ExecuteRead(Ptp.OpGetObjectInfo, handle));
        if (info.IsOk && info.Data.Length >= 6)
        {
            // The object format is read at offset 4 of the ObjectInfo data. If that info cannot be
            // read, the format check is skipped and the object is downloaded anyway.
            ushort format = BitConverter.ToUInt16(info.Data, 4);
            if (format != Ptp.FormatExifJpeg) { Log.Info($"Objet 0x{handle:X8} ignoré (format 0x{format:X4} : réglez l'appareil en JPEG)."); return null; }
        }
        var data = Call(() => Dev.ExecuteRead(Ptp.OpGetObject, handle));
        // Replies under 1000 bytes are treated as no image.
        if (!data.IsOk || data.Data.Length < 1000) return null;
        return ExtractJpeg(data.Data);
    }

    protected static MtpResponse Call(Func<MtpResponse> action)
    {
        try { return action(); }
        catch (COMException ex) { throw new CameraDisconnectedException($"L'appareil ne répond plus (0x{ex.HResult:X8}).", ex); }
        catch (InvalidComObjectException ex) { throw new CameraDisconnectedException("L'appareil ne répond plus.", ex); }
    }

    /// <summary>Positionne le JPEG en tête du buffer s'il ne l'est pas (les boîtiers ajoutent parfois un en-tête propriétaire).</summary>
    protected static byte[]? ExtractJpeg(byte[] data, int from = 0)
    {
        // Searches for the marker bytes FF D8 FF; at offset 0 the same array is returned,
        // otherwise a copy starting at the marker, and null if the marker is absent.
        for (int i = from; i + 2 < data.Length; i++)
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
                return i == 0 ? data : data[i..];
        return null;
    }

    protected static byte[] U32Le(params uint[] values)
    {
        var b = new byte[values.Length * 4];
        // Each value takes four bytes in BitConverter's byte order, so three values give a 12-byte
        // buffer.
        for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(b, i * 4);
        return b;
    }

    public abstract void StartLiveView();
    public abstract void StopLiveView();
    public abstract byte[]? GetLiveViewFrame();
    public abstract byte[] Capture();

    public virtual void Dispose()
    {
        // Any error from stopping live view is ignored so that the device is always disposed.
        try { StopLiveView(); } catch { }
        Dev.Dispose();
    }
}
