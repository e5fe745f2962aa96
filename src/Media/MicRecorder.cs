/*
 * Records the default Windows microphone into memory as 16-bit stereo 48 kHz PCM. TryStart opens
 * the device with no callback, and the constructor queues four unmanaged buffers and starts
 * capture. A background thread then polls each buffer's done flag, appends finished data to one
 * shared stream and hands the buffer back to the driver. Stop or Dispose runs Close once: it stops
 * the thread, flushes the partly filled buffers, frees the native memory and returns everything
 * captured.
 */
using System.Runtime.InteropServices;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Media;

/// <summary>
/// Son du micro par défaut pendant un message vidéo, en PCM 16 bits stéréo 48 kHz, par l'API
/// waveIn de Windows (winmm) : des tampons de 100 ms tournent entre le pilote et un fil qui les
/// recopie.
/// </summary>
public sealed class MicRecorder : IDisposable
{
    /// <summary>
    /// 48000 samples × 2 channels × 2 bytes / 10 = 19200 bytes, so each buffer holds 100 ms and the
    /// four buffers give about 400 ms of slack before the driver runs out.
    /// </summary>
    private const int SampleRate = 48_000, Channels = 2, BufferBytes = SampleRate * Channels * 2 / 10, BufferCount = 4;
    /// <summary>
    /// WaveMapper lets winmm pick the default input device, and WhdrDone is the header flag the
    /// driver sets once a buffer is handed back.
    /// </summary>
    private const uint WaveMapper = uint.MaxValue, WhdrDone = 1;

    private readonly IntPtr _handle;
    private readonly List<IntPtr> _headers = new();
    private readonly MemoryStream _pcm = new();
    private readonly Thread _pump;
    /// <summary>
    /// Volatile because the pump thread reads it in its loop while Close clears it from another
    /// thread.
    /// </summary>
    private volatile bool _running = true;
    private bool _closed;

    private MicRecorder(IntPtr handle)
    {
        _handle = handle;
        var size = Marshal.SizeOf<WaveHeader>();
        for (var i = 0; i < BufferCount; i++)
        {
            var header = Marshal.AllocHGlobal(size);
            // The data block and the header are both new unmanaged allocations, so nothing old
            // needs freeing.
            Marshal.StructureToPtr(new WaveHeader { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes }, header, false);
            Check(waveInPrepareHeader(_handle, header, size));
            Check(waveInAddBuffer(_handle, header, size));
            _headers.Add(header);
        }
        // Capture starts only after every buffer is prepared and queued.
        Check(waveInStart(_handle));
        _pump = new Thread(Pump) { IsBackground = true, Name = "Micro" };
        _pump.Start();
    }

    /// <summary>Démarre l'enregistrement, ou null quand aucun micro ne peut s'ouvrir (la vidéo se fait alors sans son).</summary>
    public static MicRecorder? TryStart()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (waveInGetNumDevs() == 0) return null;
            var format = new WaveFormat
            {
                wFormatTag = 1, nChannels = Channels, nSamplesPerSec = SampleRate, wBitsPerSample = 16,
                nBlockAlign = Channels * 2, nAvgBytesPerSec = SampleRate * Channels * 2,
            };
            // There is no callback, so completion is only seen through WhdrDone, which Pump polls.
            // An open failure gives null, the same as having no device.
            if (waveInOpen(out var handle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0) return null;
            return new MicRecorder(handle);
        }
        catch (Exception ex)
        {
            Log.Warn("Micro indisponible : " + ex.Message);
            return null;
        }
    }

    /// <summary>Arrête l'enregistrement et rend le son enregistré.</summary>
    public byte[] Stop()
    {
        Close();
        lock (_pcm) return _pcm.ToArray();
    }

    public void Dispose() => Close();

    private void Close()
    {
        if (_closed) return;
        _closed = true;
        // The pump is stopped and joined before the reset, so it cannot re-queue a buffer while
        // the buffers are being released.
        _running = false;
        _pump.Join();
        // waveInReset rend les tampons en cours, marqués terminés avec ce qu'ils ont reçu.
        waveInReset(_handle);
        var size = Marshal.SizeOf<WaveHeader>();
        foreach (var header in _headers)
        {
            // After the reset, each returned buffer carries its partial recording, which is
            // appended here before the memory is freed.
            Collect(header);
            waveInUnprepareHeader(_handle, header, size);
            Marshal.FreeHGlobal(Marshal.PtrToStructure<WaveHeader>(header).lpData);
            Marshal.FreeHGlobal(header);
        }
        waveInClose(_handle);
    }

    private void Pump()
    {
        var size = Marshal.SizeOf<WaveHeader>();
        while (_running)
        {
            foreach (var header in _headers)
                if (Collect(header)) waveInAddBuffer(_handle, header, size);
            // A 20 ms poll checks each 100 ms buffer several times while it fills.
            Thread.Sleep(20);
        }
    }

    /// <summary>Recopie un tampon rempli par le pilote et le marque vide ; faux s'il n'était pas prêt.</summary>
    private bool Collect(IntPtr header)
    {
        var h = Marshal.PtrToStructure<WaveHeader>(header);
        if ((h.dwFlags & WhdrDone) == 0) return false;
        // After a reset, dwBytesRecorded can be less than the buffer length, or even 0.
        var data = new byte[h.dwBytesRecorded];
        Marshal.Copy(h.lpData, data, 0, data.Length);
        lock (_pcm) _pcm.Write(data);
        // The flag and byte count are cleared in this copy and written back, so the same data is
        // never appended twice.
        h.dwFlags &= ~WhdrDone;
        h.dwBytesRecorded = 0;
        Marshal.StructureToPtr(h, header, false);
        return true;
    }

    private static void Check(int result)
    {
        if (result != 0) throw new InvalidOperationException($"waveIn : erreur {result}.");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        /// <summary>
        /// A tag of 1 means PCM, and cbSize stays 0 because PCM has no extra format bytes.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr handle, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr handle);
}
