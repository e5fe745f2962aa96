/*
 * Captures with the standard OpInitiateCapture for any brand whose device lists that operation,
 * and offers no live view. Capture takes a snapshot of the object handles, triggers the shot, then
 * polls every 400 ms for up to 20 s, downloading handles that were not in the snapshot until one
 * yields a JPEG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera.Brands;

/// <summary>
/// Appareils déclenchant la capture à distance par <c>OP_InitiateCapture</c> :
/// l'image arrive ensuite comme nouvel objet. On relève donc les objets avant, on déclenche,
/// puis on va chercher le nouvel objet pendant 20 s.
/// </summary>
internal sealed class GenericPtpCamera : PtpCameraBase
{
    private const ushort OpGetObjectHandles = 0x1007, OpInitiateCapture = 0x100E;

    private GenericPtpCamera(MtpDevice dev, PtpDeviceInfo info, string brand) : base(dev, info, brand) { }

    public static GenericPtpCamera? TryConnect(CameraBrand brand)
    {
        // Unlike the Canon class, the entry is accepted only if it lists OpInitiateCapture,
        // whatever its manufacturer string.
        var pair = OpenFirst(brand, i => i.Operations.Contains(OpInitiateCapture));
        return pair is null ? null : new GenericPtpCamera(pair.Value.Device, pair.Value.Info, brand.ToString());
    }

    public override void StartLiveView() { }
    public override void StopLiveView() { }
    public override byte[]? GetLiveViewFrame() => null;

    private HashSet<uint> Handles()
    {
        var r = Call(() => Dev.ExecuteRead(OpGetObjectHandles, 0xFFFF_FFFF, 0, 0));
        var set = new HashSet<uint>();
        if (!r.IsOk || r.Data.Length < 4) return set;
        // The reply is a 32-bit count followed by that many 32-bit handles; the loop also stops at
        // the end of the data, so a count larger than the payload reads only the handles present.
        uint count = BitConverter.ToUInt32(r.Data, 0);
        for (int i = 0; i < count && 4 + i * 4 + 4 <= r.Data.Length; i++) set.Add(BitConverter.ToUInt32(r.Data, 4 + i * 4));
        return set;
    }

    public override byte[] Capture()
    {
        var before = Handles();
        var r = Call(() => Dev.Execute(OpInitiateCapture, 0, 0));
        if (!r.IsOk) throw new CameraOperationException("Déclenchement refusé : " + Ptp.Describe(r.Code), r.Code);

        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(20))
        {
            Thread.Sleep(400);
            // New handles are tried from highest to lowest, and a handle that is not JPEG is
            // skipped in favour of the next one.
            foreach (uint h in Handles().Except(before).OrderByDescending(h => h))
            {
                byte[]? jpg = TryDownloadJpeg(h);
                if (jpg != null) return jpg;
            }
        }
        throw new CameraOperationException("La photo n'est pas arrivée (délai dépassé). Réglez l'appareil en JPEG.", 0);
    }
}
