using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Camera.Nikon;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Printing;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Sharing;
using NorlaZa.Borne.Updates;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace NorlaZa.Borne;

/// <summary>
/// Points d'entrée du logiciel de la borne.
///
/// - --sonde-nikon : lance la sonde de l'appareil puis se ferme.
/// - --installer-maj : installe une mise à jour puis se ferme.
/// - --autotest : se ferme toute seule environ 12 secondes après le premier affichage, et écrit
///   le résultat dans le fichier autotest.txt.
/// </summary>
public partial class App : Application
{
    public static BorneConfig Config { get; set; } = new BorneConfig();
    public static CameraService? Camera { get; private set; }

    /// <summary>Service de partage.</summary>
    public static ShareService? Share { get; private set; }

    /// <summary>Fil du comptoir.</summary>
    public static ComptoirFeed Comptoir { get; } = new();

    // Contrôle à distance
    public static RemoteAgent? Remote { get; private set; }

    /// <summary>Version du logiciel borne.</summary>
    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private Mutex? _singleInstance;
    private SplashScreen? _splash;

    /// <summary>Vrai quand la borne est lancée par le test automatique : plus de messages d'erreur bloquants.</summary>
    private bool _autotest;
    public static bool IsAutotest => (Current as App)?._autotest ?? false;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Sonde de l'appareil photo
        if (Array.IndexOf(e.Args, "--sonde-nikon") >= 0)
        {
            int exitCode = 3;
            // exitCode keeps 3 if Paths.Init or the probe throws, so the exit code still reports a
            // failure.
            try { Paths.Init(); Log.FilePrefix = "sonde-"; exitCode = NikonProbe.RunProbe(); }
            catch (Exception ex) { Log.Error("SONDE erreur", ex); }
            Shutdown(exitCode);
            return;
        }

        // Point d'entrée de l'installeur de mises à jour
        if (Array.IndexOf(e.Args, "--installer-maj") >= 0)
        {
            int exitCode = 1;
            // exitCode stays 1 when the installer throws, giving a non-zero exit code.
            try { Paths.Init(); Log.FilePrefix = "maj-"; exitCode = UpdateInstaller.Run(e.Args); }
            catch (Exception ex) { Log.Error("Installation de la mise à jour", ex); }
            Shutdown(exitCode);
            return;
        }

        // Autotest replaces blocking message boxes with a line in autotest.txt and skips licence
        // refresh, autostart, updates, comptoir and remote control.
        _autotest = Array.IndexOf(e.Args, "--autotest") >= 0;

        // Écran d'attente, affiché le plus tôt possible : il couvre le premier affichage de la fenêtre.
        try { _splash = new SplashScreen(typeof(App).Assembly, "Assets/demarrage.png"); _splash.Show(false, false); }
        catch { _splash = null; }

        try { Start(e); }
        catch (Exception ex) { Fatal("Le logiciel n'a pas pu démarrer.", ex); }
    }

    /// <summary>
    /// Order matters here: the mutex is taken before Paths.Init and logging, so a second copy never
    /// touches the data folder or log files while the first is still running. Settings, camera and
    /// sharing are loaded only after the lock is held.
    /// </summary>
    private void Start(StartupEventArgs e)
    {
        // Une seule instance
        _singleInstance = new Mutex(true, @"Local\LaNorlaZa.Borne", out var createdNew);
        if (!createdNew)
        {
            // Au redémarrage (--redemarrage), l'instance précédente est en train de quitter :
            // on attend plus longtemps que la mutex se libère.
            bool restart = Array.IndexOf(e.Args, "--redemarrage") >= 0;
            if (!restart) CloseOtherInstances();   // sinon on ferme l'autre instance
            // WaitOne returns true once the other process releases or ends; a restart waits 90
            // seconds because the previous instance is still shutting down on its own, otherwise
            // 15 seconds after killing it.
            try { createdNew = _singleInstance.WaitOne(TimeSpan.FromSeconds(restart ? 90 : 15)); }
            catch (AbandonedMutexException) { createdNew = true; }
        }
        // Still false here means the other instance kept the mutex past the timeout; the program
        // stops rather than run two kiosks on the same data.
        if (!createdNew)
        {
            Fatal("Le logiciel de la borne est déjà ouvert et n'a pas pu être fermé. Redémarrez l'ordinateur.", null);
            return;
        }

        Paths.Init();
        Log.Info($"===== Démarrage de Boothéo v{Version}{(_autotest ? " (test automatique)" : "")} — données : {Paths.Root} =====");
        Log.Cleanup();

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error("Erreur fatale", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => { Log.Error("Erreur de tâche non observée", args.Exception); args.SetObserved(); };

        // Crée l'événement d'exemple s'il est absent, pour que la borne sorte "prête à utiliser"
        try { DefaultAssets.EnsureInstalled(); }
        catch (Exception ex) { Log.Error("Installation de l'événement de démonstration impossible", ex); }
        EventLibrary.SyncActive();

        // Premier démarrage s'il n'y a pas encore de config.json : on en crée une, et on propose l'imprimante photo
        bool firstStart = !File.Exists(Paths.ConfigFile);
        Config = BorneConfig.Load();
        // Set in memory only; with autotest the config is never saved here, so the real mode on
        // disk is kept.
        if (_autotest) Config.ModeAppareil = "demo"; // test sur un poste sans appareil
        if (firstStart && !_autotest)
        {
            Config.Imprimante = PrintService.GuessPhotoPrinter();
            TrySaveConfig();
        }

        // Démarrage avec Windows : réenregistré à chaque démarrage, au cas où l'exécutable a bougé
        if (!_autotest && AutoStartHelper.IsEnabled()) AutoStartHelper.Set(true);

        // Relevé de l'état de la licence au démarrage
        Licensing.Load();
        if (!_autotest) Licensing.StartBackgroundRefresh();

        Updater.Init(e.Args);

        // Une mise à jour en attente est installée maintenant, avant d'ouvrir l'écran.
        if (!_autotest)
        {
            string? pendingMaj = Updater.PendingStartupInstall();
            if (pendingMaj is not null)
            {
                // Shutdown is followed by return so the camera, sharing and window are never
                // created while the installer is replacing files.
                try { Updater.StartInstall(pendingMaj, "au démarrage"); Shutdown(0); return; }
                catch (Exception ex) { Log.Error("Installation de la mise à jour au démarrage impossible", ex); }
            }
        }

        Camera = new CameraService(Config.ModeAppareil);
        Share = new ShareService();

        // RGPD : ménage des photos au démarrage
        try { Share.Cleanup(EventConfig.Load()); }
        catch (Exception ex) { Log.Error("Ménage RGPD au démarrage", ex); }

        // Le PC de la borne ne doit jamais s'endormir ni éteindre son écran
        NativeMethods.KeepAwake(true);

        // Comptoir : appliqué selon la config
        if (!_autotest) Comptoir.Apply(Config.Comptoir);

        Log.Info("Ouverture de l'écran de la borne…");
        var window = new MainWindow();
        MainWindow = window;
        // The splash stays up until Loaded, hiding the first, still empty drawing of the window.
        window.Loaded += (_, _) =>
        {
            CloseSplash();
            Log.Info("Écran de la borne affiché.");
            Updater.ConfirmStarted(window.Dispatcher);
            if (_autotest) RunAutotest(window);
        };
        window.Show();

        // Contrôle à distance
        if (!_autotest)
        {
            // Both lambdas read Remote each call; if Remote is null the clock falls back to local
            // UTC seconds.
            Remote = new RemoteAgent(window);
            // Vérification des tickets auprès du serveur
            Tickets.OnlineCheck = code => Remote?.CheckTicketOnline(code);

            // Horloge serveur : la date réglée localement n'est pas une source de confiance
            Tickets.Clock = () => Remote?.ServerNowSeconds()
                ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Updater.StartLicenceChannel();
        }
    }

    /// <summary>
    /// Ferme les autres instances de la borne restées ouvertes.
    /// </summary>
    private static void CloseOtherInstances()
    {
        int mine = Environment.ProcessId;
        // Matches processes by executable name, so any program with the same name is killed too;
        // the current process is skipped by id.
        foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
        {
            try
            {
                if (p.Id == mine) continue;
                p.Kill(true);
                // Waits up to 5 seconds per process; the mutex wait that follows covers any slower
                // exit.
                p.WaitForExit(5000);
            }
            catch { /* déjà fermée */ }
            finally { p.Dispose(); }
        }
    }

    private void CloseSplash()
    {
        try { _splash?.Close(TimeSpan.FromMilliseconds(200)); } catch { }
        _splash = null;
    }

    private void Fatal(string message, Exception? ex)
    {
        CloseSplash();
        Log.Error(message, ex);
        // In autotest no dialog is shown, so an unattended run never hangs on a message box.
        if (_autotest)
        {
            // En test : on n'affiche pas de fenêtre, on écrit le message et on arrête net
            WriteAutotest(false, message + (ex != null ? " " + ex : ""));
            Shutdown(1);
            return;
        }
        string detail = ex != null ? "\n\n" + ex.GetType().Name + " : " + ex.Message : "";
        // DefaultDesktopOnly lets the box appear even when no window of the app exists yet.
        MessageBox.Show(message + detail + "\n\nLe détail est dans le dossier C:\\NorlaZa\\journaux.",
            "Boothéo", MessageBoxButton.OK, MessageBoxImage.Error,
            MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
        Shutdown(1);
    }

    /// <summary>Parcourt les pages principales de l'espace opérateur, dont l'éditeur, puis se ferme.</summary>
    private void RunAutotest(MainWindow window)
    {
        // Each 3-second tick runs one step: 1 opens the operator window, 2 visits every page, 3
        // opens the editor, 4 writes the result and quits. The first step therefore fires 3
        // seconds after Loaded.
        int step = 0;
        OperatorWindow? op = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            try
            {
                step++;
                if (step == 1)
                {
                    Log.Info("Test : ouverture de l'espace opérateur.");
                    op = new OperatorWindow { Owner = window };
                    op.Show();
                }
                else if (step == 2)
                {
                    foreach (var page in new[] { "PageCamera", "PageEvent", "PageFormats", "PageShare",
                        "PageRgpd", "PagePayment", "PageComptoir", "PageIa", "PagePrinter", "PageBorne",
                        "PageRemote", "PageFiles", "PageLicence", "PageUpdates" })
                        op?.ShowPageForTest(page);
                }
                else if (step == 3)
                {
                    Log.Info("Test : ouverture de l'éditeur de modèle.");
                    // Un modèle existant puis un modèle neuf
                    foreach (var config in new[] { TemplateConfig.LoadAll().FirstOrDefault(), (TemplateConfig?)null })
                    {
                        var ed = new TemplateEditorWindow(config, "Test", null) { Owner = op };
                        ed.Show();
                        ed.Close();
                    }
                }
                else
                {
                    timer.Stop();
                    op?.Close();
                    // Success means no error was logged during the whole run, including errors
                    // from startup.
                    bool ok = Log.ErrorCount == 0;
                    WriteAutotest(ok, ok ? "Écran d'accueil et espace opérateur ouverts sans erreur." : Log.LastError);
                    Shutdown(ok ? 0 : 1);
                    window.QuitApplication();
                }
            }
            catch (Exception ex)
            {
                timer.Stop();
                WriteAutotest(false, ex.ToString());
                Shutdown(1);
            }
        };
        timer.Start();
    }

    private static void WriteAutotest(bool ok, string message)
    {
        try
        {
            // The result goes to the data folder from either variable, else to the temp folder;
            // write errors are ignored because nothing could report them.
            string dir = Environment.GetEnvironmentVariable("BOOTHEO_DATA")
                ?? Environment.GetEnvironmentVariable("BOITE_A_SOURIRES_DATA")
                ?? Path.GetTempPath();
            File.WriteAllText(Path.Combine(dir, "autotest.txt"), (ok ? "OK\n" : "ECHEC\n") + message);
        }
        catch { }
    }

    public static void TrySaveConfig()
    {
        try { Config.Save(); }
        catch (Exception ex) { Log.Error("Enregistrement de config.json impossible", ex); }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Erreur dans l'interface", e.Exception);
        // On garde la borne ouverte : une erreur d'un écran ne doit pas fermer toute la borne.
        // Si l'écran de la borne n'a pas encore pu s'ouvrir, on arrête.
        e.Handled = true;
        // Handled is set first so WPF never tears the process down itself; only a failure before
        // the main window has loaded is turned into a fatal stop.
        if (MainWindow?.IsLoaded != true)
            Fatal("L'écran de la borne n'a pas pu s'ouvrir.", e.Exception);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Info("Arrêt du logiciel borne.");
        try { Remote?.Dispose(); } catch { }
        try { Camera?.Dispose(); } catch { }
        try { Share?.Dispose(); } catch { }
        try { Comptoir.Dispose(); } catch { }
        NativeMethods.KeepAwake(false);
        // ReleaseMutex throws if this thread does not own the mutex (for example after a fatal
        // stop before it was acquired); the error is swallowed so Dispose and base.OnExit still
        // run.
        try { _singleInstance?.ReleaseMutex(); } catch { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

internal static class NativeMethods
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    public static void KeepAwake(bool on)
    {
        // ES_CONTINUOUS alone clears the earlier system and display requirements, so the PC may
        // sleep again after exit.
        try { SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous); }
        catch { }
    }
}
