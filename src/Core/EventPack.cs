namespace NorlaZa.Borne.Core;

/// <summary>
/// Pack d'événement reçu d'une clé USB ou du tableau de bord : il devient l'événement actif,
/// et l'événement qu'il remplace reste dans la bibliothèque pour Restore.
/// </summary>
public static class EventPack
{
    private static string PreviousFile => Path.Combine(Paths.Root, "evenement-precedent.txt");

    /// <summary>Installe le pack comme événement actif ; rend le nom de l'événement installé.</summary>
    public static string Install(string zipPath)
    {
        EventLibrary.SyncActive();
        var previous = File.Exists(Paths.EventFile) ? EventConfig.Load().Id : null;
        var id = EventLibrary.Import(zipPath);
        EventLibrary.Activate(id);
        if (previous != null) File.WriteAllText(PreviousFile, previous);
        var nom = EventConfig.Load().Nom;
        Log.Info($"Pack « {nom} » installé.");
        return nom;
    }

    /// <summary>Rend l'événement actif avant le dernier pack ; false s'il n'y en a pas.</summary>
    public static bool Restore()
    {
        if (!File.Exists(PreviousFile)) return false;
        var id = File.ReadAllText(PreviousFile).Trim();
        if (!EventLibrary.List().Any(e => e.Id == id)) return false;
        EventLibrary.Activate(id);
        File.Delete(PreviousFile);
        Log.Info($"Événement précédent « {id} » restauré.");
        return true;
    }
}
