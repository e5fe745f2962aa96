using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;
using Windows.Devices.Enumeration;

namespace NorlaZa.Borne.Camera.Nikon;

/// <summary>
/// Sonde de connexion de l'appareil photo Nikon.
///
/// Le dialogue avec le pilote est ISOLÉ dans un processus séparé
/// (le même exécutable lancé avec <c>--sonde-nikon</c>, journal
/// <c>sonde-AAAA-MM-JJ.log</c>) : s'il plante, le plantage reste chez
/// lui et le logiciel le constate par son code de sortie. La sonde
/// retrouve l'appareil elle-même.
/// </summary>
internal static class NikonProbe
{
    /// <summary>
    /// Only the interface class filter is applied here, so disabled interfaces are also returned,
    /// unlike the selector in CameraDetect.
    /// </summary>
    private const string WpdInterfaceSelector =
        "System.Devices.InterfaceClassGuid:=\"{6AC27878-A6FA-4155-BA85-F98F491D4F33}\"";

    /// <summary>
    /// Nothing in this class reads or sets this flag; its meaning is decided by callers.
    /// </summary>
    public static bool Validated { get; set; }

    /// <summary>Dernier résultat de la sonde (code de sortie).</summary>
    public static int LastExitCode { get; private set; }

    /// <summary>
    /// L'appareil Nikon s'il est branché (nom et identifiant), sans rien
    /// ouvrir.
    /// </summary>
    public static string? FindNikon()
    {
        // The result is display text only; callers that need to open the device use
        // FindNikonDevice for the bare identifier.
        var found = FindNikonDevice();
        return found is null ? null : found.Value.Name + " (" + found.Value.Id + ")";
    }

    /// <summary>
    /// Le périphérique Windows correspondant à l'appareil Nikon, avec
    /// son identifiant complet.
    /// </summary>
    public static (string Name, string Id)? FindNikonDevice()
    {
        try
        {
            // This blocks the calling thread on the WinRT enumeration, so it must not run where
            // blocking is unacceptable.
            var all = DeviceInformation
                .FindAllAsync(WpdInterfaceSelector)
                .AsTask().GetAwaiter().GetResult();
            // The first match wins, so with several matching devices the enumeration order decides
            // which one is returned. Names starting with D3, D5 or D7 are accepted even without
            // the brand in the name or id.
            var dev = all.FirstOrDefault(d =>
                d.Id.Contains("vid_04b0", StringComparison.OrdinalIgnoreCase)
                || d.Name.Contains("Nikon", StringComparison.OrdinalIgnoreCase)
                || d.Name.StartsWith("D5", StringComparison.OrdinalIgnoreCase)
                || d.Name.StartsWith("D7", StringComparison.OrdinalIgnoreCase)
                || d.Name.StartsWith("D3", StringComparison.OrdinalIgnoreCase));
            return dev is null ? null : (dev.Name, dev.Id);
        }
        catch (Exception ex)
        {
            // Enumeration failures are logged and reported as no camera, so callers cannot tell
            // them apart from an unplugged device.
            Log.Warn("Détection des appareils (WinRT) impossible : " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Lance la sonde en processus séparé et attend son résultat.
    /// -1 : la sonde n'a pas pu être lancée.
    /// </summary>
    public static int RunInChildProcess()
    {
        // The child is this same executable, so the "--sonde-nikon" switch must be handled at
        // startup for the probe to run.
        var exe = Environment.ProcessPath;
        if (exe is null) return -1;
        try
        {
            var psi = new ProcessStartInfo(exe, "--sonde-nikon")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start can return null; the null-forgiving operator then leads to an
            // exception that the catch turns into -1.
            using var proc = Process.Start(psi)!;
            // 45000 ms must cover the whole probe, including up to 20 live view polls of 150 ms
            // each, which is at least 3 s of sleeping.
            if (!proc.WaitForExit(45000))
            {
                // Sonde bloquée : on l'arrête.
                try { proc.Kill(entireProcessTree: true); } catch { }
                // -2 and -1 are chosen here and do not collide with the probe's own exit codes 0,
                // 2 and 3.
                LastExitCode = -2;
                Log.Warn("Sonde Nikon : bloquée (45 s), arrêtée.");
                return LastExitCode;
            }
            LastExitCode = proc.ExitCode;
            Log.Info("Sonde Nikon terminée : " + Describe(LastExitCode) + ".");
            return LastExitCode;
        }
        catch (Exception ex)
        {
            Log.Error("Lancement de la sonde Nikon impossible", ex);
            return LastExitCode = -1;
        }
    }

    /// <summary>
    /// Crash exit codes arrive as unsigned NTSTATUS-style values, so they are compared through
    /// unchecked int casts. For example 0xC0000005 reads as -1073741819.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        0 => "connexion réussie",
        2 => "aucun Nikon trouvé par la sonde",
        3 => "erreur de communication (voir journal de la sonde)",
        -2 => "sonde bloquée",
        -1 => "sonde impossible à lancer",
        unchecked((int)0xC0000005) => "PLANTAGE du pilote (violation d'accès 0xC0000005)",
        unchecked((int)0xE0434352) => "PLANTAGE (exception .NET non gérée)",
        _ => $"arrêt inattendu (code 0x{code:X8})",
    };

    /// <summary>Dernières lignes du journal de la sonde du jour.</summary>
    public static string LogTail(int lines = 30)
    {
        try
        {
            // Only today's log is read, so a probe run just before midnight is looked up under the
            // new date and shows no log.
            var path = Path.Combine(Paths.LogsDir, $"sonde-{DateTime.Now:yyyy-MM-dd}.log");
            if (!File.Exists(path)) return "(pas de journal de sonde)";
            // FileShare.ReadWrite lets the log be read while the logger or a running probe still
            // has it open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            // Splitting on '\n' keeps any '\r', and a trailing newline yields an empty last
            // element, which counts toward the line limit.
            var all = reader.ReadToEnd().Split('\n');
            return string.Join("\n",
                all.Skip(Math.Max(0, all.Length - lines)));
        }
        catch (Exception ex)
        {
            return "(journal illisible : " + ex.Message + ")";
        }
    }

    private static void Step(string message) => Log.Info("SONDE " + message);

    /// <summary>
    /// Déroulement de la sonde, de l'ouverture de l'appareil au live view.
    /// Aucune photo n'est prise.
    /// </summary>
    public static int RunProbe()
    {
        // Every step is logged before it runs, so after a crash the last "SONDE" line in the log
        // names the step that died.
        Step($"démarrage (logiciel v{App.Version}, Windows {Environment.OSVersion.Version})");
        try
        {
            Step("1. détection WinRT : " + (FindNikon() ?? "aucun Nikon"));
            Step("2. liste des appareils WPD…");
            var all = MtpDevice.ListDevices();
            Step($"2. {all.Count} appareil(s) [{MtpDevice.LastListInfo}] : "
                 + string.Join(" | ", all.Select(d =>
                     $"{d.FriendlyName} / {d.Manufacturer} / {d.Id}")));
            // A device missing from the WPD list is retried through the WinRT id, which can still
            // open.
            var entry = all.FirstOrDefault(NikonCamera.IsNikonEntry);
            if (entry is null)
            {
                // L'appareil n'est pas dans la liste WPD : la détection
                // WinRT connaît l'identifiant, on tente l'ouverture directe.
                var viaWinrt = FindNikonDevice();
                if (viaWinrt is null) { Step("aucun Nikon → fin"); return 2; }
                Step("2b. pas dans la liste WPD : ouverture directe avec l'identifiant Windows");
                // The manufacturer is filled in here because the WinRT result carries none.
                entry = new MtpDevice.DeviceEntry(viaWinrt.Value.Id, viaWinrt.Value.Name,
                    "Nikon Corporation");
            }
            Step($"3. ouverture de {entry.Id}…");
            using var device = MtpDevice.Open(entry.Id);
            Step("3. ouvert");

            Step("4. GetDeviceInfo…");
            var deviceInfoReply = device.ExecuteRead(Ptp.OpGetDeviceInfo);
            Step($"4. réponse {Ptp.Describe(deviceInfoReply.Code)}, {deviceInfoReply.Data.Length} octets");
            // Return code 3 means a communication error and matches the text in Describe.
            if (!deviceInfoReply.IsOk) return 3;
            // Everything after this depends on the parsed lists of operations and properties, so
            // commands the camera does not advertise are never sent.
            var deviceInfo = PtpDeviceInfo.Parse(deviceInfoReply.Data);
            Step($"4. {deviceInfo.Manufacturer} {deviceInfo.Model}, firmware {deviceInfo.Version}, "
                 + $"{deviceInfo.Operations.Count} commandes : "
                 + string.Join(" ", deviceInfo.Operations.Select(o => o.ToString("X4"))));

            // DeviceReady (0x90C8) si l'appareil le propose.
            if (deviceInfo.Operations.Contains(Ptp.NikonDeviceReady))
            {
                Step("5. DeviceReady…");
                var dr = device.Execute(Ptp.NikonDeviceReady);
                Step("5. réponse " + Ptp.Describe(dr.Code));
            }

            Step("6. batterie…");
            // Propriété BatteryLevel (0x5001).
            var battery = device.ExecuteRead(Ptp.OpGetDevicePropValue, Ptp.PropBatteryLevel);
            // Only the first byte is shown as a percentage. An empty payload leaves out the value
            // instead of failing.
            Step("6. réponse " + Ptp.Describe(battery.Code)
                 + (battery.Data.Length > 0 ? $", {battery.Data[0]} %" : ""));

            // Chaque réglage proposé par cet appareil est lu, sans jamais
            // en écrire un.
            foreach (var (code, label) in CameraSettings.Supported)
            {
                // Only properties listed in the device info are queried, which keeps unsupported
                // requests away from the driver.
                if (!deviceInfo.Properties.Contains(code)) { Step($"6b. {label} : non proposé"); continue; }
                var d = device.ExecuteRead(Ptp.OpGetDevicePropDesc, code);
                if (!d.IsOk) { Step($"6b. {label} : {Ptp.Describe(d.Code)}"); continue; }
                try
                {
                    // A descriptor that cannot be parsed is logged and skipped, so one bad setting
                    // does not abort the probe.
                    var s = CameraSettings.ParseDescriptor(d.Data);
                    Step($"6b. {label} : {s.Label(s.Current)}"
                         + (s.Writable ? "" : " (lecture seule)") + $" – {s.Allowed.Count} valeur(s)");
                }
                catch (Exception ex) { Step($"6b. {label} : illisible ({ex.Message})"); }
            }

            // Live view Nikon : démarrage 0x9201, image 0x9203, arrêt 0x9202.
            if (deviceInfo.Operations.Contains(Ptp.NikonStartLiveView))
            {
                Step("7. démarrage du live view…");
                var sr = device.Execute(Ptp.NikonStartLiveView);
                Step("7. réponse " + Ptp.Describe(sr.Code));

                // Polling stops at 20 tries. An OK reply of 1000 bytes or less is treated as not
                // yet a real frame, and polling continues.
                try
                {
                    for (int i = 0; i < 20; i++)
                    {
                        Thread.Sleep(150);
                        var got = device.ExecuteRead(Ptp.NikonGetLiveViewImage);
                        Step($"8. image live view {i + 1} : "
                             + Ptp.Describe(got.Code)
                             + $", {got.Data.Length} octets");
                        if (got.IsOk && got.Data.Length > 1000) break;
                    }
                }
                finally
                {
                    Step("9. arrêt du live view…");
                    // Live view is always stopped once it has been started, even when no frame
                    // arrived or a poll failed, so the camera is not left in live view.
                    var stopped = device.Execute(Ptp.NikonEndLiveView);
                    Step("9. réponse " + Ptp.Describe(stopped.Code));
                }
            }
            Step("10. fermeture… OK, tout fonctionne");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("SONDE échec", ex);
            return 3;
        }
    }
}
