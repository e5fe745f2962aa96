using System.IO;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Clés USB du parc. On les reconnaît à un dossier à leur racine
/// (<c>Wellario\evenements\…zip</c>) plutôt qu'à un nom de lecteur :
/// chaque borne en a son exemplaire, et la lettre change d'un PC à
/// l'autre.
/// </summary>
public static class UsbKeys
{
    /// <summary>Nom du dossier déposé à la racine des clés de soirée.</summary>
    public const string FolderName = "Wellario";

    public sealed record Key(string Root, string Label)
    {
        public string Folder => Path.Combine(Root, FolderName);
        public string EventsFolder => Path.Combine(Folder, "evenements");
        public string PhotosFolder => Path.Combine(Folder, "photos");
        /// <summary>
        /// A drive counts as a prepared key only if the folder exists, whatever its label or
        /// letter.
        /// </summary>
        public bool Prepared => Directory.Exists(Folder);

        /// <summary>Les forfaits (<c>*.zip</c>) prêts à appliquer, dans l'ordre du nom.</summary>
        public IReadOnlyList<string> EventPacks =>
            Directory.Exists(EventsFolder)
                ? Directory.GetFiles(EventsFolder, "*.zip").OrderBy(f => f).ToList()
                : Array.Empty<string>();

        /// <summary>
        /// With no label the root is shown without its backslash, for example "E:". Otherwise it
        /// reads "SOIREE (E:)".
        /// </summary>
        public string Describe =>
            string.IsNullOrWhiteSpace(Label) ? Root.TrimEnd('\\') : $"{Label} ({Root.TrimEnd('\\')})";
    }

    /// <summary>
    /// Les clés amovibles branchées et prêtes. On ne tente pas de deviner un système
    /// de fichiers exFAT/FAT32 : ce sont les seules clés pour lesquelles le
    /// dossier ci-dessus a un sens.
    /// </summary>
    public static IReadOnlyList<Key> Find()
    {
        var found = new List<Key>();
        try
        {
            // GetDrives itself can throw. The outer catch then logs the failure and returns an
            // empty list rather than an error.
            foreach (var d in DriveInfo.GetDrives())
            {
                // IsReady or VolumeLabel can throw for a drive that vanishes mid-scan. Only that
                // drive is skipped.
                try
                {
                    // Only removable drives that are ready are kept. A card reader slot with no
                    // card is not ready and is dropped.
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    found.Add(new Key(d.RootDirectory.FullName, d.VolumeLabel));
                }
                catch { /* lecteur fantôme */ }
            }
        }
        catch (Exception ex) { Log.Warn("Recherche des clés USB impossible : " + ex.Message); }
        return found;
    }
}
