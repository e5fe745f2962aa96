using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne;

/// <summary>
/// Créations d'un événement, dans photos\&lt;événement&gt; : montages\ (montage SEANCE.jpg, animations),
/// originaux\ (SEANCE_1.jpg…) et le carnet seances.csv (une ligne par séance, date locale en tête).
/// </summary>
public sealed class SessionStore
{
    public SessionStore(EventConfig ev) => EventFolder = Path.Combine(Paths.PhotosDir, Slug(ev.Id));

    public string EventFolder { get; }
    private string Montages => Directory.CreateDirectory(Path.Combine(EventFolder, "montages")).FullName;
    private string Journal => Path.Combine(EventFolder, "seances.csv");

    /// <summary>Identifiant de séance : date locale et suffixe aléatoire, en [A-Za-z0-9_-] seulement.</summary>
    public string NewSessionId() =>
        DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + RandomNumberGenerator.GetHexString(6, lowercase: true);

    /// <summary>Écrit les photos d'origine (SEANCE_1.jpg, SEANCE_2.jpg…) et rend leurs chemins.</summary>
    public IReadOnlyList<string> SaveOriginals(string sessionId, IEnumerable<byte[]> photos)
    {
        var dir = Directory.CreateDirectory(Path.Combine(EventFolder, "originaux")).FullName;
        var paths = new List<string>();
        foreach (var photo in photos)
        {
            var path = Path.Combine(dir, $"{sessionId}_{paths.Count + 1}.jpg");
            File.WriteAllBytes(path, photo);
            paths.Add(path);
        }
        return paths;
    }

    public string CompositePath(string id) => Path.Combine(Montages, id + ".jpg");
    public string GifPath(string id) => Path.Combine(Montages, id + ".gif");
    public string GifVideoPath(string id) => Path.Combine(Montages, id + ".mp4");
    public string BoomerangGifPath(string id) => Path.Combine(Montages, id + "_boomerang.gif");
    public string BoomerangVideoPath(string id) => Path.Combine(Montages, id + "_boomerang.mp4");
    public string VideoPath(string id) => Path.Combine(Montages, id + "_video.mp4");

    /// <summary>Ajoute une ligne au carnet : date et heure locales, séance, type, photos, tirages, modèle.</summary>
    public void AppendJournal(string id, string type, int count, int copies, string templateId)
    {
        Directory.CreateDirectory(EventFolder);
        var line = string.Join(";", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), id, type, count, copies, templateId);
        File.AppendAllText(Journal, line + Environment.NewLine, Encoding.UTF8);
    }

    /// <summary>Séances de l'événement (lignes du carnet) ; 0 sans carnet.</summary>
    public int CountSessions()
    {
        try { return File.Exists(Journal) ? File.ReadLines(Journal).Count(l => l.Length > 0) : 0; }
        catch (Exception ex) { Log.Warn("Lecture de seances.csv impossible : " + ex.Message); return 0; }
    }

    /// <summary>Nom de fichier lisible : minuscules sans accents, tirets entre les mots (« Votre ville » → « votre-ville »).</summary>
    public static string Slug(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        return slug.Length > 0 ? slug : "evenement";
    }
}
