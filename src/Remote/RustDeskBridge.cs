/*
 * Installs a remote-desktop tool on this machine and reports the ID an administrator connects to.
 * If the executable is missing, InstallAsync finds the newest Windows installer through the GitHub
 * releases API and downloads it. It then writes a PowerShell script that runs the installer, sets
 * the access password and writes the ID to id.txt, and runs that script elevated. The password is
 * saved to the configuration only after the executable is found in place. Id later reads the ID
 * from the tool's config files or from id.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Remote;

/// <summary>RustDesk : assistance à distance opérée depuis un poste d'administration, via Internet.
///
/// Wellario télécharge la dernière version publiée sur GitHub et l'installe avec les droits
/// administrateur. Il mémorise le mot de passe d'accès et relève l'identifiant du poste, que
/// l'administrateur utilise pour s'y connecter via le client RustDesk.</summary>
public static class RustDeskBridge
{
    /// <summary>
    /// InstallAsync checks for this fixed Program Files path through Installed, and the generated
    /// script waits for it, so the installer must place the executable here.
    /// </summary>
    public static string ExePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");

    public static bool Installed => File.Exists(ExePath);

    /// <summary>Mot de passe d'accès mémorisé (protégé dans la configuration).</summary>
    public static string? Password
    {
        get
        {
            string? value = Secret.UnprotectString(App.Config.Distance.RustDeskMotDePasse);
            // An empty result counts as no password, so InstallAsync generates a new one instead.
            return value is { Length: > 0 } ? value : null;
        }
    }

    /// <summary>
    /// Fourteen random bytes are each reduced by remainder to an index into the alphabet, giving a
    /// 14-character password.
    /// </summary>
    private static string NewPassword() => new(RandomNumberGenerator.GetBytes(14)
        .Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"[b % "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789".Length]).ToArray());

    /// <summary>Télécharge et installe RustDesk puis mémorise le mot de passe d'accès. Rend compte de
    /// la progression ; retourne null si tout s'est bien passé, sinon la cause d'un échec.</summary>
    public static async Task<string?> InstallAsync(IProgress<string> progress)
    {
        string dir = Path.Combine(Paths.Root, "rustdesk");
        Directory.CreateDirectory(dir);
        // Stays null when already installed; the script then skips the installer but still resets
        // the password and fetches the ID.
        string? installer = null;
        if (!Installed)
        {
            progress.Report("Recherche de la dernière version de RustDesk…");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Wellario/" + App.Version);
            string url;
            try
            {
                string release = await http.GetStringAsync("https://api.github.com/repos/rustdesk/rustdesk/releases/latest");
                JsonNode? assets = JsonNode.Parse(release)?["assets"];
                // Takes the first asset URL ending in -x86_64.exe that does not contain "sciter".
                // If there are no assets or no URL matches, the result is an empty string, which
                // is rejected below.
                url = assets?.AsArray().Select(a => a?["browser_download_url"]?.ToString() ?? "")
                    .FirstOrDefault(u => u.EndsWith("-x86_64.exe", StringComparison.OrdinalIgnoreCase) && !u.Contains("sciter", StringComparison.OrdinalIgnoreCase)) ?? "";
            }
            catch (Exception ex) { return "pas d'accès à internet pour télécharger RustDesk (" + ex.Message + ")"; }
            if (url.Length == 0) return "version Windows de RustDesk introuvable sur leur site";
            progress.Report("Téléchargement de RustDesk…");
            // The local file name is the last segment of the download URL's path.
            installer = Path.Combine(dir, Path.GetFileName(new Uri(url).LocalPath));
            try
            {
                // The download goes to a .part file, so a download that stops part-way never
                // leaves a file under the final name.
                await using (var stream = await http.GetStreamAsync(url))
                    await using (var file = File.Create(installer + ".part"))
                        await stream.CopyToAsync(file);
            }
            catch (Exception ex) { return "téléchargement interrompu (" + ex.Message + ")"; }
            // The move overwrites any installer left by an earlier run.
            File.Move(installer + ".part", installer, true);
            Log.Info("RustDesk téléchargé : " + Path.GetFileName(installer) + ".");
        }

        // Reusing the stored password keeps the same credential across reinstalls.
        string password = Password ?? NewPassword();
        string idFile = Path.Combine(dir, "id.txt");
        // A stale id.txt is removed so a failed run cannot report an old ID.
        if (File.Exists(idFile)) File.Delete(idFile);
        string script = Path.Combine(dir, "installer.ps1");
        // The script waits up to 90 seconds for the executable, then adds fixed pauses before
        // setting the password and querying the ID. 'Continue' lets later steps run even if one
        // fails.
        File.WriteAllText(script,
            $"$ErrorActionPreference = 'Continue'\r\n" +
            $"$rd = {Quote(ExePath)}\r\n" +
            (installer is null ? "" : $"Start-Process -FilePath {Quote(installer)} -ArgumentList '--silent-install' -Wait") + "\r\n" +
            $"for ($i = 0; $i -lt 90 -and -not (Test-Path $rd); $i++) {{ Start-Sleep -Seconds 1 }}\r\n" +
            $"Start-Sleep -Seconds 4\r\n" +
            $"& $rd --password {Quote(password)} | Out-Null\r\n" +
            $"Start-Sleep -Seconds 2\r\n" +
            $"(& $rd --get-id | Out-String).Trim() | Set-Content -Path {Quote(idFile)} -Encoding ASCII");
        progress.Report("Installation… acceptez la demande d'autorisation de Windows.");
        try
        {
            // The runas verb needs UseShellExecute and triggers the Windows elevation prompt;
            // refusing it throws Win32Exception.
            var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            };
            using var proc = Process.Start(psi);
            // Waiting for the script to exit ensures id.txt is written before it is read.
            if (proc is not null) await proc.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception) { return "autorisation administrateur refusée"; }
        finally { try { File.Delete(script); } catch { } }
        // The script's exit code is not checked, so success is judged only by the executable being
        // present.
        if (!Installed) return "RustDesk ne s'est pas installé (voir le journal de Windows)";

        App.Config.Distance.RustDeskMotDePasse = Secret.ProtectString(password);
        App.TrySaveConfig();
        // Only digits are kept, for example "123 456 789" becomes "123456789". A missing file
        // gives an empty ID, which is simply left out of the log.
        string id = File.Exists(idFile) ? new string(File.ReadAllText(idFile).Where(char.IsDigit).ToArray()) : "";
        Log.Info("RustDesk prêt pour la prise en main" + (id.Length > 0 ? " (ID " + id + ")" : "") + ".");
        try { if (installer is not null) File.Delete(installer); } catch { }
        return null;
    }

    public static string? Id()
    {
        // Sources are tried in this order, and the first line yielding at least six digits wins.
        foreach (string file in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "config", "RustDesk.toml"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk.toml"),
            Path.Combine(Paths.Root, "rustdesk", "id.txt"),
        })
        {
            // A file that cannot be read is skipped and the next source is tried.
            try
            {
                if (!File.Exists(file)) continue;
                foreach (string line in File.ReadLines(file))
                {
                    string t = line.Trim();
                    if (file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        string digits = new(t.Where(char.IsDigit).ToArray());
                        if (digits.Length >= 6) return digits;
                    }
                    else if (t.StartsWith("id", StringComparison.Ordinal) && t.Contains('='))
                    {
                        // Digits are taken after the first '=', so id = '123456789' gives
                        // 123456789.
                        string digits = new(t[(t.IndexOf('=') + 1)..].Where(char.IsDigit).ToArray());
                        if (digits.Length >= 6) return digits;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal by doubling inner quotes, so O'Neil becomes
    /// 'O''Neil' with no variable expansion.
    /// </summary>
    internal static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}
