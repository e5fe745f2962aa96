using System.Runtime.InteropServices;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Printing;

/// <summary>
/// Les files d'impression de l'ordinateur. <b>Le même appareil</b> peut apparaître sous plusieurs
/// files qui partagent le même pilote et le même port.
/// </summary>
public static class PrinterQueues
{
    public sealed record Queue(string Name, string Driver, string Port);

    /// <summary>Toutes les files de l'ordinateur, avec leur pilote et leur port réel.</summary>
    public static IReadOnlyList<Queue> List()
    {
        var queues = new List<Queue>();
        try
        {
            // This first call only gets the buffer size. Network connections are listed along with
            // local queues, so shared queues are included too.
            EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 2, IntPtr.Zero, 0, out uint needed, out _);
            if (needed == 0) return queues;
            var buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, 2, buf, needed, out _, out uint returned))
                    return queues;
                int size = Marshal.SizeOf<PrinterInfo2>();
                for (int i = 0; i < (int)returned; i++)
                {
                    var info = Marshal.PtrToStructure<PrinterInfo2>(buf + i * size);
                    // An entry without a name is skipped, because every lookup here matches by
                    // name.
                    if (string.IsNullOrEmpty(info.pPrinterName)) continue;
                    queues.Add(new Queue(info.pPrinterName, info.pDriverName ?? "", info.pPortName ?? ""));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex) { Log.Warn("Liste détaillée des imprimantes impossible : " + ex.Message); }
        return queues;
    }

    /// <summary>Ce que le spouleur connaît de cette file — pilote et port ; les autres files qui
    /// partagent le même pilote et le même port sont nommées comme la même imprimante physique.</summary>
    public static string Describe(string printer)
    {
        if (string.IsNullOrWhiteSpace(printer)) return "";
        var all = List();
        var q = all.FirstOrDefault(x => string.Equals(x.Name, printer, StringComparison.OrdinalIgnoreCase));
        if (q == null) return "";
        // Another queue counts as the same device only if both its port and its driver match,
        // ignoring case; an empty port never matches anything.
        var sisters = all.Where(x => x != q && x.Port.Length > 0
            && string.Equals(x.Port, q.Port, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Driver, q.Driver, StringComparison.OrdinalIgnoreCase))
            .Select(x => "« " + x.Name + " »").ToList();
        return "Pilote " + q.Driver + " · port " + q.Port
             + (sisters.Count > 0 ? " · même imprimante physique que " + string.Join(", ", sisters) : "");
    }

    /// <summary>Ouvre les options d'impression de la file (printui.dll) — la fenêtre appartient à
    /// Windows : topmost levé des deux côtés pendant qu'elle est ouverte, puis redonné.</summary>
    public static async Task OpenPreferencesAsync(System.Windows.Window owner, string printer)
    {
        await WithoutTopmost(owner, async () =>
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "rundll32.exe", $"printui.dll,PrintUIEntry /e /n \"{printer.Replace("\"", "")}\"") { UseShellExecute = false });
            if (p != null) await p.WaitForExitAsync();
            Log.Info($"Options d'impression de « {printer} » ouvertes par l'opérateur.");
        });
    }

    /// <summary>Crée la file virtuelle : même pilote, même port que <paramref name="source"/>, nouveau
    /// nom. Opération <b>administrateur</b> (UAC). Renvoie le motif de l'échec, ou null si la file est
    /// en place en repassant par l'énumération.
    /// NB : l'entrée passe par <b>PowerShell</b> plutôt que par cmd.exe, qui remplacerait les % de
    /// ses arguments.</summary>
    public static async Task<string?> CreateVirtualAsync(System.Windows.Window owner, string source, string newName)
    {
        var q = List().FirstOrDefault(x => string.Equals(x.Name, source, StringComparison.OrdinalIgnoreCase));
        // Without a driver and a port, Add-Printer has nothing to attach the new queue to.
        if (q == null || q.Driver.Length == 0 || q.Port.Length == 0)
            return "pilote ou port de « " + source + " » introuvable";
        if (List().Any(x => string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
            return null; // déjà en place
        // Each value is wrapped in single quotes by QuotePowerShell, so spaces, % and $ in names reach
        // PowerShell as literal text.
        string command = $"Add-Printer -Name {QuotePowerShell(newName)} -DriverName {QuotePowerShell(q.Driver)} -PortName {QuotePowerShell(q.Port)}";
        string? error = null;
        await WithoutTopmost(owner, async () =>
        {
            try
            {
                // EncodedCommand takes the script as Base64 of UTF-16LE text, so no character has
                // to be escaped on the command line.
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)))
                { UseShellExecute = true, Verb = "runas", WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p != null) await p.WaitForExitAsync();
            }
            catch (System.ComponentModel.Win32Exception) { error = "autorisation administrateur refusée"; }
        });
        if (error != null) return error;
        // The PowerShell exit code is not read, so success is checked by listing the queues again.
        if (!List().Any(x => string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
            return "Windows n'a pas créé l'imprimante (droits administrateur ?)";
        Log.Info($"Imprimante virtuelle « {newName} » créée (pilote {q.Driver}, port {q.Port}).");
        return null;
    }

    /// <summary>Topmost levé le temps d'un dialogue du système (ou d'un outil qu'on lui confie) et
    /// redonné ensuite.</summary>
    private static async Task WithoutTopmost(System.Windows.Window owner, Func<Task> action)
    {
        var main = System.Windows.Application.Current.MainWindow;
        // The original Topmost values are saved first so that the finally block can restore them
        // exactly.
        bool ownerTop = owner.Topmost, mainTop = main?.Topmost ?? false;
        owner.Topmost = false;
        // The main window is only changed when it differs from the owner, so the owner's saved
        // value is not overwritten.
        if (main != null && main != owner) main.Topmost = false;
        try { await action(); }
        finally
        {
            if (main != null && main != owner) main.Topmost = mainTop;
            owner.Topmost = ownerTop;
            // Activating the owner brings the kiosk back in front after the system window closes.
            owner.Activate();
        }
    }

    /// <summary>Guillemets simples PowerShell, avec chaque quote interne (droite ou typographique) doublée.</summary>
    internal static string QuotePowerShell(string s) => "'" + s.Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

    // ── Interop spooler (PRINTER_INFO_2) ──────────────────────────────────────────
    private const uint PrinterEnumLocal = 2, PrinterEnumConnections = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public IntPtr pDevMode;
        public string pSepFile, pPrintProcessor, pDatatype, pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buffer,
        uint size, out uint needed, out uint returned);
}
