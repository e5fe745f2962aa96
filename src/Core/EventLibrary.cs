using System.IO.Compression;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Bibliothèque des événements de la borne (evenements\&lt;id&gt;\, une copie du dossier événement chacun).
/// L'événement actif est celui posé dans Paths.EventDir ; SyncActive en range la copie dans la bibliothèque.
/// Un événement s'échange en pack zip : le contenu de son dossier, evenement.json à la racine.
/// </summary>
public static class EventLibrary
{
    public sealed record Entry(string Id, string Nom, string? Date, bool Actif, int Seances);

    private static string LibraryDir => Path.Combine(Paths.Root, "evenements");
    private static string Dir(string id) => Path.Combine(LibraryDir, SessionStore.Slug(id));
    private static string? ActiveId() => File.Exists(Paths.EventFile) ? EventConfig.Load().Id : null;

    public static IEnumerable<Entry> List()
    {
        var active = ActiveId();
        if (!Directory.Exists(LibraryDir)) return Array.Empty<Entry>();
        return Directory.GetDirectories(LibraryDir)
            .Select(d => Path.Combine(d, "evenement.json"))
            .Where(File.Exists)
            .Select(f => Json.Load<EventConfig>(f))
            .Select(ev => new Entry(ev.Id, ev.Nom, ev.Date, ev.Id == active, new SessionStore(ev).CountSessions()))
            .OrderByDescending(e => e.Date).ThenBy(e => e.Nom)
            .ToList();
    }

    /// <summary>Identifiant tiré du nom, libre dans la bibliothèque (« mariage », « mariage-2 »…).</summary>
    public static string UniqueId(string nom)
    {
        var slug = SessionStore.Slug(nom);
        var active = ActiveId();
        var id = slug;
        for (int n = 2; Directory.Exists(Dir(id)) || id == active; n++) id = $"{slug}-{n}";
        return id;
    }

    /// <summary>Range une copie de l'événement actif dans la bibliothèque (au démarrage et après chaque enregistrement).</summary>
    public static void SyncActive()
    {
        try
        {
            if (ActiveId() is { } id) Mirror(Paths.EventDir, Dir(id));
        }
        catch (Exception ex) { Log.Error("Copie de l'événement actif dans la bibliothèque impossible", ex); }
    }

    /// <summary>Pose l'événement dans le dossier événement ; l'actif précédent est d'abord rangé.</summary>
    public static void Activate(string id)
    {
        var source = Dir(id);
        if (!File.Exists(Path.Combine(source, "evenement.json")))
            throw new InvalidOperationException($"Événement « {id} » introuvable dans la bibliothèque.");
        if (ActiveId() == id) return;
        SyncActive();
        Mirror(source, Paths.EventDir);
        Log.Info($"Événement « {id} » activé.");
    }

    /// <summary>Nouvel événement reprenant les réglages de la source, sous un autre nom et une autre date.</summary>
    public static string Duplicate(string sourceId, string nom, string? date)
    {
        SyncActive();
        var id = UniqueId(nom);
        Copy(Dir(sourceId), Dir(id));
        var file = Path.Combine(Dir(id), "evenement.json");
        var ev = Json.Load<EventConfig>(file);
        ev.Id = id;
        ev.Nom = nom;
        ev.Date = date;
        Json.Save(file, ev);
        return id;
    }

    /// <summary>Retire l'événement de la bibliothèque ; ses photos restent sur la borne.</summary>
    public static void Delete(string id) => Directory.Delete(Dir(id), true);

    public static void Export(string id, string zipPath)
    {
        if (ActiveId() == id) SyncActive();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        File.Delete(zipPath);
        ZipFile.CreateFromDirectory(Dir(id), zipPath);
    }

    /// <summary>Ajoute un pack sans l'activer ; un identifiant déjà pris en reçoit un nouveau. Rend l'identifiant.</summary>
    public static string Import(string zipPath)
    {
        var temp = Path.Combine(Paths.Root, "import-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(zipPath, temp);
            var file = Path.Combine(temp, "evenement.json");
            if (!File.Exists(file)) throw new InvalidDataException("Ce fichier n'est pas un événement (evenement.json absent).");
            var ev = Json.Load<EventConfig>(file);
            var id = SessionStore.Slug(ev.Id);
            if (Directory.Exists(Dir(id)) || id == ActiveId()) id = UniqueId(ev.Nom);
            ev.Id = id;
            Json.Save(file, ev);
            Directory.CreateDirectory(LibraryDir);
            Directory.Move(temp, Dir(id));
            Log.Info($"Événement « {ev.Nom} » importé ({id}).");
            return id;
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    /// <summary>Zippe les créations de l'événement (montages, originaux, carnet) ; rend le nombre de fichiers, 0 sans photo.</summary>
    public static int ExportPhotos(string id, string zipPath, IProgress<int> progress)
    {
        var folder = new SessionStore(new EventConfig { Id = id }).EventFolder;
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : Array.Empty<string>();
        if (files.Length == 0) return 0;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        for (int i = 0; i < files.Length; i++)
        {
            zip.CreateEntryFromFile(files[i], Path.GetRelativePath(folder, files[i]).Replace('\\', '/'), CompressionLevel.Fastest);
            progress.Report((i + 1) * 100 / files.Length);
        }
        return files.Length;
    }

    /// <summary>Recopie les réglages de l'appareil de la borne dans l'événement avant son enregistrement.</summary>
    public static void CaptureBorneSettings(EventConfig ev, BorneConfig cfg) =>
        ev.ReglagesBorne = new ReglagesBorneEvenement
        {
            ReglagesAppareil = new Dictionary<string, long>(cfg.ReglagesAppareil),
            MiseAuPointAuto = cfg.MiseAuPointAuto,
        };

    private static void Mirror(string from, string to)
    {
        if (Directory.Exists(to)) Directory.Delete(to, true);
        Copy(from, to);
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
    }
}
