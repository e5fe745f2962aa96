// Stands in for a camera on USB (Nikon, Canon, Sony, Fujifilm, Panasonic or Olympus, as told): it
// answers the PTP operations (ISO 15740 and the brand's extensions) that reach it through StandInWpd:
// device info, session, battery, property descriptors and values, capture, events, live view and
// the transfer of the JPEG it renders with System.Drawing. Operations named in `lacking` are absent.
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using NorlaZa.Borne.Camera.Brands;

namespace NorlaZa.Borne.Stubs;

internal sealed class StandInCamera
{
    public const int PhotoWidth = 800, PhotoHeight = 600;
    private const ushort Ok = 0x2001, GeneralError = 0x2002, NotSupported = 0x2005, InvalidHandle = 0x2009,
        PropNotSupported = 0x200A, AccessDenied = 0x200F, InvalidValue = 0x201C, NotInLiveView = 0xA00B, CanonNotReady = 0xA102;
    private const uint SdramHandle = 0xFFFF0001, SonyPhoto = 0xFFFFC001, SonyLiveView = 0xFFFFC002;

    private sealed class Prop(ushort type, long value, bool writable, params long[] allowed)
    {
        public readonly ushort Type = type;
        public long Value = value;
        public readonly bool Writable = writable;
        public readonly long[] Allowed = allowed;
    }

    public CameraBrand Brand { get; }
    public string Manufacturer { get; }
    public string Model { get; }
    public string FriendlyName => Model;
    public string Id { get; }
    public bool SessionOpen { get; set; }
    public bool Unplugged { get; set; }
    public int Shots { get; private set; }
    public HashSet<ushort> Operations { get; }

    private readonly Dictionary<uint, Prop> _props = new();
    private readonly SortedDictionary<uint, byte[]> _objects = new();
    private readonly List<(ushort Code, uint Arg)> _events = new();
    private readonly List<uint[]> _canonEvents = new();
    private uint _nextHandle = 1;
    private bool _liveView, _sonyExtInfo;
    private int _sonyPhase;

    public StandInCamera(CameraBrand brand, params ushort[] lacking)
    {
        Brand = brand;
        (string vid, Manufacturer, Model) = brand switch
        {
            CameraBrand.Nikon => ("04b0", "Nikon Corporation", "D750"),
            CameraBrand.Canon => ("04a9", "Canon Inc.", "Canon EOS 2000D"),
            CameraBrand.Sony => ("054c", "Sony Corporation", "ILCE-7M3"),
            CameraBrand.Fujifilm => ("04cb", "FUJIFILM", "X-T3"),
            CameraBrand.Panasonic => ("04da", "Panasonic", "DC-G9"),
            _ => ("07b4", "OLYMPUS", "E-M10"),
        };
        Id = $@"\\?\usb#vid_{vid}&pid_0001#0001#{{6ac27878-a6fa-4155-ba85-f98f491d4f33}}";
        ushort[] ops = brand switch
        {
            CameraBrand.Nikon => [0x90C0, 0x90C1, 0x90C7, 0x90C8, 0x9201, 0x9202, 0x9203, 0x9207],
            CameraBrand.Canon => [0x910F, 0x9110, 0x9114, 0x9115, 0x9116, 0x9117, 0x9128, 0x9129, 0x9153],
            CameraBrand.Sony => [0x9201, 0x9202, 0x9205, 0x9207, 0x9209],
            _ => [0x100E],
        };
        Operations = [.. new ushort[] { 0x1001, 0x1007, 0x1008, 0x1009, 0x1014, 0x1015, 0x1016 }.Concat(ops).Except(lacking)];

        if (brand == CameraBrand.Canon)
        {
            _props[0xD103] = new(6, 0x58, true, 0x48, 0x50, 0x58, 0x60, 0x68);   // ISO 100 à 1600
            _props[0xD101] = new(6, 0x30, true, 0x28, 0x30, 0x38);               // ouverture
            _props[0xD111] = new(6, 75, false);                                   // batterie
            _props[0xD11C] = new(6, 1, true);                                     // destination des photos
            _props[0xD1B0] = new(6, 0, true);                                     // sortie de l'aperçu
            _props[0xD1B3] = new(6, 0, true);                                     // mode d'aperçu
        }
        else
        {
            _props[0x5001] = new(2, 80, false);
            _props[0x5007] = new(4, 560, true, 350, 400, 560, 800, 1100);
            if (brand == CameraBrand.Sony)
            {
                _props[0xD21E] = new(6, 200, true, 100, 200, 400, 800);
                _props[0xD20D] = new(6, 0x0001007D, true, 0x0001003C, 0x0001007D, 0x000100FA);
                _props[0xD215] = new(4, 0, false);                                // photo en attente
            }
            else _props[0x500F] = new(4, 200, true, 100, 200, 400, 800, 1600);
            if (brand == CameraBrand.Nikon) _props[0xD054] = new(2, 0, true, 0, 1);
        }
        _objects[_nextHandle++] = Render(PhotoWidth, PhotoHeight, 0);   // une photo déjà sur la carte
    }

    public long Value(uint prop) => _props[prop].Value;

    /// <summary>One PTP operation: response code, response parameters and the data phase from the camera.</summary>
    public (ushort Code, uint[] Args, byte[] Data) Run(ushort op, uint[] args, byte[]? data)
    {
        if (!Operations.Contains(op)) return (NotSupported, [], []);
        uint a0 = args.Length > 0 ? args[0] : 0;
        switch (op)
        {
            case 0x1001: return (Ok, [], DeviceInfo());
            case 0x1007:
            {
                var handles = _objects.Keys.Where(h => h < SdramHandle).ToList();
                return (Ok, [], Words([(uint)handles.Count, .. handles]));
            }
            case 0x1008:
                if (!_objects.TryGetValue(a0, out var obj)) return (InvalidHandle, [], []);
                // Only the first four ObjectInfo fields are sent (storage, format, protection,
                // size); a PTP camera's ObjectInfo goes on with thumbnail format and size, pixel
                // dimensions, file name and dates.
                return (Ok, [], [.. BitConverter.GetBytes(0x00010001u), .. BitConverter.GetBytes((ushort)0x3801), 0, 0, .. BitConverter.GetBytes((uint)obj.Length)]);
            case 0x1009:
                if (Brand == CameraBrand.Sony && a0 == SonyLiveView)
                {
                    var frame = Render(320, 240, Shots);
                    return (Ok, [], [.. Words(16, (uint)frame.Length, 0, 0), .. frame]);
                }
                if (!_objects.TryGetValue(a0, out var jpeg)) return (InvalidHandle, [], []);
                if (a0 == SonyPhoto) _props[0xD215].Value = 0;
                return (Ok, [], jpeg);
            case 0x1014:
                if (!_props.TryGetValue(a0, out var d)) return (PropNotSupported, [], []);
                return (Ok, [], Descriptor((ushort)a0, d));
            case 0x1015:
                return _props.TryGetValue(a0, out var v) ? (Ok, [], Encode(v.Type, v.Value)) : (PropNotSupported, [], []);
            case 0x1016:
            case 0x9205 when Brand == CameraBrand.Sony:
                return (Set(a0, data!), [], []);
            case 0x100E:
                _events.Add((0x4002, Shoot(_nextHandle++)));
                return (Ok, [], []);
        }
        return Brand switch
        {
            CameraBrand.Nikon => Nikon(op, args),
            CameraBrand.Canon => Canon(op, args, data),
            CameraBrand.Sony => Sony(op, args, data),
            _ => (NotSupported, [], []),
        };
    }

    private (ushort, uint[], byte[]) Nikon(ushort op, uint[] args)
    {
        switch (op)
        {
            case 0x90C0:
                Shoot(SdramHandle);
                _events.Add((0xC101, SdramHandle));
                _events.Add((0xC102, 0));
                return (Ok, [], []);
            case 0x9207:
                _events.Add((0x4002, Shoot(_nextHandle++)));
                _events.Add((0x400D, 0));
                return (Ok, [], []);
            case 0x90C7:
            {
                var list = new List<byte>(BitConverter.GetBytes((ushort)_events.Count));
                foreach (var (code, arg) in _events) { list.AddRange(BitConverter.GetBytes(code)); list.AddRange(BitConverter.GetBytes(arg)); }
                _events.Clear();
                return (Ok, [], [.. list]);
            }
            case 0x9201: _liveView = true; return (Ok, [], []);
            case 0x9202: if (!_liveView) return (NotInLiveView, [], []); _liveView = false; return (Ok, [], []);
            case 0x9203: return _liveView ? (Ok, [], [.. new byte[384], .. Render(640, 424, Shots)]) : (NotInLiveView, [], []);
            // Both answer OK at once here, whereas a Nikon camera can answer Device Busy (0x2019)
            // to the readiness check while it is still working.
            default: return (Ok, [], []);   // 0x90C1 mise au point, 0x90C8 prêt
        }
    }

    private (ushort, uint[], byte[]) Canon(ushort op, uint[] args, byte[]? data)
    {
        switch (op)
        {
            case 0x9115:
                if (args[0] == 1)
                    foreach (var (code, p) in _props)
                    {
                        _canonEvents.Add([16, 0xC189, code, (uint)p.Value]);
                        if (p.Allowed.Length > 0) _canonEvents.Add([(uint)(20 + 4 * p.Allowed.Length), 0xC18A, code, 6, (uint)p.Allowed.Length, .. p.Allowed.Select(x => (uint)x)]);
                    }
                return (Ok, [], []);
            case 0x9116:
            {
                var words = _canonEvents.SelectMany(e => e).Concat([8u, 0u]).ToArray();
                _canonEvents.Clear();
                return (Ok, [], Words(words));
            }
            case 0x9110:
            {
                uint prop = BitConverter.ToUInt32(data!, 4), value = BitConverter.ToUInt32(data!, 8);
                if (!_props.TryGetValue(prop, out var p)) return (PropNotSupported, [], []);
                if (!p.Writable) return (AccessDenied, [], []);
                if (p.Allowed.Length > 0 && !p.Allowed.Contains(value)) return (InvalidValue, [], []);
                p.Value = value;
                _canonEvents.Add([16, 0xC189, prop, value]);
                return (Ok, [], []);
            }
            case 0x9128 or 0x910F:
                _canonEvents.Add([16, 0xC181, Shoot(_nextHandle++), 0x3801]);
                return (Ok, [], []);
            case 0x9117:
                _objects.Remove(args[0]);   // photo transmise : l'appareil la libère
                return (Ok, [], []);
            case 0x9153:
                if (_props[0xD1B0].Value != 2) return (CanonNotReady, [], []);
                var frame = Render(640, 424, Shots);
                return (Ok, [], [.. Words((uint)frame.Length + 8, 1), .. frame]);
            default: return (Ok, [], []);   // 0x9114 mode distant, 0x9129 relâchement
        }
    }

    private (ushort, uint[], byte[]) Sony(ushort op, uint[] args, byte[]? data)
    {
        switch (op)
        {
            case 0x9201:
                // The handshake goes 1, 2, then 3 once the extended info has been read.
                if (args[0] != _sonyPhase + 1 || (args[0] == 3 && !_sonyExtInfo)) return (GeneralError, [], []);
                _sonyPhase = (int)args[0];
                return (Ok, [], []);
            case 0x9202:
                _sonyExtInfo = true;
                return (Ok, [], [.. BitConverter.GetBytes((ushort)args[0]), .. BitConverter.GetBytes((uint)_props.Count), .. _props.Keys.SelectMany(k => BitConverter.GetBytes((ushort)k))]);
            case 0x9207:
            {
                if (_sonyPhase < 3) return (AccessDenied, [], []);
                uint prop = args[0];
                ushort value = BitConverter.ToUInt16(data!.Length >= 2 ? data : [data[0], 0], 0);
                if (prop == 0xD2C2 && value == 2) { Shoot(SonyPhoto); _props[0xD215].Value = 0x8001; }
                else if (_props.TryGetValue(prop, out var p) && p.Writable && p.Allowed.Length > 0)
                {
                    // One notch of the dial: 0x01 up, 0xFF down.
                    int i = Array.IndexOf(p.Allowed, p.Value) + (data[0] == 0x01 ? 1 : -1);
                    p.Value = p.Allowed[Math.Clamp(i, 0, p.Allowed.Length - 1)];
                }
                return (Ok, [], []);
            }
            case 0x9209:
            {
                var b = new List<byte>(BitConverter.GetBytes((ulong)_props.Count));
                foreach (var (code, p) in _props)
                {
                    b.AddRange(BitConverter.GetBytes((ushort)code));
                    b.AddRange(BitConverter.GetBytes(p.Type));
                    b.Add(p.Writable ? (byte)1 : (byte)0);
                    b.Add(1);
                    b.AddRange(Encode(p.Type, p.Value));
                    b.AddRange(Encode(p.Type, p.Value));
                    b.Add(p.Allowed.Length > 0 ? (byte)2 : (byte)0);
                    if (p.Allowed.Length > 0) { b.AddRange(BitConverter.GetBytes((ushort)p.Allowed.Length)); foreach (var x in p.Allowed) b.AddRange(Encode(p.Type, x)); }
                }
                return (Ok, [], [.. b]);
            }
            default: return (NotSupported, [], []);
        }
    }

    private ushort Set(uint code, byte[] data)
    {
        if (!_props.TryGetValue(code, out var p)) return PropNotSupported;
        if (!p.Writable) return AccessDenied;
        long value = p.Type switch { 2 => data[0], 4 => BitConverter.ToUInt16(data), _ => BitConverter.ToUInt32(data) };
        if (p.Allowed.Length > 0 && !p.Allowed.Contains(value)) return InvalidValue;
        p.Value = value;
        return Ok;
    }

    /// <summary>Takes a photo: renders it and stores it under the handle.</summary>
    private uint Shoot(uint handle)
    {
        _objects[handle] = Render(PhotoWidth, PhotoHeight, ++Shots);
        return handle;
    }

    private static byte[] Render(int width, int height, int shot)
    {
        using var bmp = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(30, 90 + shot * 20 % 160, 140));
            g.FillEllipse(Brushes.Gold, width / 4 + shot * 10 % (width / 4), height / 4, width / 2, height / 2);
            for (int i = 0; i <= shot; i++) g.FillRectangle(Brushes.White, 10 + i * 14, 10, 10, 10);
        }
        using var ms = new MemoryStream();
        // System.Drawing writes a plain JPEG without the EXIF block a camera adds, even though
        // object info announces EXIF/JPEG (0x3801).
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }

    private byte[] DeviceInfo()
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes((ushort)100));
        b.AddRange(BitConverter.GetBytes(Brand switch { CameraBrand.Nikon => 0x0Au, CameraBrand.Canon => 0x0Bu, CameraBrand.Sony => 0x11u, _ => 0x06u }));
        b.AddRange(BitConverter.GetBytes((ushort)100));
        b.AddRange(Text(""));
        b.AddRange(BitConverter.GetBytes((ushort)0));
        b.AddRange(U16s(Operations.OrderBy(o => o)));
        // No supported events and no capture formats are listed, whereas a PTP camera lists the
        // events it sends and its capture formats.
        b.AddRange(U16s([]));
        b.AddRange(U16s(Brand == CameraBrand.Canon ? [] : _props.Keys.Select(k => (ushort)k)));
        b.AddRange(U16s([]));
        b.AddRange(U16s([0x3801]));
        foreach (var s in new[] { Manufacturer, Model, "1.00", "0001" }) b.AddRange(Text(s));
        return [.. b];
    }

    private static byte[] Descriptor(ushort code, Prop p)
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes(code));
        b.AddRange(BitConverter.GetBytes(p.Type));
        b.Add(p.Writable ? (byte)1 : (byte)0);
        b.AddRange(Encode(p.Type, p.Value));
        // The factory default is sent equal to the current value, whereas a camera reports its own
        // factory default; only enumeration forms (flag 2) or no form are given, never ranges.
        b.AddRange(Encode(p.Type, p.Value));
        b.Add(p.Allowed.Length > 0 ? (byte)2 : (byte)0);
        if (p.Allowed.Length > 0) { b.AddRange(BitConverter.GetBytes((ushort)p.Allowed.Length)); foreach (var x in p.Allowed) b.AddRange(Encode(p.Type, x)); }
        return [.. b];
    }

    private static byte[] Encode(ushort type, long v) => type switch
    {
        2 => [(byte)v],
        4 => BitConverter.GetBytes((ushort)v),
        _ => BitConverter.GetBytes((uint)v),
    };

    private static byte[] Words(params uint[] words) => words.SelectMany(BitConverter.GetBytes).ToArray();
    private static byte[] U16s(IEnumerable<ushort> items) => [.. BitConverter.GetBytes((uint)items.Count()), .. items.SelectMany(BitConverter.GetBytes)];
    private static byte[] Text(string s) => s.Length == 0 ? [0] : [(byte)(s.Length + 1), .. Encoding.Unicode.GetBytes(s + "\0")];
}
