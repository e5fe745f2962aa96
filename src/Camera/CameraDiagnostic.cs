/*
 * Builds a text report on the camera link in five numbered parts: running processes whose names
 * match the Grabbers list, the Nikon device found by Windows, a probe run in a child process with
 * its result and log tail, the WPD device list with GetDeviceInfo on Nikon entries, and connected
 * USB devices from pnputil. Parts 1, 4 and 5 catch their own exceptions and write the message into
 * the report, so a failure there does not stop later parts. Part 4 runs only when the probe
 * returns 0. The text is logged and written to a timestamped file in the logs folder; the returned
 * path is null if that write failed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NorlaZa.Borne.Camera.Nikon;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Camera;

/// <summary>
/// Rapport de diagnostic de l'appareil photo : logiciels concurrents, détection
/// Windows, sonde dans un processus séparé, liste WPD et périphériques USB Nikon.
/// Le rapport est journalisé et enregistré dans le dossier des journaux.
/// </summary>
internal static class CameraDiagnostic
{
    /// <summary>Logiciels susceptibles de s'accaparer l'appareil.</summary>
    private static readonly string[] Grabbers =
    {
        "fotomaster", "foto master", "fmx", "nktransfer", "nikon transfer", "viewnx", "nx studio", "nxstudio",
        "camera control pro", "digicamcontrol", "cameracontrol", "dslrbooth", "sparkbooth", "breeze", "photoboof",
        "microsoft.photos", "wiaacmgr", "lightroom", "capture one",
    };

    /// <summary>Produit le rapport ; renvoie son texte et le fichier écrit (ou <c>null</c>).</summary>
    public static (string, string?) Run(CameraService service)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Diagnostic appareil photo – {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Logiciel v{App.Version} · Windows {Environment.OSVersion.Version} · {RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"Mode choisi : {service.Mode} · état : {service.State} – {service.StatusText}");
        sb.AppendLine();

        sb.AppendLine("1) Logiciels qui peuvent bloquer l'appareil");
        try
        {
            // Reading ProcessName can throw, for example when a process exits during enumeration.
            // Such names become empty and are filtered out. Spaces are stripped from both sides
            // before a case-insensitive substring test, so "nx studio" matches a process named
            // "NXStudio". Distinct reports several instances of the same program only once.
            var open = Process.GetProcesses()
                .Select(p =>
                {
                    try { return p.ProcessName; }
                    catch { return ""; }
                })
                .Where(n => n.Length > 0 && Grabbers.Any(g =>
                    n.Replace(" ", "").Contains(g.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            sb.AppendLine(open.Count == 0
                ? "   aucun ✓"
                : "   ⚠ OUVERTS : " + string.Join(", ", open) + " → fermez-les (et retirez-les du démarrage de Windows)");
        }
        catch (Exception ex)
        {
            sb.AppendLine("   (liste impossible : " + ex.Message + ")");
        }
        sb.AppendLine();

        sb.AppendLine("2) Nikon détecté par Windows (WinRT)");
        // A null result from FindNikon is shown as "aucun".
        sb.AppendLine("   " + (NikonProbe.FindNikon() ?? "aucun"));
        sb.AppendLine();

        sb.AppendLine("3) Sonde (connexion complète dans un processus séparé)");
        // The exit code of the child process drives the rest of the report: 0 lets part 4 run.
        int probeCode = NikonProbe.RunInChildProcess();
        sb.AppendLine($"   résultat : {NikonProbe.Describe(probeCode)} (code {probeCode})");
        sb.AppendLine("   --- journal de la sonde ---");
        // Lines are split on '\n' and TrimEnd removes any trailing '\r' before indenting.
        foreach (var line in NikonProbe.LogTail(40).Split('\n'))
            sb.AppendLine("   " + line.TrimEnd());
        sb.AppendLine();

        // With a non-zero probe code, no WPD device is enumerated or opened in this process.
        if (probeCode != 0)
        {
            sb.AppendLine("(la liste WPD dans ce processus est sautée : la sonde a échoué, on ne prend pas le risque)");
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("4) Appareils vus par Windows (WPD)");
            try
            {
                var devices = MtpDevice.ListDevices();
                sb.AppendLine("   énumération : " + MtpDevice.LastListInfo);
                if (devices.Count == 0)
                    sb.AppendLine("   aucun appareil dans la liste WPD (la sonde ouvre alors l'appareil avec l'identifiant Windows)");
                foreach (var entry in devices)
                {
                    // Only entries recognised as Nikon are opened and queried. Other entries are
                    // listed without an arrow.
                    bool isNikon = NikonCamera.IsNikonEntry(entry);
                    sb.AppendLine($"   {(isNikon ? "→" : " ")} {entry.FriendlyName} · {entry.Manufacturer}");
                    sb.AppendLine($"       {entry.Id}");
                    if (!isNikon) continue;

                    // device is declared outside the try so that finally can dispose it when
                    // ExecuteRead or Parse throws. If Open itself throws, device stays null and
                    // nothing is disposed.
                    MtpDevice? device = null;
                    try
                    {
                        device = MtpDevice.Open(entry.Id);
                        sb.AppendLine("       ouverture : OK");
                        var response = device.ExecuteRead(Ptp.OpGetDeviceInfo);
                        sb.AppendLine($"       GetDeviceInfo : {Ptp.Describe(response.Code)} ({response.Data.Length} octets)");
                        // The reply is parsed only when it is OK and carries data. An empty OK
                        // reply prints the status line alone.
                        if (response.IsOk && response.Data.Length != 0)
                        {
                            var info = PtpDeviceInfo.Parse(response.Data);
                            sb.AppendLine($"       modèle : {info.Manufacturer} {info.Model} · firmware {info.Version}");
                            // Both flags come from the operation codes the camera lists in its
                            // DeviceInfo.
                            sb.AppendLine($"       live view : {(info.Operations.Contains(Ptp.NikonGetLiveViewImage) ? "oui" : "NON")} · "
                                + $"déclenchement : {(info.Operations.Contains(Ptp.NikonInitiateCaptureRecInSdram) ? "oui" : "non")}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // HResult is printed as eight uppercase hex digits next to the exception
                        // type and message.
                        sb.AppendLine($"       ÉCHEC : {ex.GetType().Name} 0x{ex.HResult:X8} – {ex.Message}");
                    }
                    finally
                    {
                        device?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"   ÉCHEC de l'énumération : {ex.GetType().Name} 0x{ex.HResult:X8} – {ex.Message}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("5) Périphériques USB Nikon branchés (gestionnaire de périphériques)");
        try
        {
            var psi = new ProcessStartInfo("pnputil", "/enum-devices /connected")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            // All standard output is read before waiting, so the child cannot stall on a full
            // output pipe. The wait is then capped at 15 seconds and its result is not checked.
            string output = proc!.StandardOutput.ReadToEnd();
            proc.WaitForExit(15000);
            // After removing '\r', blank lines separate one device from the next. A block is kept
            // when vendor ID 04B0 appears anywhere in it.
            var blocks = output.Replace("\r", "")
                .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Where(b => b.Contains("VID_04B0", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (blocks.Count == 0)
                sb.AppendLine("   aucun périphérique Nikon branché (câble ? appareil éteint ? câble « charge seule » ?)");
            foreach (var block in blocks)
                foreach (var line in block.Split('\n'))
                    sb.AppendLine("   " + line.Trim());
        }
        catch (Exception ex)
        {
            sb.AppendLine("   (pnputil indisponible : " + ex.Message + ")");
        }

        string text = sb.ToString();
        // file stays null when the logs folder cannot be created or the write fails. The report is
        // still logged and returned.
        string? file = null;
        try
        {
            Directory.CreateDirectory(Paths.LogsDir);
            file = Path.Combine(Paths.LogsDir, $"diagnostic-appareil-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(file, text, Encoding.UTF8);
        }
        catch
        {
            file = null;
        }
        // The full text is logged even when the file was written.
        Log.Info("Diagnostic appareil :\n" + text);
        return (text, file);
    }
}
