// Stands in for Windows Portable Devices, the Windows COM classes the kiosk opens cameras through
// (PortableDeviceManager, PortableDeviceFTM, PortableDeviceValues, PortableDevicePropVariantCollection):
// managed objects implementing the kiosk's WPD interfaces, which list one StandInCamera (or none) and
// carry the MTP extension commands to it. A test puts Create into MtpDevice.CreateObject.
using System.Runtime.InteropServices;
using NorlaZa.Borne.Camera.Wpd;

namespace NorlaZa.Borne.Stubs;

internal sealed class StandInWpd(StandInCamera? camera)
{
    public object Create(Guid clsid) =>
        clsid == MtpDevice.ClsidManager ? new Manager(camera)
        : clsid == MtpDevice.ClsidDevice ? new Device(camera)
        : clsid == MtpDevice.ClsidValues ? new Values()
        : clsid == MtpDevice.ClsidPropVariantCollection ? new PropVariants()
        : throw new COMException("Classe non enregistrée", unchecked((int)0x80040154));

    private static COMException NotFound() => new("Élément introuvable", unchecked((int)0x80070490));

    private sealed class Manager(StandInCamera? camera) : IPortableDeviceManager
    {
        public int GetDevices(nint[] ids, ref uint count)
        {
            bool present = camera is { Unplugged: false };
            if (ids != null && present) ids[0] = Marshal.StringToCoTaskMemUni(camera!.Id);
            count = present ? 1u : 0u;
            return 0;
        }

        /// <summary>
        /// Private devices are never reported, and RefreshDeviceList does nothing, whereas WPD
        /// rescans; GetDevices reads Unplugged on every call, so here a change shows without a
        /// refresh.
        /// </summary>
        public int GetPrivateDevices(nint[] ids, ref uint count) { count = 0; return 0; }
        public void RefreshDeviceList() { }
        public void GetDeviceFriendlyName(string id, nint buffer, ref uint length) => Text(id, camera?.FriendlyName, buffer, ref length);
        public void GetDeviceManufacturer(string id, nint buffer, ref uint length) => Text(id, camera?.Manufacturer, buffer, ref length);
        public void GetDeviceDescription(string id, nint buffer, ref uint length) => Text(id, camera?.Model, buffer, ref length);
        /// <summary>
        /// Every device property lookup fails with ERROR_NOT_FOUND, whereas WPD returns the
        /// properties a present device has.
        /// </summary>
        public void GetDeviceProperty(string id, string name, nint data, ref uint size, ref uint type) => throw NotFound();

        private void Text(string id, string? text, nint buffer, ref uint length)
        {
            if (camera == null || id != camera.Id || text == null) throw NotFound();
            var chars = (text + "\0").ToCharArray();
            if (buffer != 0 && length >= chars.Length) Marshal.Copy(chars, 0, buffer, chars.Length);
            length = (uint)chars.Length;
        }
    }

    /// <summary>The device: WPD's MTP extension commands, run against the camera's PTP answers.</summary>
    private sealed class Device(StandInCamera? camera) : IPortableDevice
    {
        private sealed class Transfer { public ushort Op; public bool Write; public uint[] Args = []; public byte[] Out = []; public int Read; public MemoryStream In = new(); public (ushort, uint[]) Response; }
        private readonly Dictionary<string, Transfer> _transfers = new();
        private bool _open;

        public void Open(string id, IPortableDeviceValues client)
        {
            if (camera == null || id != camera.Id) throw NotFound();
            if (camera.SessionOpen) throw new COMException("Appareil déjà ouvert", unchecked((int)0x800700AA));
            camera.SessionOpen = _open = true;
        }

        public void Close() { if (_open && camera != null) camera.SessionOpen = false; _open = false; }

        public void SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results)
        {
            if (!_open || camera == null) throw new COMException("Appareil non ouvert", unchecked((int)0x8007001F));
            // Unplugged: the driver answers every command with ERROR_DEVICE_NOT_CONNECTED.
            if (camera.Unplugged) { results = new Values { [MtpDevice.CommandHresult] = unchecked((int)0x8007048F) }; return; }
            var p = (Values)parameters;
            var command = new PropertyKey((Guid)p[MtpDevice.CommandCategory], (uint)p[MtpDevice.CommandId]);
            var r = new Values();
            r[MtpDevice.CommandHresult] = 0;
            if (command == MtpDevice.ExecuteWithoutData)
                Respond(r, camera.Run((ushort)(uint)p[MtpDevice.OperationCode], Args(p), null));
            else if (command == MtpDevice.ExecuteWithDataToRead || command == MtpDevice.ExecuteWithDataToWrite)
            {
                var t = new Transfer { Op = (ushort)(uint)p[MtpDevice.OperationCode], Args = Args(p), Write = command == MtpDevice.ExecuteWithDataToWrite };
                if (command == MtpDevice.ExecuteWithDataToRead)
                {
                    var (code, args, data) = camera.Run(t.Op, t.Args, null);
                    (t.Out, t.Response) = (data, (code, args));
                    r[MtpDevice.TransferTotalSize] = (ulong)data.Length;
                }
                string context = Guid.NewGuid().ToString("N");
                _transfers[context] = t;
                r[MtpDevice.TransferContext] = context;
            }
            else
            {
                var t = _transfers[(string)p[MtpDevice.TransferContext]];
                if (command == MtpDevice.ReadData)
                {
                    int n = Math.Min((int)(uint)p[MtpDevice.BytesToRead], t.Out.Length - t.Read);
                    r[MtpDevice.TransferData] = t.Out[t.Read..(t.Read + n)];
                    r[MtpDevice.BytesRead] = (uint)n;
                    t.Read += n;
                }
                else if (command == MtpDevice.WriteData)
                    t.In.Write((byte[])p[MtpDevice.TransferData]);
                else if (command == MtpDevice.EndDataTransfer)
                {
                    _transfers.Remove((string)p[MtpDevice.TransferContext]);
                    if (t.Write)
                    {
                        var (code, args, _) = camera.Run(t.Op, t.Args, t.In.ToArray());
                        t.Response = (code, args);
                    }
                    Respond(r, (t.Response.Item1, t.Response.Item2, []));
                }
                else r[MtpDevice.CommandHresult] = unchecked((int)0x80070032);   // commande non prise en charge
            }
            results = r;
        }

        private static uint[] Args(Values p)
        {
            var list = (PropVariants)p[MtpDevice.OperationParams];
            return list.Items.Select(v => v.ulVal).ToArray();
        }

        private static void Respond(Values r, (ushort Code, uint[] Args, byte[] Data) answer)
        {
            r[MtpDevice.ResponseCode] = (uint)answer.Code;
            var list = new PropVariants();
            foreach (var a in answer.Args) list.Items.Add(new PropVariant { vt = PropVariant.VtUI4, ulVal = a });
            r[MtpDevice.ResponseParams] = list;
        }

        /// <summary>
        /// Content, capabilities and event callbacks throw NotSupportedException here, whereas WPD
        /// provides them; Cancel does nothing.
        /// </summary>
        public void Content(out nint content) => throw new NotSupportedException();
        public void Capabilities(out nint capabilities) => throw new NotSupportedException();
        public void Cancel() { }
        public void Advise(uint flags, nint callback, nint parameters, out nint cookie) => throw new NotSupportedException();
        public void Unadvise(string cookie) => throw new NotSupportedException();
        public void GetPnPDeviceID(out nint id) => id = Marshal.StringToCoTaskMemUni(camera?.Id ?? "");
    }

    private sealed class PropVariants : IPortableDevicePropVariantCollection
    {
        public readonly List<PropVariant> Items = [];
        public void GetCount(ref uint count) => count = (uint)Items.Count;
        public void GetAt(uint index, ref PropVariant value) => value = Items[(int)index];
        public void Add(ref PropVariant value) => Items.Add(value);
        /// <summary>
        /// The type is fixed at VT_UI4 whatever the items hold, and ChangeType throws, whereas the
        /// WPD collection reports its items' type and converts them.
        /// </summary>
        public void GetVarType(out ushort vt) => vt = PropVariant.VtUI4;
        public void ChangeType(ushort vt) => throw new NotSupportedException();
        public void Clear() => Items.Clear();
        public void RemoveAt(uint index) => Items.RemoveAt((int)index);
    }

    /// <summary>A property bag; reading a missing key fails as WPD does (ERROR_NOT_FOUND).</summary>
    private sealed class Values : IPortableDeviceValues
    {
        private readonly Dictionary<PropertyKey, object> _items = new();
        public object this[PropertyKey key] { get => _items.TryGetValue(key, out var v) ? v : throw NotFound(); set => _items[key] = value; }

        public void GetCount(ref uint count) => count = (uint)_items.Count;
        public void SetStringValue(ref PropertyKey key, string value) => this[key] = value;
        public void GetStringValue(ref PropertyKey key, out string value) => value = (string)this[key];
        public void SetUnsignedIntegerValue(ref PropertyKey key, uint value) => this[key] = value;
        public void GetUnsignedIntegerValue(ref PropertyKey key, out uint value) => value = (uint)this[key];
        public void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong value) => this[key] = value;
        public void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong value) => value = (ulong)this[key];
        public void SetErrorValue(ref PropertyKey key, int value) => this[key] = value;
        public void GetErrorValue(ref PropertyKey key, out int value) => value = (int)this[key];
        public void SetGuidValue(ref PropertyKey key, ref Guid value) => this[key] = value;
        public void GetGuidValue(ref PropertyKey key, out Guid value) => value = (Guid)this[key];
        public void SetBufferValue(ref PropertyKey key, byte[] value, uint size) => this[key] = value[..(int)size];

        public void GetBufferValue(ref PropertyKey key, out nint value, out uint size)
        {
            var b = (byte[])this[key];
            value = Marshal.AllocCoTaskMem(Math.Max(1, b.Length));
            Marshal.Copy(b, 0, value, b.Length);
            size = (uint)b.Length;
        }

        public void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection value) => this[key] = value;
        public void GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection value) => value = (IPortableDevicePropVariantCollection)this[key];
        public void RemoveValue(ref PropertyKey key) => _items.Remove(key);
        public void Clear() => _items.Clear();

        /// <summary>
        /// Generic PROPVARIANT access and the signed, float, boolean, key, IUnknown and
        /// nested-collection accessors all throw NotSupportedException here, whereas WPD's class
        /// supports them.
        /// </summary>
        public void GetAt(uint index, ref PropertyKey key, ref PropVariant value) => throw new NotSupportedException();
        public void SetValue(ref PropertyKey key, ref PropVariant value) => throw new NotSupportedException();
        public void GetValue(ref PropertyKey key, out PropVariant value) => throw new NotSupportedException();
        public void SetSignedIntegerValue(ref PropertyKey key, int value) => throw new NotSupportedException();
        public void GetSignedIntegerValue(ref PropertyKey key, out int value) => throw new NotSupportedException();
        public void SetSignedLargeIntegerValue(ref PropertyKey key, long value) => throw new NotSupportedException();
        public void GetSignedLargeIntegerValue(ref PropertyKey key, out long value) => throw new NotSupportedException();
        public void SetFloatValue(ref PropertyKey key, float value) => throw new NotSupportedException();
        public void GetFloatValue(ref PropertyKey key, out float value) => throw new NotSupportedException();
        public void SetKeyValue(ref PropertyKey key, ref PropertyKey value) => throw new NotSupportedException();
        public void GetKeyValue(ref PropertyKey key, out PropertyKey value) => throw new NotSupportedException();
        public void SetBoolValue(ref PropertyKey key, int value) => throw new NotSupportedException();
        public void GetBoolValue(ref PropertyKey key, out int value) => throw new NotSupportedException();
        public void SetIUnknownValue(ref PropertyKey key, object value) => throw new NotSupportedException();
        public void GetIUnknownValue(ref PropertyKey key, out object value) => throw new NotSupportedException();
        public void SetIPortableDeviceValuesValue(ref PropertyKey key, IPortableDeviceValues value) => throw new NotSupportedException();
        public void GetIPortableDeviceValuesValue(ref PropertyKey key, out IPortableDeviceValues value) => throw new NotSupportedException();
        public void SetIPortableDeviceKeyCollectionValue(ref PropertyKey key, nint value) => throw new NotSupportedException();
        public void GetIPortableDeviceKeyCollectionValue(ref PropertyKey key, out nint value) => throw new NotSupportedException();
        public void SetIPortableDeviceValuesCollectionValue(ref PropertyKey key, nint value) => throw new NotSupportedException();
        public void GetIPortableDeviceValuesCollectionValue(ref PropertyKey key, out nint value) => throw new NotSupportedException();
        public void CopyValuesFromPropertyStore(nint store) => throw new NotSupportedException();
        public void CopyValuesToPropertyStore(nint store) => throw new NotSupportedException();
    }
}
