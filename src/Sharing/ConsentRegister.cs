using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>Une ligne du registre RGPD : qui a donné quoi, sur quel appareil, à quel moment.</summary>
public sealed class ConsentEntry
{
    /// <summary>
    /// Local time is used for Date; Purge also compares against DateTime.Now, so both use the same
    /// clock.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    public string Evenement { get; set; } = "";
    public string Borne { get; set; } = "";
    public string Jeton { get; set; } = "";
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    public string Canal { get; set; } = "";
    /// <summary>Formule d'accord exacte effectivement présentée au client.</summary>
    public string TexteAffiche { get; set; } = "";
    /// <summary>Envoi de la photo accepté.</summary>
    public bool ConsentementEnvoi { get; set; }
    /// <summary>Usage promotionnel : strictement facultatif, jamais exigé pour recevoir la photo.</summary>
    public bool ConsentementMarketing { get; set; }
    /// <summary>Accord pour l'exploitation des réponses au questionnaire.</summary>
    public bool ConsentementQuestionnaire { get; set; }
    /// <summary>Réponses au questionnaire, indexées par id de question.</summary>
    public Dictionary<string, string> Reponses { get; set; } = new();
    /// <summary>Cases à cocher : clé = id stable, valeur = cochée.</summary>
    public Dictionary<string, bool> Cases { get; set; } = new();
    /// <summary>Libellé de chaque case tel qu'affiché au client.</summary>
    public Dictionary<string, string> CasesTextes { get; set; } = new();
    /// <summary>Ids des cases obligatoires.</summary>
    public List<string> CasesObligatoires { get; set; } = new();

    /// <summary>Au moins un accord facultatif donné : marketing, ou une case facultative cochée.</summary>
    [JsonIgnore]
    public bool AccordFacultatif => ConsentementMarketing || Cases.Any(kv => kv.Value && !CasesObligatoires.Contains(kv.Key));
    /// <summary>Date d'effacement de cette ligne ; absente, la durée de conservation par défaut court
    /// depuis <see cref="Date"/>.</summary>
    public DateTime? Expire { get; set; }
}

/// <summary>
/// Registre append-only d'un fichier JSONL par évènement dans le dossier donnees\ de la borne,
/// chaque ligne protégée. Traçabilité RGPD : permet à l'opérateur d'exporter les accords et
/// d'effacer les données collectées.
/// </summary>
public static class ConsentRegister
{
    public static string Folder => Path.Combine(Paths.Root, "donnees");

    /// <summary>
    /// The event id goes through Slug, so it cannot choose a path outside the data folder.
    /// </summary>
    private static string FileFor(string eventId) => Path.Combine(Folder, SessionStore.Slug(eventId) + ".jsonl");

    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Compact = new(Json.Options) { WriteIndented = false };

    public static void Add(string eventId, ConsentEntry entry)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            // Each entry is protected separately, one line per entry, so a damaged line spoils
            // only itself when read.
            var ligne = Secret.ProtectString(JsonSerializer.Serialize(entry, Compact));
            // The append is done under Gate so it cannot run into a Purge rewrite of the same
            // file.
            File.AppendAllText(FileFor(eventId), ligne + Environment.NewLine, Encoding.UTF8);
        }
    }

    public static List<ConsentEntry> ReadAll(string eventId) => ReadFile(FileFor(eventId));

    private static List<ConsentEntry> ReadFile(string file)
    {
        var liste = new List<ConsentEntry>();
        lock (Gate)
        {
            if (!File.Exists(file)) return liste;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var dec = Secret.UnprotectString(line.Trim());
                    // An empty result is skipped, treating that line as not decodable.
                    if (dec.Length == 0) continue;
                    var e = JsonSerializer.Deserialize<ConsentEntry>(dec, Json.Options);
                    if (e != null) liste.Add(e);
                }
                catch (Exception ex) { Log.Error("Ligne du registre illisible", ex); }
            }
        }
        return liste;
    }

    public static int Count(string eventId) => ReadAll(eventId).Count;

    /// <summary>
    /// Export CSV du registre d'un évènement : seuls les clients qui ont répondu au questionnaire
    /// ou donné un accord facultatif. Les coordonnées ne sont exportées qu'avec un accord facultatif.
    /// </summary>
    /// <returns>le nombre de lignes exportées.</returns>
    public static int ExportCsv(string eventId, QuestionnaireConfig questionnaire, string path)
    {
        var liste = ReadAll(eventId)
            .Where(e => e.ConsentementQuestionnaire || e.AccordFacultatif)
            .ToList();
        var casesSorties = liste.SelectMany(e => e.Cases.Keys).Distinct().ToList();
        // Column order is the current questionnaire first, then ids found only in older entries,
        // in the order they first appear.
        var reponsesSorties = questionnaire.Questions.Select(q => q.Id).ToList();   // questions du questionnaire d'abord
        foreach (var e in liste)                                                     // puis les autres, dans l'ordre d'arrivée
            foreach (var id in e.Reponses.Keys)
                if (!reponsesSorties.Contains(id)) reponsesSorties.Add(id);
        var sb = new StringBuilder();
        var entetes = new List<string> { "date", "heure", "canal", "email", "telephone" };
        entetes.AddRange(reponsesSorties);
        entetes.AddRange(["consentement_envoi", "consentement_reponses", "consentement_informations"]);
        foreach (var id in casesSorties)
        {
            // Libellé figé par la première ligne qui le porte, à défaut l'id de la case.
            var libelle = liste.Select(e => e.CasesTextes.TryGetValue(id, out var t) ? t : null).FirstOrDefault(t => t != null) ?? id;
            entetes.Add("case : " + (libelle.Length > 60 ? libelle[..60] + "…" : libelle));
        }
        entetes.Add("borne");
        sb.AppendLine(string.Join(';', entetes.Select(Csv)));
        foreach (var e in liste)
        {
            var keep = e.AccordFacultatif;   // coordonnées seulement avec un accord facultatif
            var cellules = new List<string>
            {
                e.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                e.Date.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                e.Canal
            };
            cellules.Add(keep ? e.Email ?? "" : "");
            cellules.Add(keep ? e.Telephone ?? "" : "");
            // Answers are filled in only with questionnaire consent; otherwise the column stays
            // empty even if an answer was stored.
            cellules.AddRange(reponsesSorties.Select(id => e.ConsentementQuestionnaire && e.Reponses.TryGetValue(id, out var v) ? v : ""));
            cellules.Add(e.ConsentementEnvoi ? "oui" : "non");
            cellules.Add(e.ConsentementQuestionnaire ? "oui" : "non");
            cellules.Add(e.ConsentementMarketing ? "oui" : "non");
            foreach (var id in casesSorties)
                cellules.Add(e.Cases.TryGetValue(id, out var cochee) ? (cochee ? "oui" : "non") : "");
            cellules.Add(e.Borne);
            sb.AppendLine(string.Join(';', cellules.Select(Csv)));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));   // BOM : Excel ouvre l'UTF-8 correctement
        Log.Info($"Export RGPD : {liste.Count} ligne(s) de « {eventId} » vers {path}.");
        return liste.Count;
    }

    /// <summary>Protège une cellule CSV : guillemets si besoin + neutralisation des formules
    /// (=,+,-,@ en tête sinon exécutées par Excel).</summary>
    private static string Csv(string v)
    {
        // A quote mark in front stops a spreadsheet from reading "=SUM(...)" or "-1+2" as a
        // formula.
        if (v.Length > 0 && "=+-@\t\r".Contains(v[0])) v = "'" + v;
        // A value containing ';' or a line break is put in quotes and any quote inside it is
        // doubled.
        return v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Efface les données collectées d'un évènement (action de l'opérateur).</summary>
    public static void DeleteEvent(string eventId)
    {
        lock (Gate)
        {
            var file = FileFor(eventId);
            if (File.Exists(file)) File.Delete(file);
        }
        Log.Info($"Données collectées de « {eventId} » effacées par l'opérateur.");
    }

    /// <summary>Purge RGPD : chaque ligne porte sa propre date d'effacement ; une ligne sans date est
    /// conservée <paramref name="defaultDays"/> jours (au moins un) depuis sa date. Les autres lignes
    /// du même fichier restent.</summary>
    public static void Purge(int defaultDays)
    {
        if (!Directory.Exists(Folder)) return;
        var now = DateTime.Now;
        // A default of zero or less still keeps a line for one day: with defaultDays=0, lines
        // dated within the last 24 hours stay.
        var fallback = now.AddDays(-Math.Max(1, defaultDays));
        foreach (var file in Directory.GetFiles(Folder, "*.jsonl"))
        {
            try
            {
                // The file is read and rewritten under Gate, so an Add cannot slip in between and
                // be overwritten.
                lock (Gate)
                {
                    var liste = ReadFile(file);
                    // A line with its own Expire date uses only that date; the default retention
                    // applies only when Expire is absent.
                    var gardees = liste.Where(e => e.Expire is { } expire ? expire > now : e.Date >= fallback).ToList();
                    // If nothing has expired the file is not rewritten, so an unchanged file is left
                    // as it is.
                    if (gardees.Count == liste.Count) continue;
                    if (gardees.Count == 0) File.Delete(file);
                    else
                    {
                        // Réécriture atomique : écriture d'un .tmp puis remplacement.
                        var lignes = gardees.Select(e => Secret.ProtectString(JsonSerializer.Serialize(e, Compact)));
                        // Lines that could not be read were left out by ReadFile, so a rewrite
                        // also removes them.
                        File.WriteAllLines(file + ".tmp", lignes, Encoding.UTF8);
                        File.Move(file + ".tmp", file, true);
                    }
                    Log.Info($"RGPD : {liste.Count - gardees.Count} ligne(s) expirée(s) effacée(s) ({Path.GetFileName(file)}).");
                }
            }
            catch (Exception ex) { Log.Error("Purge RGPD impossible pour " + file, ex); }
        }
    }
}
