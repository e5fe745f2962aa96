// Stand-in for the fleet dashboard ("tableau de bord des bornes") that RemoteAgent talks to, with
// the dashboard's side of the protocol RemoteAgent.cs states: pairing by code (api/appairage.php),
// signed heartbeats answered with signed replies (api/borne.php: settings, orders, the place's
// tickets, an update offer), the event pack of an order (api/pack.php), the online ticket check
// (api/ticket-borne.php), and the update files an offer points at. Plain HTTP on 127.0.0.1, free
// port, started by the tests; it keeps what it receives so that a test can read it.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NorlaZa.Borne.Stubs;

public sealed class DashboardServer : LoopbackHttpStub
{
    /// <summary>Un ticket du lieu, tel que le tableau de bord le connaît (code en clair).</summary>
    public sealed class TicketLieu
    {
        public string Type { get; set; } = "photo";
        public string Statut { get; set; } = "valide";
        public long Du { get; set; }
        public long Au { get; set; }
        public long? Utilise { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _secrets = new();
    private readonly Dictionary<string, long> _lastTs = new();
    private readonly List<JsonObject> _battements = new();
    private readonly List<JsonObject> _acks = new();
    private readonly List<string> _ticketsVerifies = new();
    private readonly List<JsonObject> _ordres = new();
    private readonly Dictionary<long, JsonObject> _tousOrdres = new();
    private readonly Dictionary<long, byte[]> _packs = new();
    private readonly Dictionary<string, int> _telechargements = new();
    private long _nextOrder = 1;

    /// <summary>Code de connexion à 9 caractères que le tableau de bord affiche pour une nouvelle borne.</summary>
    public string Code { get; } = new(RandomNumberGenerator.GetItems("ABCDEFGHJKMNPQRSTUVWXYZ23456789".AsSpan(), 9));
    public string Nom { get; set; } = "Borne de l'entrée";
    public int Intervalle { get; set; } = 10;
    /// <summary>Réglages de la borne (avec leur "version"), renvoyés à chaque battement.</summary>
    public JsonObject? Reglages { get; set; }
    /// <summary>Offre de mise à jour renvoyée à chaque battement.</summary>
    public JsonObject? MiseAJour { get; set; }
    /// <summary>Fichiers servis sans signature (paquets de mise à jour), par chemin relatif.</summary>
    public Dictionary<string, byte[]> Fichiers { get; } = new();
    /// <summary>Signe les réponses avec une autre clé que celle de la borne.</summary>
    public bool FalsifierReponses { get; set; }
    public int Lieu { get; set; }
    public string Sel { get; set; } = "sel-du-lieu";
    /// <summary>Tickets du lieu par code.</summary>
    public Dictionary<string, TicketLieu> Tickets { get; } = new();

    public JsonObject[] Battements { get { lock (_gate) return _battements.ToArray(); } }
    public JsonObject[] Acks { get { lock (_gate) return _acks.ToArray(); } }
    public string[] TicketsVerifies { get { lock (_gate) return _ticketsVerifies.ToArray(); } }
    public int Telechargements(string path) { lock (_gate) return _telechargements.GetValueOrDefault(path); }
    public string? SecretDe(string borneId) { lock (_gate) return _secrets.GetValueOrDefault(borneId); }

    /// <summary>Ordre pour la borne (type et ses champs) ; rend son numéro.</summary>
    public long AjouterOrdre(JsonObject ordre)
    {
        lock (_gate)
        {
            var id = _nextOrder++;
            ordre["id"] = id;
            _tousOrdres[id] = ordre;
            _ordres.Add(ordre);
            return id;
        }
    }

    /// <summary>Ordre "installer_evenement" : le pack est servi par api/pack.php, annoncé avec son empreinte (ou celle donnée).</summary>
    public long AjouterEvenement(byte[] zip, string? sha256 = null)
    {
        lock (_gate)
        {
            var id = AjouterOrdre(new JsonObject
            {
                ["type"] = "installer_evenement",
                ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(), ["taille"] = zip.Length,
            });
            _packs[id] = zip;
            return id;
        }
    }

    /// <summary>Renvoie un ordre déjà acquitté, comme après une reprise du tableau de bord.</summary>
    public void Renvoyer(long id)
    {
        lock (_gate) _ordres.Add(_tousOrdres[id]);
    }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            var req = request;
            var path = req.RawUrl!.TrimStart('/');
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var page = path.Split('?')[0];
            switch (page)
            {
                case "api/appairage.php": Pair(request, response, body); break;
                case "api/borne.php": Signed(request, response, path, body, false, Heartbeat); break;
                case "api/ticket-borne.php": Signed(request, response, path, body, true, CheckTicket); break;
                case "api/pack.php": Signed(request, response, path, body, false, (_, _) => SendPack(request, response, path)); break;
                default: SendFile(request, response, page); break;
            }
        }
        catch (Exception ex) { try { Reply(response, 500, new JsonObject { ["ok"] = false, ["erreur"] = ex.Message }.ToJsonString()); } catch { } }
    }

    private void Pair(HttpListenerRequest request, HttpListenerResponse response, string body)
    {
        var code = JsonNode.Parse(body)?["code"]?.GetValue<string>() ?? "";
        if (code != Code)
        {
            Reply(response, 404, new JsonObject { ["ok"] = false, ["erreur"] = "Code de connexion inconnu ou expiré." }.ToJsonString());
            return;
        }
        var id = "b" + RandomNumberGenerator.GetHexString(8, true);
        var secret = RandomNumberGenerator.GetHexString(40, true);
        lock (_gate) _secrets[id] = secret;
        Reply(response, 200, new JsonObject { ["ok"] = true, ["id"] = id, ["secret"] = secret, ["nom"] = Nom }.ToJsonString());
    }

    /// <summary>Requête signée : vérifie la borne, sa signature et son horodatage, puis répond ce que
    /// <paramref name="answer"/> ajoute à la réponse, signée à son tour. Sans réponse JSON (pack), answer rend null.</summary>
    private void Signed(HttpListenerRequest request, HttpListenerResponse response, string path, string body, bool ticketChannel, Func<JsonObject, string, JsonObject?> answer)
    {
        var req = request;
        var id = req.Headers["X-Borne-Id"] ?? "";
        var tsText = req.Headers["X-Horodatage"] ?? "";
        string? secret;
        lock (_gate) secret = _secrets.GetValueOrDefault(id);
        if (secret is null || !long.TryParse(tsText, NumberStyles.None, CultureInfo.InvariantCulture, out var ts)
            || Hmac(secret, $"{tsText}\n{req.HttpMethod}\n{path}\n{body}") != (req.Headers["X-Signature"] ?? ""))
        {
            Reply(response, 401, new JsonObject { ["ok"] = false, ["erreur"] = "Signature de la borne invalide." }.ToJsonString());
            return;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var reply = new JsonObject { ["ok"] = false, ["requete"] = ts };
        bool clockOff = Math.Abs(now - ts) > 5 * 60 * 1000;
        bool replay;
        lock (_gate)
        {
            // Chaque canal (principal, tickets) a ses horodatages strictement croissants.
            var channel = id + (ticketChannel ? "/tickets" : "");
            replay = ts <= _lastTs.GetValueOrDefault(channel);
            // A timestamp refused for the clock is not used up.
            if (!replay && !clockOff) _lastTs[channel] = ts;
        }
        if (clockOff) { reply["horloge"] = true; reply["heure"] = now; reply["erreur"] = "Horloge de la borne décalée."; }
        else if (replay) reply["erreur"] = "Horodatage déjà utilisé.";
        else
        {
            reply["ok"] = true;
            if (answer(reply, body) is null) return;
        }
        var text = reply.ToJsonString();
        var replyTs = now.ToString(CultureInfo.InvariantCulture);
        response.Headers["X-Horodatage"] = replyTs;
        response.Headers["X-Signature"] = Hmac(FalsifierReponses ? "autre-cle" : secret, replyTs + "\n" + text);
        Reply(response, 200, text);
    }

    private JsonObject? Heartbeat(JsonObject reply, string body)
    {
        var beat = JsonNode.Parse(body)!.AsObject();
        lock (_gate)
        {
            _battements.Add(beat);
            foreach (var ack in (beat["acks"] as JsonArray ?? new()).OfType<JsonObject>())
            {
                _acks.Add(ack);
                // Un ordre acquitté « ok » ou « erreur » est terminé ; « attente » le laisse en file.
                if (ack["statut"]?.GetValue<string>() != "attente")
                    _ordres.RemoveAll(o => o["id"]!.GetValue<long>() == ack["id"]!.GetValue<long>());
            }
            var signales = new JsonArray();
            foreach (var use in (beat["tickets_utilises"] as JsonArray ?? new()).OfType<JsonObject>())
            {
                var code = use["code"]!.GetValue<string>();
                if (Tickets.TryGetValue(code, out var t) && t.Statut == "valide") { t.Statut = "utilise"; t.Utilise = use["quand"]!.GetValue<long>(); }
                signales.Add(code);
            }
            reply["intervalle"] = Intervalle;
            reply["ordres"] = new JsonArray(_ordres.Select(o => (JsonNode?)o.DeepClone()).ToArray());
            if (Reglages is not null) reply["reglages"] = Reglages.DeepClone();
            if (MiseAJour is not null) reply["mise_a_jour"] = MiseAJour.DeepClone();
            if (Lieu > 0)
                reply["tickets"] = new JsonObject
                {
                    ["lieu"] = Lieu,
                    ["reinitialiser"] = beat["tickets_lieu"]?.GetValue<int>() != Lieu,
                    ["version"] = 1,
                    ["sel"] = Sel,
                    ["signales"] = signales,
                    ["liste"] = new JsonArray(Tickets.Select(kv => (JsonNode?)new JsonObject
                    {
                        ["empreinte"] = Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(kv.Key),
                            Encoding.UTF8.GetBytes(Sel), 20000, HashAlgorithmName.SHA256, 16)).ToLowerInvariant(),
                        ["type"] = kv.Value.Type, ["statut"] = kv.Value.Statut, ["du"] = kv.Value.Du, ["au"] = kv.Value.Au,
                    }).ToArray()),
                };
        }
        return reply;
    }

    private JsonObject? CheckTicket(JsonObject reply, string body)
    {
        var code = JsonNode.Parse(body)?["code"]?.GetValue<string>() ?? "";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (_gate)
        {
            _ticketsVerifies.Add(code);
            if (!Tickets.TryGetValue(code, out var t)) { reply["resultat"] = "inconnu"; return reply; }
            reply["resultat"] = t.Statut == "utilise" ? "deja_utilise" : t.Statut == "annule" ? "annule"
                : now < t.Du ? "trop_tot" : now > t.Au ? "expire" : "ok";
            if (reply["resultat"]!.GetValue<string>() == "ok") { t.Statut = "utilise"; t.Utilise = now; }
            reply["type"] = t.Type; reply["utilise"] = t.Utilise; reply["du"] = t.Du; reply["au"] = t.Au;
        }
        return reply;
    }

    private JsonObject? SendPack(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        var id = long.Parse(path.Split("ordre=")[1], CultureInfo.InvariantCulture);
        byte[]? zip;
        lock (_gate) zip = _packs.GetValueOrDefault(id);
        if (zip is null) { Reply(response, 404, "{\"ok\":false,\"erreur\":\"Pack introuvable.\"}"); return null; }
        response.ContentType = "application/zip";
        response.ContentLength64 = zip.Length;
        response.OutputStream.Write(zip);
        response.Close();
        return null;
    }

    private void SendFile(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        byte[]? data;
        lock (_gate)
        {
            data = Fichiers.GetValueOrDefault(path);
            if (data is not null) _telechargements[path] = _telechargements.GetValueOrDefault(path) + 1;
        }
        if (data is null) { Reply(response, 404, "{\"ok\":false,\"erreur\":\"Introuvable.\"}"); return; }
        response.ContentType = "application/gzip";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data);
        response.Close();
    }

    private static string Hmac(string secret, string message) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
}
