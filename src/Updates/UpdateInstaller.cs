/*
 * Replaces the kiosk executable and checks that the new copy starts. Run first waits for the old
 * process to exit and copies the new file over the target with retries. It then starts the target
 * and polls once a second, for up to three minutes, for a marker file named for the version. If
 * the marker never appears, it puts the backup back, writes a failure file with the reason and
 * relaunches the target. The only shared state is on disk: the target, the backup and the two
 * marker paths from Updater.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Updates;

/// <summary>
/// Applique une mise à jour : il attend la fermeture du logiciel, remplace l'ancien logiciel,
/// relance, vérifie que la nouvelle version démarre, et sinon remet l'ancienne.
/// Lancé par Wellario avec : --pid, --cible, --nouveau, --version, --secours.
/// Code de retour : 0 ok, 1 paramètres incomplets, 2 mise à jour annulée (version précédente),
/// 3 erreur inattendue.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>Délai laissé à la nouvelle version pour signaler son bon démarrage.</summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(3);

    public static int Run(string[] args)
    {
        try
        {
            return RunCore(args);
        }
        catch (Exception ex)
        {
            Log.Error("Installation interrompue", ex);
            // On ne laisse pas la borne sans logiciel : on tente de relancer l'ancienne version
            var cible = Arg(args, "--cible");
            try
            {
                if (cible.Length > 0 && File.Exists(cible))
                {
                    StartBorne(cible);
                }
            }
            catch (Exception inner)
            {
                Log.Error("Relance de la borne impossible", inner);
            }
            return 3;
        }
    }

    private static int RunCore(string[] args)
    {
        // NumberStyles.None rejects signs and spaces, so a pid of "-5", "abc" or a missing pid
        // becomes 0, which WaitForExit treats as nothing to wait for.
        var pid = int.TryParse(Arg(args, "--pid"), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
        var cible = Arg(args, "--cible");
        var nouveau = Arg(args, "--nouveau");
        var version = Arg(args, "--version");
        var secours = Arg(args, "--secours");

        // Only the new file must exist here; the backup is checked later, just before a rollback.
        if (cible.Length == 0 || nouveau.Length == 0 || version.Length == 0 || !File.Exists(nouveau))
        {
            Log.Error("Installation : paramètres incomplets, rien n'est modifié.");
            WaitForExit(pid);
            if (cible.Length > 0 && File.Exists(cible))
            {
                StartBorne(cible);
            }
            return 1;
        }

        Log.Info("===== Installation de la version " + version + " =====");
        WaitForExit(pid);

        if (!CopyWithRetry(nouveau, cible))
        {
            Fail(version, "n'a pas pu remplacer l'ancien logiciel (fichier bloqué)");
            StartBorne(cible);
            return 2;
        }
        Log.Info("Nouveau logiciel copié, démarrage…");

        // The marker is deleted before the start, so a marker left by an earlier attempt at the
        // same version cannot be taken as success.
        var marker = Updater.OkMarker(version);
        TryDelete(marker);
        Process? process;
        try
        {
            process = StartBorne(cible, version);
        }
        catch (Exception ex)
        {
            Log.Error("Démarrage de la nouvelle version impossible", ex);
            process = null;
        }
        var raison = "n'a pas pu être lancée";

        if (process != null)
        {
            var watch = Stopwatch.StartNew();
            // The marker check comes before the exit check, so a process that wrote the marker and
            // then exited still counts as a success.
            while (watch.Elapsed < StartupTimeout)
            {
                if (File.Exists(marker))
                {
                    TryDelete(marker);
                    Log.Info("Version " + version + " démarrée correctement : installation terminée.");
                    process.Dispose();
                    return 0;
                }
                if (process.HasExited)
                {
                    raison = "s'est arrêtée au démarrage (code " + process.ExitCode + ")";
                    break;
                }
                Thread.Sleep(1000);
            }

            // This is reached either on timeout or after a break; only a process still running is
            // killed, together with its child processes, and given up to 10 s to end.
            if (!process.HasExited)
            {
                raison = "n'a pas démarré correctement en 3 minutes";
                try
                {
                    process.Kill(true);
                    process.WaitForExit(10_000);
                }
                catch
                {
                    // déjà fermée
                }
            }

            process.Dispose();
        }

        // La nouvelle version a raté : retour à l'ancienne
        Thread.Sleep(1000);
        // A rollback needs the backup path to be given, to exist and to copy successfully.
        // Otherwise the failure text says the old version was not restored, but the target is
        // still relaunched with whatever file it now holds.
        if (secours.Length > 0 && File.Exists(secours) && CopyWithRetry(secours, cible))
        {
            Fail(version, raison + " : retour automatique à la version précédente");
        }
        else
        {
            Fail(version, raison + ", et la version précédente n'a pas pu être remise");
        }
        try
        {
            StartBorne(cible);
        }
        catch (Exception ex)
        {
            Log.Error("Relance de la borne impossible", ex);
        }
        return 2;
    }

    private static string Arg(string[] args, string name)
    {
        // Takes the value after the first occurrence of the name; a name given as the last
        // argument yields an empty string.
        var i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
    }

    private static void WaitForExit(int pid)
    {
        if (pid <= 0)
        {
            return;
        }
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // handled below as already closed.
            using var p = Process.GetProcessById(pid);
            if (!p.WaitForExit(60_000))
            {
                Log.Warn("Le logiciel ne s'est pas fermé en 60 s : arrêt forcé.");
                p.Kill(true);
                p.WaitForExit(10_000);
            }
        }
        catch (ArgumentException)
        {
            // déjà fermé
        }
        catch (Exception ex)
        {
            Log.Warn("Attente de la fermeture : " + ex.Message);
        }
        // le temps que Windows relâche les fichiers
        Thread.Sleep(1500);
    }

    /// <summary>Copie avec reprise : un antivirus ou Explorer peut tenir le fichier quelques secondes.</summary>
    private static bool CopyWithRetry(string source, string target)
    {
        // 40 attempts with 750 ms pauses is about 30 s. Only the last failure is logged, and
        // exceptions other than IO or access errors go up to the caller.
        for (var i = 0; i < 40; i++)
        {
            try
            {
                File.Copy(source, target, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (i == 39)
                {
                    Log.Error("Copie de " + Path.GetFileName(source) + " impossible", ex);
                }
                Thread.Sleep(750);
            }
        }
        return false;
    }

    private static Process? StartBorne(string exe, string? version = null)
    {
        // UseShellExecute is false so the executable is started directly, and its folder becomes
        // the working directory.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        if (version != null)
        {
            // Only the post-update start passes the version; every start gets the restart flag.
            psi.ArgumentList.Add("--apres-maj");
            psi.ArgumentList.Add(version);
        }
        psi.ArgumentList.Add("--redemarrage");
        return Process.Start(psi);
    }

    private static void Fail(string version, string reason)
    {
        var msg = $"La version {version} {reason} ({DateTime.Now:dd/MM/yyyy à HH:mm}).";
        Log.Error("Installation : " + msg);
        try
        {
            // The failure text goes to a file named by Updater for this version; if the write
            // fails, the error is only logged.
            File.WriteAllText(Updater.FailMarker(version), msg);
        }
        catch (Exception ex)
        {
            Log.Error("Enregistrement du résultat impossible", ex);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* sans importance */ }
    }
}
