namespace NorlaZa.Borne.Core;

/// <summary>
/// Journal texte, un fichier par jour dans <see cref="Paths.LogsDir"/> : &lt;préfixe&gt;aaaa-MM-jj.log.
/// Appelé depuis tous les fils (appareil, envois, contrôle à distance) ; le fichier reste lisible
/// pendant l'écriture (la sonde lit le sien pendant qu'elle tourne). Une erreur d'écriture du
/// journal n'arrête jamais la borne.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    private static int _errors;
    private static string _lastError = "";

    /// <summary>Début du nom des fichiers : "sonde-" pour la sonde, "maj-" pour l'installeur.</summary>
    public static string FilePrefix { get; set; } = "borne-";

    /// <summary>Nombre d'erreurs depuis le démarrage (le test automatique exige zéro).</summary>
    public static int ErrorCount => _errors;
    public static string LastError { get { lock (Gate) return _lastError; } }

    /// <summary>Les journaux plus anciens que cette durée sont supprimés au démarrage.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("ATTENTION", message);

    public static void Error(string message, Exception? ex = null)
    {
        var text = ex is null ? message : $"{message} : {ex}";
        lock (Gate) { _errors++; _lastError = text; }
        Write("ERREUR", text);
    }

    public static void Cleanup()
    {
        try
        {
            var limit = DateTime.Now - Retention;
            foreach (var file in Directory.EnumerateFiles(Paths.LogsDir, "*.log"))
                if (File.GetLastWriteTime(file) < limit)
                    try { File.Delete(file); } catch { }
        }
        catch { }
    }

    private static void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.LogsDir);
                var path = Path.Combine(Paths.LogsDir, $"{FilePrefix}{now:yyyy-MM-dd}.log");
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                fs.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
        System.Diagnostics.Debug.Write(line);
    }
}
