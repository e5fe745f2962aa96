using System.Runtime.InteropServices;

namespace NorlaZa.Borne.Camera.Wpd;

/// <summary>
/// Appareil MTP/PTP ouvert par Windows Portable Devices : les opérations PTP brutes passent par les
/// commandes d'extension MTP de WPD (<c>IPortableDevice.SendCommand</c>). Un échec COM remonte en
/// <see cref="COMException"/>.
/// </summary>
internal sealed class MtpDevice : IDisposable
{
    /// <summary>Entrée de la liste WPD : identifiant PnP, nom lisible et fabricant.</summary>
    internal sealed record DeviceEntry(string Id, string FriendlyName, string Manufacturer);

    internal static readonly Guid ClsidManager = new("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3"),
        ClsidDevice = new("F7C0039A-4762-488A-B4B3-760EF9A1BA9B"),   // PortableDeviceFTM : utilisable en MTA comme en STA
        ClsidValues = new("0C15D503-D017-47CE-9016-7B3F978721CC"),
        ClsidPropVariantCollection = new("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9");

    /// <summary>
    /// Le seul endroit où naissent les objets COM WPD, d'après leur CLSID : les classes de Windows.
    /// </summary>
    internal static Func<Guid, object> CreateObject { get; set; } =
        clsid => Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true)!)!;

    private static readonly Guid MtpExt = new("4D545058-1A2E-4106-A357-771E0819FC56"),
        Common = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A"),
        Client = new("204D9F0C-2292-4080-9F42-40664E70F859");

    // Commandes et propriétés WPD (PortableDevice.h).
    internal static readonly PropertyKey CommandCategory = new(Common, 1001), CommandId = new(Common, 1002),
        CommandHresult = new(Common, 1003),
        ExecuteWithoutData = new(MtpExt, 12), ExecuteWithDataToRead = new(MtpExt, 13),
        ExecuteWithDataToWrite = new(MtpExt, 14), ReadData = new(MtpExt, 15), WriteData = new(MtpExt, 16),
        EndDataTransfer = new(MtpExt, 17),
        OperationCode = new(MtpExt, 1001), OperationParams = new(MtpExt, 1002), ResponseCode = new(MtpExt, 1003),
        ResponseParams = new(MtpExt, 1004), TransferContext = new(MtpExt, 1006), TransferTotalSize = new(MtpExt, 1007),
        BytesToRead = new(MtpExt, 1008), BytesRead = new(MtpExt, 1009), BytesToWrite = new(MtpExt, 1010),
        TransferData = new(MtpExt, 1012),
        ClientName = new(Client, 2), ClientMajor = new(Client, 3), ClientMinor = new(Client, 4), ClientRevision = new(Client, 5);

    /// <summary>Taille des morceaux lus ou écrits par commande de transfert.</summary>
    private const int Chunk = 256 * 1024;

    private readonly IPortableDevice _device;
    private bool _closed;

    private MtpDevice(IPortableDevice device) => _device = device;

    /// <summary>Compte rendu de la dernière énumération (nombres et HRESULT), pour le diagnostic.</summary>
    public static string LastListInfo { get; private set; } = "";

    private delegate int Enumerate(nint[] ids, ref uint count);
    private delegate void ReadText(string id, nint buffer, ref uint length);

    /// <summary>Les appareils WPD, publics puis privés, avec leur nom lisible et leur fabricant.</summary>
    public static List<DeviceEntry> ListDevices()
    {
        var manager = (IPortableDeviceManager)CreateObject(ClsidManager);
        var ids = new List<string>();
        LastListInfo = Read(manager.GetDevices, "appareils", ids) + ", " + Read(manager.GetPrivateDevices, "privés", ids);
        return ids.Distinct().Select(id => new DeviceEntry(id,
            Text(manager.GetDeviceFriendlyName, id), Text(manager.GetDeviceManufacturer, id))).ToList();
    }

    private static string Read(Enumerate enumerate, string label, List<string> ids)
    {
        // A first call with no array gives the count; the second fills strings the caller frees.
        uint count = 0;
        int hr = enumerate(null!, ref count);
        if (hr >= 0 && count > 0)
        {
            var buffer = new nint[count];
            hr = enumerate(buffer, ref count);
            for (int i = 0; hr >= 0 && i < count; i++)
            {
                ids.Add(Marshal.PtrToStringUni(buffer[i]) ?? "");
                Marshal.FreeCoTaskMem(buffer[i]);
            }
        }
        return $"{label} : {count} (0x{hr:X8})";
    }

    private static string Text(ReadText read, string id)
    {
        try
        {
            uint length = 0;
            read(id, 0, ref length);
            if (length == 0) return "";
            var buffer = Marshal.AllocHGlobal((int)length * 2);
            try { read(id, buffer, ref length); return Marshal.PtrToStringUni(buffer) ?? ""; }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (COMException) { return ""; }
    }

    /// <summary>Ouvre l'appareil (WPD ouvre alors la session PTP).</summary>
    public static MtpDevice Open(string pnpDeviceId)
    {
        var device = (IPortableDevice)CreateObject(ClsidDevice);
        var client = NewValues();
        SetText(client, ClientName, "Borne photo");
        SetU32(client, ClientMajor, 1);
        SetU32(client, ClientMinor, 0);
        SetU32(client, ClientRevision, 0);
        device.Open(pnpDeviceId, client);
        return new MtpDevice(device);
    }

    /// <summary>Opération sans phase de données.</summary>
    public MtpResponse Execute(ushort op, params uint[] args) => Response(Send(Command(ExecuteWithoutData, op, args)), []);

    /// <summary>Opération dont l'appareil renvoie des données.</summary>
    public MtpResponse ExecuteRead(ushort op, params uint[] args)
    {
        var started = Send(Command(ExecuteWithDataToRead, op, args));
        string context = GetText(started, TransferContext);
        // A size of 0xFFFFFFFF means unknown: chunks are read until a short one arrives.
        ulong total = GetU64(started, TransferTotalSize);
        using var data = new MemoryStream();
        while ((ulong)data.Length < total)
        {
            uint want = (uint)Math.Min(total - (ulong)data.Length, Chunk);
            var p = Parameters(ReadData);
            SetText(p, TransferContext, context);
            SetU32(p, BytesToRead, want);
            SetBuffer(p, TransferData, new byte[want]);
            var r = Send(p);
            uint read = GetU32(r, BytesRead);
            var buffer = GetBuffer(r, TransferData);
            data.Write(buffer, 0, (int)Math.Min(read, (uint)buffer.Length));
            if (read < want) break;
        }
        return End(context, data.ToArray());
    }

    /// <summary>Opération dont l'hôte envoie des données.</summary>
    public MtpResponse ExecuteWrite(ushort op, byte[] data, params uint[] args)
    {
        var start = Command(ExecuteWithDataToWrite, op, args);
        SetU64(start, TransferTotalSize, (ulong)data.Length);
        string context = GetText(Send(start), TransferContext);
        for (int sent = 0; sent < data.Length;)
        {
            int n = Math.Min(data.Length - sent, Chunk);
            var p = Parameters(WriteData);
            SetText(p, TransferContext, context);
            SetU32(p, BytesToWrite, (uint)n);
            SetBuffer(p, TransferData, data[sent..(sent + n)]);
            Send(p);
            sent += n;
        }
        return End(context, []);
    }

    private MtpResponse End(string context, byte[] data)
    {
        var p = Parameters(EndDataTransfer);
        SetText(p, TransferContext, context);
        return Response(Send(p), data);
    }

    private static MtpResponse Response(IPortableDeviceValues results, byte[] data)
    {
        var code = (ushort)GetU32(results, ResponseCode);
        var parameters = new List<uint>();
        try
        {
            var key = ResponseParams;
            results.GetIPortableDevicePropVariantCollectionValue(ref key, out var list);
            uint count = 0;
            list.GetCount(ref count);
            for (uint i = 0; i < count; i++)
            {
                var v = new PropVariant();
                list.GetAt(i, ref v);
                parameters.Add(v.ulVal);
            }
        }
        catch (COMException) { }   // paramètres de réponse facultatifs
        return new MtpResponse(code, [.. parameters], data);
    }

    private IPortableDeviceValues Send(IPortableDeviceValues parameters)
    {
        _device.SendCommand(0, parameters, out var results);
        var key = CommandHresult;
        results.GetErrorValue(ref key, out int hr);
        if (hr < 0) throw new COMException($"Commande MTP refusée par le pilote (0x{hr:X8}).", hr);
        return results;
    }

    private static IPortableDeviceValues Command(PropertyKey command, ushort op, uint[] args)
    {
        var p = Parameters(command);
        SetU32(p, OperationCode, op);
        var list = (IPortableDevicePropVariantCollection)CreateObject(ClsidPropVariantCollection);
        foreach (uint a in args)
        {
            var v = new PropVariant { vt = PropVariant.VtUI4, ulVal = a };
            list.Add(ref v);
        }
        var key = OperationParams;
        p.SetIPortableDevicePropVariantCollectionValue(ref key, list);
        return p;
    }

    private static IPortableDeviceValues Parameters(PropertyKey command)
    {
        var p = NewValues();
        var key = CommandCategory;
        var category = command.FormatId;
        p.SetGuidValue(ref key, ref category);
        SetU32(p, CommandId, command.Pid);
        return p;
    }

    private static IPortableDeviceValues NewValues() => (IPortableDeviceValues)CreateObject(ClsidValues);
    private static void SetU32(IPortableDeviceValues v, PropertyKey k, uint x) => v.SetUnsignedIntegerValue(ref k, x);
    private static void SetU64(IPortableDeviceValues v, PropertyKey k, ulong x) => v.SetUnsignedLargeIntegerValue(ref k, x);
    private static void SetText(IPortableDeviceValues v, PropertyKey k, string x) => v.SetStringValue(ref k, x);
    private static void SetBuffer(IPortableDeviceValues v, PropertyKey k, byte[] x) => v.SetBufferValue(ref k, x, (uint)x.Length);
    private static uint GetU32(IPortableDeviceValues v, PropertyKey k) { v.GetUnsignedIntegerValue(ref k, out uint x); return x; }
    private static ulong GetU64(IPortableDeviceValues v, PropertyKey k) { v.GetUnsignedLargeIntegerValue(ref k, out ulong x); return x; }
    private static string GetText(IPortableDeviceValues v, PropertyKey k) { v.GetStringValue(ref k, out string x); return x; }

    private static byte[] GetBuffer(IPortableDeviceValues v, PropertyKey k)
    {
        v.GetBufferValue(ref k, out nint p, out uint n);
        try { var b = new byte[n]; if (n > 0) Marshal.Copy(p, b, 0, (int)n); return b; }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>Ferme l'appareil (et sa session) ; un second appel ne fait rien.</summary>
    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        try { _device.Close(); } catch (COMException) { }
    }
}
