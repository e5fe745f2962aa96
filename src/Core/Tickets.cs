using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorlaZa.Borne.Core;

/// <summary>Réponse du serveur à la vérification en ligne d'un ticket du lieu.</summary>
public sealed record OnlineTicketResult(string Resultat, string? Type, long? Utilise, long? Du, long? Au);

/// <summary>
/// Tickets d'entrée « offerte ».
///
/// Deux sources, consultées dans cet ordre :
///  1. tickets.json — tickets imprimés depuis ce poste (prestations autonomes) ;
///  2. tickets-lieu.json — cache du lieu, téléchargé depuis le tableau de bord (offres permanentes).
///
/// Le cache du lieu est indexé par l'empreinte des codes (voir Fingerprint), jamais par le code en clair.
/// </summary>
public static class Tickets
{
    public const string Prefix = "BAS";  // 8 caractères derrière

    /// <summary>Alphabet sans caractères ambigus ; le même qu'à l'affichage du ticket.</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private static readonly object Gate = new();
    // Fichier LOCAL au poste.
    private static string FilePath => Path.Combine(Paths.Root, "tickets.json");

    /// <summary>Dossier des planches d'impression.</summary>
    public static string SheetsFolder => Path.Combine(Paths.Root, "tickets");

    /// <summary>Horloge injectable (secondes Unix, UTC).</summary>
    public static Func<long> Clock { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Validation EN LIGNE d'un ticket du lieu, injectée de l'extérieur ; null = pas de validation en ligne.
    /// Renvoie null s'il n'a pas pu joindre le serveur : le cache local prend alors le relai.
    /// </summary>
    public static Func<string, OnlineTicketResult?>? OnlineCheck { get; set; }

    /// <summary>
    /// Empreinte attendue d'un code du lieu pour un sel donné : 20 000 tours de
    /// PBKDF2-SHA256 sur les octets UTF-8 du code, sel = octets UTF-8 du sel du
    /// lieu, 16 octets rendus en 32 caractères hex minuscules.
    /// </summary>
    public static string Fingerprint(string code, string salt) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(salt),
            20000, HashAlgorithmName.SHA256, 16)).ToLowerInvariant();

    // === CACHE DU LIEU ======================================================

    public sealed class RemoteTicket
    {
        public long Du { get; set; }
        public long Au { get; set; }
        public string Type { get; set; } = "photo";
        public string Statut { get; set; } = "valide";  // valide | utilise | annule
    }

    public sealed class RemoteUse
    {
        public string Code { get; set; } = "";
        public long Quand { get; set; }
    }

    private sealed class RemoteCache
    {
        public int Lieu { get; set; }
        public long Version { get; set; }
        public string Sel { get; set; } = "";
        public Dictionary<string, RemoteTicket> Tickets { get; set; } = new();
        public List<RemoteUse> AsSignaler { get; set; } = new();
    }

    private static string RemoteFile => Path.Combine(Paths.Root, "tickets-lieu.json");
    /// <summary>
    /// The check runs after Normalize, so it matches uppercase letters and digits; generated codes
    /// meet it because Alphabet has only those characters.
    /// </summary>
    private static readonly Regex RemotePattern = new("^" + Prefix + "[A-Z0-9]{8}$", RegexOptions.Compiled);
    private static RemoteCache? _remote;

    private static RemoteCache Remote
    {
        get
        {
            if (_remote != null) return _remote;
            // The cache is read once and kept in memory afterwards. An unreadable file is logged
            // and replaced by an empty cache, whose empty salt makes RedeemRemote answer Inconnu.
            try { _remote = File.Exists(RemoteFile) ? Json.Load<RemoteCache>(RemoteFile) ?? new RemoteCache() : new RemoteCache(); }
            catch (Exception ex) { Log.Error("Lecture de tickets-lieu.json impossible", ex); _remote = new RemoteCache(); }
            return _remote;
        }
    }

    private static void SaveRemote()
    {
        // A write failure is only logged, so the in-memory state may then differ from the file.
        try { Json.Save(RemoteFile, Remote); }
        catch (Exception ex) { Log.Error("Enregistrement de tickets-lieu.json impossible", ex); }
    }

    /// <summary>
    /// Lieu et version du cache local. Valeurs 0 si le cache n'a jamais servi.
    /// </summary>
    public static (int Lieu, long Version) RemoteState()
    {
        lock (Gate) return (Remote.Lieu, Remote.Version);
    }

    /// <summary>
    /// Intègre une mise à jour du cache du lieu. <paramref name="changes"/> : empreinte
    /// (32 caractères hex) → état du tableau de bord.
    /// Un ticket déjà « utilisé » ici n'est jamais re-validé par une mise à jour.
    /// </summary>
    public static void ApplyRemote(int lieu, bool reset, long version, string salt, IEnumerable<(string Digest, RemoteTicket Ticket)> changes)
    {
        lock (Gate)
        {
            RemoteCache c = Remote;
            // Remise à zéro : les usages à signaler du même lieu sont conservés.
            if (reset || c.Lieu != lieu || c.Sel != salt)
            {
                // On a reset, a new place or a new salt, pending reports and used tickets carry
                // over only when the place is the same. A new salt changes every fingerprint, so
                // the copied used entries no longer match any code.
                List<RemoteUse> aSignaler = c.Lieu == lieu ? c.AsSignaler : new();
                // Les tickets « utilisés » du même lieu sont reportés dans le nouveau cache.
                var usedSinceSync = c.Lieu == lieu
                    ? c.Tickets.Where(kv => kv.Value.Statut == "utilise").ToList()
                    : new();
                c = _remote = new RemoteCache { Lieu = lieu, Sel = salt, AsSignaler = aSignaler };
                foreach (var kv in usedSinceSync) c.Tickets[kv.Key] = kv.Value;
            }
            int applied = 0;
            foreach ((string digest, RemoteTicket t) in changes)
            {
                // Keys must be 32 hex characters, the length Fingerprint produces (16 bytes);
                // other keys are skipped without counting.
                if (digest.Length != 32) continue;  // empreinte hex attendue
                // A ticket marked used on this kiosk stays used when the dashboard still reports
                // it valid, because the local use may not have been reported yet. Any other
                // status, "annule" included, overwrites it.
                if (c.Tickets.TryGetValue(digest, out RemoteTicket? existing) && existing.Statut == "utilise" && t.Statut == "valide")
                    continue;  // usage local : jamais re-validé
                c.Tickets[digest] = t;
                applied++;
            }
            // Élagage : fin de validité + 48 h.
            long limit = Clock() - 48 * 3600;
            foreach (string k in c.Tickets.Where(kv => kv.Value.Au < limit).Select(kv => kv.Key).ToList())
                c.Tickets.Remove(k);
            // A changed version alone is enough to save, so the stored version keeps up with the
            // server even when no ticket changed.
            bool dirty = applied > 0 || c.Version != version || reset;
            c.Version = version;
            if (dirty) SaveRemote();
            if (applied > 0) Log.Info($"Tickets du lieu : {applied} mise(s) à jour reçue(s) ({c.Tickets.Count} en mémoire).");
        }
    }

    /// <summary>Usages à signaler au tableau de bord (tickets validés hors connexion).</summary>
    public static List<RemoteUse> PendingReports()
    {
        // At most 500 reports are sent per call, as copies, so the caller cannot change the queue
        // outside the lock.
        lock (Gate) return Remote.AsSignaler.Take(500).Select(u => new RemoteUse { Code = u.Code, Quand = u.Quand }).ToList();
    }

    /// <summary>Le serveur a accepté ces usages : on peut les oublier.</summary>
    public static void ClearReports(IEnumerable<string> codes)
    {
        lock (Gate)
        {
            var set = codes.ToHashSet();
            if (Remote.AsSignaler.RemoveAll(u => set.Contains(u.Code)) > 0) SaveRemote();
        }
    }

    /// <summary>Le lieu a changé : le cache du lieu précédent n'a plus de sens.</summary>
    public static void ForgetRemote()
    {
        lock (Gate)
        {
            // An empty cache is written straight away, so pending reports from the previous place
            // are lost.
            _remote = new RemoteCache();
            SaveRemote();
        }
    }

    /// <summary>
    /// Candidats venus du lecteur de codes-barres : lecture brute et lecture corrigée
    /// d'un clavier AZERTY. Le premier candidat qui correspond à un ticket de ce poste
    /// l'emporte, puis les tickets du lieu.
    /// </summary>
    public static TicketCheck Redeem(string scanned, out Ticket? ticket)
    {
        ticket = null;
        // Both the raw scan and the layout-corrected reading are tried; Distinct drops the second
        // when the mapping changed nothing, so a code is never looked up twice.
        var candidates = new[] { Normalize(scanned), Normalize(FromUsLayoutOnAzerty(scanned)) }
            .Distinct().ToList();
        lock (Gate)
        {
            var local = Load();
            foreach (var code in candidates)
            {
                var found = local.FirstOrDefault(x => x.Code == code);
                if (found == null) continue;
                ticket = found;
                // A local ticket that was already used is returned with its date and is not
                // updated.
                if (found.Utilise != null) return TicketCheck.DejaUtilise;
                // Local dates use local DateTime, while the place cache works in Unix seconds.
                found.Utilise = DateTime.Now;
                Save(local);
                return TicketCheck.Valide;
            }
        }
        // Called outside the lock so that the online check, which may be slow, does not block
        // other calls; RedeemRemote takes Gate itself for each cache access.
        return RedeemRemote(candidates, out ticket);
    }

    /// <summary>
    /// Validation en ligne puis, à défaut, cache du lieu. Mêmes codes de retour que
    /// <see cref="TicketCheck"/> ; l'ordre est : candidats → en ligne → cache local.
    /// </summary>
    private static TicketCheck RedeemRemote(List<string> candidates, out Ticket? ticket)
    {
        ticket = null;
        // Only candidates shaped like "BAS" plus 8 characters go to the server or the cache. Any
        // other scan is unknown here without a network call.
        var ids = candidates.Where(c => RemotePattern.IsMatch(c)).ToList();
        if (ids.Count == 0) return TicketCheck.Inconnu;

        // Validation en ligne disponible : le serveur fait foi.
        var online = OnlineCheck;
        bool responded = false;
        if (online != null)
        {
            foreach (string c in ids)
            {
                OnlineTicketResult? r;
                try { r = online(c); }
                catch (Exception ex) { Log.Warn("Vérification du ticket en ligne impossible : " + ex.Message); r = null; }
                // A null result or a thrown call means the server could not be reached: responded
                // is reset and the loop stops, so the offline cache decides even if an earlier
                // candidate got an answer.
                if (r == null) { responded = false; break; }  // hors connexion : cache local
                responded = true;
                if (r.Resultat == "inconnu") continue;
                var card = new Ticket { Code = c, Type = r.Type == "ia" ? "ia" : "photo" };
                if (r.Utilise is { } u) card.Utilise = DateTimeOffset.FromUnixTimeSeconds(u).LocalDateTime;
                ticket = card;
                // Cache local : marquer ce ticket comme utilisé tout de suite.
                lock (Gate)
                {
                    // Only "ok" and "deja_utilise" mark the cached copy as used, so a later
                    // offline scan of the same code returns DejaUtilise instead of accepting it a
                    // second time. Without a salt no fingerprint can be computed, so the cache is
                    // left as is.
                    if (Remote.Sel.Length > 0 && r.Resultat is "ok" or "deja_utilise"
                        && Remote.Tickets.TryGetValue(Fingerprint(c, Remote.Sel), out RemoteTicket? cached))
                    { cached.Statut = "utilise"; SaveRemote(); }
                }
                return r.Resultat switch
                {
                    "ok" => TicketCheck.Valide,
                    "deja_utilise" => TicketCheck.DejaUtilise,
                    "annule" => TicketCheck.Annule,
                    "trop_tot" => TicketCheck.TropTot,
                    "expire" => TicketCheck.Expire,
                    _ => TicketCheck.Inconnu,
                };
            }
            // The server answered "inconnu" for every candidate; the offline cache is not
            // consulted, because the server is authoritative whenever it replies.
            if (responded) return TicketCheck.Inconnu;  // serveur répondu : ticket inconnu
        }

        lock (Gate)
        {
            long now = Clock();
            // With no salt the cache was never loaded and cannot be searched by fingerprint.
            if (Remote.Sel.Length == 0) return TicketCheck.Inconnu;
            foreach (string c in ids)
            {
                if (!Remote.Tickets.TryGetValue(Fingerprint(c, Remote.Sel), out RemoteTicket? t)) continue;
                ticket = new Ticket { Code = c, Type = t.Type == "ia" ? "ia" : "photo" };
                if (t.Statut == "utilise") return TicketCheck.DejaUtilise;
                if (t.Statut == "annule") return TicketCheck.Annule;
                // Du and Au are Unix seconds on the same scale as Clock, and both bounds are
                // inclusive.
                if (now < t.Du) return TicketCheck.TropTot;
                if (now > t.Au) return TicketCheck.Expire;
                // Hors connexion : accepté, l'usage est à signaler au tableau de bord (PendingReports).
                t.Statut = "utilise";
                ticket.Utilise = DateTime.Now;
                // The plain code is queued with Unix seconds for PendingReports; ClearReports
                // later removes it by code, so every pending entry for that code goes at once.
                Remote.AsSignaler.Add(new RemoteUse { Code = c, Quand = now });
                SaveRemote();
                // Only the first five characters are logged, which is the prefix plus two
                // characters.
                Log.Info("Ticket " + c[..5] + "… accepté hors connexion (sera signalé au tableau de bord).");
                return TicketCheck.Valide;
            }
        }
        return TicketCheck.Inconnu;
    }

    /// <summary>Lettres et chiffres seulement, en majuscules ("bas-ab7…" → "BASAB7…").</summary>
    private static string Normalize(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Inverse la mauvaise lecture d'un clavier AZERTY par un lecteur en QWERTY US.</summary>
    private static string FromUsLayoutOnAzerty(string s)
    {
        var map = new Dictionary<char, char>
        {
            ['&'] = '1', ['é'] = '2', ['"'] = '3', ['\''] = '4', ['('] = '5', ['-'] = '6',
            ['è'] = '7', ['_'] = '8', ['ç'] = '9', ['à'] = '0',
            ['Q'] = 'A', ['A'] = 'Q', ['W'] = 'Z', ['Z'] = 'W', ['?'] = 'M',
            ['q'] = 'a', ['a'] = 'q', ['w'] = 'z', ['z'] = 'w', [','] = 'm',
        };
        return new string(s.Select(c => map.TryGetValue(c, out var r) ? r : c).ToArray());
    }

    public static List<Ticket> All()
    {
        lock (Gate) return Load();
    }

    /// <summary>Crée N tickets et rend le chemin de la planche d'impression.</summary>
    public static string Generate(int count, string type, string eventName)
    {
        // The count is clamped: 0 or a negative value gives 1 ticket, more than 500 gives 500.
        count = Math.Clamp(count, 1, 500);
        type = type == "ia" ? "ia" : "photo";
        var created = new List<Ticket>();
        lock (Gate)
        {
            // Read without Load's fallback: an unreadable file fails the batch instead of being
            // overwritten with the new tickets alone.
            var all = Json.Load<List<Ticket>>(FilePath);
            var existing = all.Select(t => t.Code).ToHashSet();
            while (created.Count < count)
            {
                // 8 caractères aléatoires cryptographiques sur un alphabet sans ambiguïté.
                byte[] bytes = RandomNumberGenerator.GetBytes(8);
                string code = Prefix + new string(bytes.Select(b => Alphabet[b % Alphabet.Length]).ToArray());
                // Add returns false for a duplicate code, and the loop draws again until count new
                // codes exist.
                if (existing.Add(code)) created.Add(new Ticket { Code = code, Type = type });
            }
            all.AddRange(created);
            Save(all);
        }
        // count is logged after clamping, so it equals the number of tickets created.
        Log.Info($"{count} ticket(s) « {type} » créé(s).");
        return WriteSheet(created, eventName);
    }

    /// <summary>Remet à zéro la liste des tickets de ce poste.</summary>
    public static void DeleteAll()
    {
        lock (Gate) Save(new List<Ticket>());
        Log.Info("Tous les tickets ont été supprimés.");
    }

    // === Stockage ==========================================================

    private static List<Ticket> Load()
    {
        // A missing or unreadable file is treated as an empty list; the next Save then overwrites
        // the file.
        try { return File.Exists(FilePath) ? Json.Load<List<Ticket>>(FilePath) ?? new() : new(); }
        catch (Exception ex) { Log.Error("Lecture de tickets.json impossible", ex); return new(); }
    }

    private static void Save(List<Ticket> all) =>
        Json.Save(FilePath, all);

    // === Planche d'impression ==============================================

    /// <summary>
    /// Planche HTML au format A4 : par ticket, QR code, code-barres et code en clair ;
    /// l'impression se lance au chargement de la page.
    /// </summary>
    private static string WriteSheet(List<Ticket> tickets, string eventName)
    {
        Directory.CreateDirectory(SheetsFolder);
        // Code[3..7] is the first four characters after "BAS", which keeps sheets generated within
        // the same second apart.
        string path = Path.Combine(SheetsFolder, $"tickets-{DateTime.Now:yyyyMMdd-HHmmss}-{tickets[0].Code[3..7]}.html");
        var h = new StringBuilder();
        h.Append("<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Tickets – Boothéo</title><style>")
         .Append("@page{size:A4;margin:10mm}body{margin:0;font-family:Segoe UI,Arial,sans-serif;color:#1e2b2b}")
         .Append(".grid{display:grid;grid-template-columns:1fr 1fr;gap:0}")
         .Append(".t{box-sizing:border-box;height:55mm;border:1px dashed #9aa;padding:4mm 5mm;display:grid;grid-template-columns:30mm 1fr;gap:4mm;align-items:center;break-inside:avoid}")
         .Append(".t svg.qr{width:30mm;height:30mm}.t .bc{width:100%;height:13mm;display:block;margin-top:2mm}")
         .Append(".k{font-size:11pt;font-weight:800;color:#1fb5ae;text-transform:uppercase;letter-spacing:.04em}")
         .Append(".e{font-size:10pt;color:#5a6868;margin-top:1mm}.c{font:700 11pt Consolas,monospace;letter-spacing:.08em;margin-top:1mm}")
         .Append(".h{font-size:9pt;color:#5a6868;margin-top:1mm}@media screen{body{padding:16px;background:#f3f6f6}.grid{background:#fff;max-width:190mm;margin:auto}}")
         .Append("</style></head><body><div class=\"grid\">");
        foreach (var t in tickets)
        {
            string kind = t.Type == "ia" ? "1 photo IA offerte" : "1 photo offerte";
            h.Append("<div class=\"t\">").Append(QrSvg(t.Code)).Append("<div>")
             .Append("<div class=\"k\">").Append(WebUtility.HtmlEncode(kind)).Append("</div>")
             .Append("<div class=\"e\">").Append(WebUtility.HtmlEncode(eventName)).Append("</div>")
             .Append(Sharing.Code128.Svg(t.Code, 40).Replace("<svg ", "<svg class=\"bc\" "))
             .Append("<div class=\"c\">").Append(t.Code).Append("</div>")
             .Append("<div class=\"h\">Scannez ce ticket sur la borne · usage unique</div>")
             .Append("</div></div>");
        }
        h.Append("</div><script>window.addEventListener('load',()=>setTimeout(()=>window.print(),400));</script></body></html>");
        File.WriteAllText(path, h.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>QR code du code ticket en SVG (module du QrCode partagé).</summary>
    private static string QrSvg(string text)
    {
        var qr = Sharing.QrCode.Encode(text);
        // 8 = a 4-module margin on each side, hence the +4 offset on every module below.
        int s = qr.Size + 8;                      // zone de silence de 4 modules
        var sb = new StringBuilder();
        sb.Append($"<svg class=\"qr\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {s} {s}\" shape-rendering=\"crispEdges\"><rect width=\"{s}\" height=\"{s}\" fill=\"#fff\"/><path fill=\"#000\" d=\"");
        for (int y = 0; y < qr.Size; y++)
            for (int x = 0; x < qr.Size; x++)
                if (qr[x, y]) sb.Append($"M{x + 4} {y + 4}h1v1h-1z");
        sb.Append("\"/></svg>");
        return sb.ToString();
    }
}
