using System.Runtime.InteropServices;

namespace NorlaZa.Borne.Printing;

/// <summary>
/// Récupère le DEVMODE d'un travail d'impression <b>tel qu'il est posé dans la file</b> : c'est lui
/// qui dit quel papier le pilote actif sert lui-même. Ce module sait <b>attendre</b> et <b>lire</b> ce
/// travail, rien d'autre.
/// </summary>
public static class DevModeCapture
{
    /// <summary>Attend le premier travail autre que le nôtre dans la file de <paramref name="printer"/>,
    /// puis le rend avec son DEVMODE. <b>null</b> s'il n'en apparaît aucun avant <paramref name="timeout"/>.</summary>
    public static async Task<Captured?> WaitForJobAsync(string printer, TimeSpan timeout, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            if (!OpenPrinter(printer, out var h, IntPtr.Zero)) throw new InvalidOperationException($"Imprimante « {printer} » inaccessible.");
            try
            {
                var deadline = DateTime.UtcNow + timeout;
                // Cancellation is checked here as well as by Task.Run, because once the loop has
                // started only this test stops it before the timeout.
                while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                {
                    var c = ReadJobs(h);
                    if (c != null) return c;
                    // Polls every 80 ms until the deadline or cancellation, so a job that stays in
                    // the queue only briefly can still be seen.
                    Thread.Sleep(80);
                }
                return null;
            }
            finally { ClosePrinter(h); }
        }, ct);
    }

    /// <summary>Lit la file : le premier travail dont le document n'est pas le nôtre.</summary>
    private static Captured? ReadJobs(IntPtr h)
    {
        // A first call with no buffer only asks the spooler for the size needed; an empty queue
        // leaves it at zero and ends the pass.
        EnumJobs(h, 0, 64, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return null;
        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            // The queue can change between the two calls, so a failed second call just returns
            // null and the poll tries again.
            if (!EnumJobs(h, 0, 64, 2, buf, needed, out _, out var returned)) return null;
            var size = Marshal.SizeOf<JOB_INFO_2>();
            for (int i = 0; i < (int)returned; i++)
            {
                // JOB_INFO_2 entries sit back to back from the start of the buffer, while the
                // strings and DEVMODE they point to also lie inside this buffer, so every pointer
                // is read before it is freed.
                var j = Marshal.PtrToStructure<JOB_INFO_2>(buf + i * size);
                var doc = Marshal.PtrToStringUni(j.pDocument) ?? "";
                if (doc.Contains("Boothéo", StringComparison.Ordinal)
                    || doc.Contains("La Boîte à Sourires", StringComparison.Ordinal)
                    || j.pDevMode == IntPtr.Zero) continue;
                // DEVMODEW : taille de la structure à l'offset 68, taille de la zone privée à 70
                var dmSize = (ushort)Marshal.ReadInt16(j.pDevMode, 68);
                var dmDriverExtra = (ushort)Marshal.ReadInt16(j.pDevMode, 70);
                // A size under 166 would end before the form name read at bytes 102 to 165, so such
                // a job is skipped.
                if (dmSize < 166) continue;
                // The copy holds the public part plus the driver's private part; both are needed
                // for the driver to get back exactly the same settings.
                var bytes = new byte[dmSize + dmDriverExtra];
                Marshal.Copy(j.pDevMode, bytes, 0, bytes.Length);
                // The form name field holds 32 UTF-16 characters, which is 64 bytes; text after
                // the first NUL is cut off.
                var name = System.Text.Encoding.Unicode.GetString(bytes, 102, 64).TrimEnd('\0');
                int nul = name.IndexOf('\0');
                if (nul >= 0) name = name[..nul];
                // Sizes are stored in tenths of a millimetre and 254 tenths make one inch, so a
                // width of 1524 gives 6 inches.
                return new Captured(bytes,
                    doc,
                    Marshal.PtrToStringUni(j.pDatatype) ?? "",
                    name,
                    BitConverter.ToInt16(bytes, 82) / 254.0, // dmPaperWidth, dixièmes de mm
                    BitConverter.ToInt16(bytes, 80) / 254.0, // dmPaperLength
                    BitConverter.ToInt16(bytes, 78),         // dmPaperSize
                    BitConverter.ToInt16(bytes, 76));        // dmOrientation
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Recopie un DEVMODE dans un bloc mémoire alloué au format GMEM_MOVEABLE|ZEROINIT.
    /// L'appelant libère avec Free.</summary>
    public static IntPtr ToHGlobal(byte[] devmode)
    {
        // GMEM_MOVEABLE gives a handle that has to be locked to get an address; dialogs that
        // expect a DEVMODE handle take this kind of block.
        var h = GlobalAlloc(0x0002 | 0x0040, (nuint)devmode.Length); // GMEM_MOVEABLE | GMEM_ZEROINIT
        if (h == IntPtr.Zero) throw new OutOfMemoryException();
        var p = GlobalLock(h);
        try { Marshal.Copy(devmode, 0, p, devmode.Length); }
        finally { GlobalUnlock(h); }
        return h;
    }

    /// <summary>
    /// A zero handle is ignored, so this can be called on a handle that was never allocated.
    /// </summary>
    public static void Free(IntPtr h) { if (h != IntPtr.Zero) GlobalFree(h); }

    public sealed record Captured(byte[] DevMode, string Document, string Datatype, string FormName,
                                  double WidthInches, double LengthInches, short PaperSize, short Orientation)
    {
        /// <summary>
        /// Orientation 2 means landscape; any other value is shown as portrait.
        /// </summary>
        public string Describe => $"« {FormName} » {WidthInches:0.##} × {LengthInches:0.##} po (code {PaperSize}, orientation {(Orientation == 2 ? "paysage" : "portrait")})";
    }

    /// <summary>
    /// The field order and types must match the native JOB_INFO_2 exactly, because each entry's
    /// offset comes from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_2
    {
        public uint JobId;
        public IntPtr pPrinterName, pMachineName, pUserName, pDocument, pNotifyName, pDatatype,
                      pPrintProcessor, pParameters, pDriverName, pDevMode, pStatus, pSecurityDescriptor;
        public uint Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
        public SYSTEMTIME Submitted;
        public uint Time, PagesPrinted;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEMTIME { public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level,
                                        IntPtr pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);
}
