/*
 * Keeps the kiosk linked to a remote dashboard. A background thread posts a signed heartbeat at an
 * interval the server sets, clamped to 10–600 seconds. The heartbeat carries status, queued
 * acknowledgements, ticket usage and an optional preview. The reply updates the ticket register,
 * cancels orders, changes settings, offers updates and queues new orders. Queued orders in
 * _pending run one at a time under host maintenance, and each outcome becomes an acknowledgement
 * in _acks that the next heartbeat delivers. Requests and responses are authenticated with
 * HMAC-SHA256 over per-channel timestamps, and RemoteState (settings version, clock offset, last
 * timestamps, handled order ids) is saved to distance.json so these guards persist across
 * restarts.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Remote;

/// <summary>Raccroche la borne au tableau de bord des bornes (contrôle à distance).</summary>
public sealed class RemoteAgent : IDisposable
{
    /// <summary>
    /// The state file sits in the application root folder; it is read once in the constructor and
    /// rewritten by SaveState after each change that must persist.
    /// </summary>
    private static string StateFile => Path.Combine(Paths.Root, "distance.json");

    /// <summary>
    /// Host callbacks used for status, preview, settings, maintenance locking, event installation
    /// and restarts.
    /// </summary>
    private readonly IRemoteHost _host;

    /// <summary>
    /// Changed only through SetOnline; true after a verified heartbeat reply, false after any
    /// failure or when remote control is disabled.
    /// </summary>
    public bool Online { get; private set; }
    /// <summary>
    /// Local time of the last successful heartbeat, refreshed on every success even when Online
    /// does not change.
    /// </summary>
    public DateTime? LastContact { get; private set; }
    /// <summary>
    /// Empty while online, or when going offline because remote control was switched off.
    /// </summary>
    public string LastError { get; private set; } = "";
    /// <summary>
    /// Raised from the agent's thread, and only when Online or LastError actually changes.
    /// </summary>
    public event Action? StatusChanged;

    /// <summary>L'adresse (renvoyée par le Worker à l'appairage) doit être en https ; http n'est toléré qu'en local pour les essais.</summary>
    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    /// <summary>Send d'un HttpClient n'attend pas ces délais : on les borne avec un CancellationToken propre à l'appel.</summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Runs Loop; it is marked as background so it does not keep the process alive.
    /// </summary>
    private readonly Thread _thread;
    /// <summary>
    /// Wakes the loop before its interval ends; several Set calls before the next wait collapse
    /// into one wake-up.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Guards _acks, _pending, _waitingNotified and the timestamp counters, which the loop thread
    /// and outside callers share.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Acknowledgements waiting to be sent; they leave the list only after a heartbeat reply passes
    /// verification, so failed sends keep them for the next round.
    /// </summary>
    private readonly List<JsonObject> _acks = new();
    /// <summary>
    /// Orders in arrival order; the head stays queued until it is executed, refused or cancelled.
    /// </summary>
    private readonly Queue<JsonObject> _pending = new();
    /// <summary>
    /// Order ids that already received the "session in progress" waiting acknowledgement, so that
    /// message goes out once per order.
    /// </summary>
    private readonly HashSet<long> _waitingNotified = new();
    /// <summary>
    /// Last download-progress message sent per order id, used to send a new one only when the text
    /// changes.
    /// </summary>
    private readonly Dictionary<long, string> _waitingMessage = new();
    /// <summary>
    /// Volatile so the loop thread sees the stop request set by Dispose.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Replaced as a whole by ResetState; reads and writes of its counters happen under _gate.
    /// </summary>
    private RemoteState _state;

    /// <summary>Taille maximale d'un pack accepté par la borne.</summary>
    private const long MaxPackBytes = 200L * 1024 * 1024;

    /// <summary>
    /// Loads saved state and starts the loop immediately; the first contact happens two seconds
    /// later.
    /// </summary>
    public RemoteAgent(IRemoteHost host)
    {
        _host = host;
        // A missing or unreadable state file falls back to empty state, so handled-order ids and
        // clock offset start from zero.
        try { _state = Json.Load<RemoteState>(StateFile); } catch { _state = new(); }
        // Every request made with _http carries the application version in its User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LaNorlaZa-Borne/" + App.Version);
        _thread = new Thread(Loop) { IsBackground = true, Name = "Gestion à distance" };
        _thread.Start();
    }

    public void Kick() => _wake.Set();

    /// <summary>Appairage : on échange un code contre l'identité de la borne.</summary>
    public static (string id, string secret, string name) Pair(string baseUrl, string code)
    {
        // Same URL rule as the loop: https, or http only on a loopback host.
        if (!IsAllowedUrl(baseUrl)) throw new InvalidOperationException("L'adresse du tableau de bord doit commencer par https://.");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var body = JsonSerializer.Serialize(new { code });
        // The base URL is concatenated directly with the relative path, so it is expected to end
        // with a slash.
        using var r = http.PostAsync(baseUrl + "api/appairage.php", new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        var text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        JsonNode? j;
        // A non-JSON body (an HTML error page, for example) becomes a message quoting the HTTP
        // status.
        try { j = JsonNode.Parse(text); } catch { throw new InvalidOperationException($"Réponse inattendue du tableau de bord ({(int)r.StatusCode}). Vérifiez l'adresse."); }
        // Pairing succeeds only when the status is a success and the body has "ok": true;
        // otherwise the server's "erreur" text is used when present.
        if (!r.IsSuccessStatusCode || j?["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException(j?["erreur"]?.GetValue<string>() ?? $"Erreur {(int)r.StatusCode}");
        // A missing id or secret ends in an exception, while a missing name becomes an empty
        // string.
        return (j["id"]!.GetValue<string>(), j["secret"]!.GetValue<string>(), j["nom"]?.GetValue<string>() ?? "");
    }

    // ------------------------------------------------------------------ boucle

    private void Loop()
    {
        // Short delay before the first contact.
        Thread.Sleep(2000);
        // Default interval, replaced by the one each successful reply returns and by 60 seconds
        // after a failure.
        var interval = TimeSpan.FromSeconds(30);
        while (!_stop)
        {
            // Configuration is read again on each turn, so enabling, pairing or changing the URL
            // takes effect without a restart.
            var cfg = App.Config.Distance;
            // A paired kiosk with a non-https address goes offline without sending anything.
            if (cfg.Actif && cfg.Paired && !IsAllowedUrl(cfg.BaseUrl()))
                SetOnline(false, "Adresse du tableau de bord non sécurisée (https obligatoire).");
            else if (cfg.Actif && cfg.Paired)
            {
                try
                {
                    // Orders run right after the heartbeat that queued them, in the same turn.
                    interval = Heartbeat(cfg);
                    RunPendingOrders(cfg);
                }
                catch (Exception ex) { SetOnline(false, ex.Message); interval = TimeSpan.FromSeconds(60); }
            }
            else if (Online) SetOnline(false, "");

            // While acknowledgements wait and the link is up, the loop skips the wait and sends
            // them at once; when offline it waits the normal interval instead.
            lock (_gate) { if (_acks.Count > 0 && Online) continue; }
            // Kick, Ack, ResetState and Dispose can cut this wait short.
            _wake.WaitOne(interval);
        }
    }

    private TimeSpan Heartbeat(DistanceConfig cfg)
    {
        // Snapshot of the acknowledgements being sent, so ones added during the request stay
        // queued for the next round.
        List<JsonObject> acksSent;
        lock (_gate) acksSent = new(_acks);

        // Ticket site and register version already known locally, so the dashboard can tell what
        // to send back.
        var (lieu, ticketsVersion) = Tickets.RemoteState();
        // Used ticket codes not yet confirmed by the dashboard; they are cleared by ApplyTickets
        // once the reply lists them under "signales".
        var uses = Tickets.PendingReports();

        var payload = new JsonObject
        {
            ["etat"] = JsonSerializer.SerializeToNode(_host.CollectStatus()),
            ["acks"] = new JsonArray(acksSent.Select(a => (JsonNode?)a.DeepClone()).ToArray()),
            ["rustdesk"] = _host.RustDeskId(),
            ["rustdesk_mdp"] = RustDeskBridge.Password,
            ["tickets_lieu"] = lieu,
            ["tickets_version"] = ticketsVersion,
            ["tickets_utilises"] = new JsonArray(uses.Select(u => (JsonNode?)new JsonObject { ["code"] = u.Code, ["quand"] = u.Quand }).ToArray()),
        };
        // The preview is optional; a failure to build it only drops the field.
        var preview = SafePreview();
        if (preview is not null) payload["apercu"] = Convert.ToBase64String(preview);

        var text = payload.ToJsonString();
        // Send throws on transport errors, bad signatures or a refused reply, leaving all
        // acknowledgements queued.
        var reply = JsonNode.Parse(Send(cfg, HttpMethod.Post, "api/borne.php", text)) ?? throw new InvalidDataException("Réponse vide.");
        // JsonObject compares by reference, so only the exact objects sent are removed and
        // acknowledgements added meanwhile survive.
        lock (_gate) _acks.RemoveAll(a => acksSent.Contains(a));
        SetOnline(true, "");

        ApplyTickets(reply["tickets"]);

        // Cancelled ids are removed from the queue and recorded as handled, even if they never
        // arrived here.
        if (reply["annules"] is JsonArray cancelled)
            foreach (var item in cancelled)
            {
                long cid;
                // Entries that are not numbers are skipped.
                try { cid = item?.GetValue<long>() ?? 0; } catch { continue; }
                if (cid <= 0) continue;
                bool removed;
                lock (_gate)
                {
                    // The queue is rebuilt without the cancelled id, keeping the order of the
                    // other orders.
                    var before = _pending.Count;
                    var kept = _pending.Where(p => p["id"]?.GetValue<long>() != cid).ToList();
                    _pending.Clear();
                    foreach (var p in kept) _pending.Enqueue(p);
                    removed = kept.Count != before;
                }
                // Marking it as handled makes a later copy of the same order get a "Déjà exécuté"
                // acknowledgement instead of running.
                if (!_state.OrdresTraites.Contains(cid)) MarkDone(cid);
                // Logged only when an order was actually removed from the local queue.
                if (removed) Log.Info($"Ordre n° {cid} annulé depuis le tableau de bord.");
            }

        if (reply["reglages"] is { } s)
        {
            var version = s["version"]?.GetValue<int>() ?? 0;
            // Settings apply only when their version is higher than the stored one; stored 3
            // ignores version 3 and applies version 4.
            if (version > _state.VersionReglages)
            {
                // Missing fields fall back: payment off, 500 cents, pause off with an empty
                // message, and the local configuration's values for the IA price and IA option.
                var received = new RemoteSettings(
                    s["paiement"]?["actif"]?.GetValue<bool>() ?? false,
                    s["paiement"]?["prix_centimes"]?.GetValue<int>() ?? 500,
                    s["paiement"]?["prix_ia_centimes"]?.GetValue<int>() ?? App.Config.Paiement.PrixIaCentimes,
                    s["ia"]?["active"]?.GetValue<bool>() ?? App.Config.OptionIa,
                    s["pause"]?["active"]?.GetValue<bool>() ?? false,
                    s["pause"]?["message"]?.GetValue<string>() ?? "");
                _host.ApplySettings(received);
                // The version is stored and saved after applying, so a restart does not apply the
                // same settings again.
                _state.VersionReglages = version;
                SaveState();
                Log.Info($"Réglages reçus du tableau de bord : paiement {(received.PaymentActive ? $"{received.PriceCents / 100.0:0.00} € (IA {received.PriceIaCents / 100.0:0.00} €)" : "désactivé")}, option IA {(received.IaActive ? "oui" : "non")}, pause {(received.PauseActive ? "oui" : "non")}.");
            }
        }

        // La même réponse peut proposer une mise à jour.
        if (reply is JsonObject replyObject && replyObject.ContainsKey("mise_a_jour")) Updates.Updater.Offer(Updates.Updater.Parse(replyObject["mise_a_jour"], cfg.BaseUrl()), "flotte");

        // New orders are only queued here; RunPendingOrders executes them after this method
        // returns.
        if (reply["ordres"] is JsonArray orders)
            foreach (var node in orders.OfType<JsonObject>())
            {
                // Orders without a positive id are ignored.
                var id = node["id"]?.GetValue<long>() ?? 0;
                if (id <= 0) continue;
                // An order already handled is acknowledged as ok again without running.
                if (_state.OrdresTraites.Contains(id)) { Ack(id, "ok", "Déjà exécuté."); continue; }
                // An id already waiting is not queued twice; a copy of the node is queued,
                // detached from the reply.
                lock (_gate) { if (_pending.Any(p => p["id"]?.GetValue<long>() == id)) continue; _pending.Enqueue((JsonObject)node.DeepClone()); }
                Log.Info($"Ordre reçu du tableau de bord : {node["type"]} (n° {id}).");
            }
        // The server's interval is bounded: missing gives 30 s, 5 becomes 10 and 900 becomes 600.
        return TimeSpan.FromSeconds(Math.Clamp(reply["intervalle"]?.GetValue<int>() ?? 30, 10, 600));
    }

    /// <summary>
    /// Works through the queue head by head; a return leaves the head order queued, and it is tried
    /// again on the next loop turn.
    /// </summary>
    private void RunPendingOrders(DistanceConfig cfg)
    {
        while (true)
        {
            JsonObject? order;
            // The order is peeked, not removed, so it stays queued while it waits for a download
            // or for maintenance.
            lock (_gate) { if (_pending.Count == 0) break; order = _pending.Peek(); }
            // The id is present because Heartbeat queues only orders with a positive id.
            var id = order["id"]!.GetValue<long>();
            var type = order["type"]?.GetValue<string>() ?? "";

            Updates.UpdateOffer? update = null;
            // Update orders are checked and their download is completed before maintenance is
            // requested.
            if (type == "installer_maj")
            {
                update = Updates.Updater.Parse(order["mise_a_jour"], cfg.BaseUrl());
                // Up to date means the offered version is not newer than the running one.
                var upToDate = update is not null && !Updates.Updater.IsNewer(update.Version, App.Version);
                // Refusal order: version missing (error), already running that version or newer
                // (ok), publisher signature rejected (error).
                var refusal = update is null ? "Version introuvable sur le tableau de bord."
                    : upToDate ? "La borne est déjà en version " + App.Version + "."
                    : Updates.Updater.IsRejected(update) ? "Version " + update.Version + " refusée : la signature de l'éditeur est invalide."
                    : null;
                if (refusal is not null)
                {
                    // The head is removed only if it is still this order, since a cancellation may
                    // have changed the queue.
                    lock (_gate) { if (_pending.Count > 0 && _pending.Peek()["id"]?.GetValue<long>() == id) _pending.Dequeue(); }
                    MarkDone(id); Ack(id, upToDate ? "ok" : "erreur", refusal);
                    continue;
                }
                // When the update is not fully downloaded, the download is offered or continued
                // and the order stays queued.
                if (!Updates.Updater.IsReady(update!.Version))
                {
                    Updates.Updater.Offer(update, "flotte", true);
                    var message = Updates.Updater.Progress is { } progress
                        ? $"Téléchargement de la version {update.Version} : {progress / 10 * 10} %"
                        : Updates.Updater.LastError.Length > 0
                            ? "Téléchargement : " + Updates.Updater.LastError + " Nouvel essai dans quelques minutes."
                            : "Téléchargement de la version " + update.Version + "…";
                    // A progress acknowledgement is sent only when its text differs from the last
                    // one sent for this order.
                    if (!_waitingMessage.TryGetValue(id, out var known) || known != message)
                    {
                        _waitingMessage[id] = message;
                        Ack(id, "attente", message);
                    }
                    // Returning here also holds back every order queued behind this one.
                    return;
                }
            }

            // If the host refuses maintenance, the order waits, and the waiting acknowledgement is
            // sent only the first time for that id.
            if (!_host.TryBeginMaintenance())
            {
                if (_waitingNotified.Add(id)) Ack(id, "attente", "En attente : séance en cours sur la borne.");
                return;
            }
            lock (_gate)
            {
                // Rechecked under the lock after maintenance was granted: if the head changed
                // meanwhile, maintenance is released and the loop starts over.
                if (_pending.Count == 0 || _pending.Peek()["id"]?.GetValue<long>() != id) { _host.EndMaintenance(); continue; }
                _pending.Dequeue();
            }
            MarkDone(id);   // même en cas de crash, l'ordre ne repart pas au démarrage suivant
            // When true, maintenance is not released, because the application is going down.
            var restarting = false;
            try
            {
                switch (type)
                {
                    case "installer_evenement":
                        // Any failure throws and is acknowledged as an error below; the order
                        // stays marked as handled.
                        var name = InstallPack(cfg, order);
                        Ack(id, "ok", $"Événement « {name} » installé.");
                        break;
                    case "redemarrer_logiciel":
                        Ack(id, "ok", "Redémarrage du logiciel.");
                        // The acknowledgement is only in memory, so it is pushed with an immediate
                        // heartbeat before the restart.
                        FlushAcks(cfg);
                        restarting = true;
                        _host.RestartApp();
                        return;
                    case "installer_maj":
                        // Not null here: a null update took the refusal path above.
                        Updates.Updater.StartInstall(update!.Version, "demandée depuis le tableau de bord");
                        Ack(id, "ok", "Installation de la version " + update.Version + " : la borne redémarre.");
                        FlushAcks(cfg); restarting = true; _host.QuitForUpdate();
                        return;
                    case "revenir_version":
                        // Without a kept previous version, the exception ends in an error
                        // acknowledgement.
                        var previous = Updates.Updater.PreviousVersion ?? throw new InvalidOperationException("Aucune version précédente gardée sur cette borne.");
                        Updates.Updater.StartRollback("demandé depuis le tableau de bord");
                        Ack(id, "ok", "Retour à la version " + previous + " : la borne redémarre.");
                        FlushAcks(cfg); restarting = true; _host.QuitForUpdate();
                        return;
                    case "redemarrer_pc":
                        Ack(id, "ok", "Redémarrage de l'ordinateur.");
                        FlushAcks(cfg);
                        restarting = true;
                        _host.RebootPc();
                        return;
                    default:
                        // Unknown types are acknowledged as errors but still count as handled, so
                        // they are not retried.
                        Ack(id, "erreur", $"Ordre inconnu « {type} » (mettez à jour le logiciel de la borne).");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reset so that maintenance is released if a restart call itself throws.
                restarting = false;
                Log.Error($"Ordre {type} n° {id} impossible", ex);
                Ack(id, "erreur", ex.Message);
            }
            finally
            {
                if (!restarting) _host.EndMaintenance();
            }
        }
    }

    private string InstallPack(DistanceConfig cfg, JsonObject order)
    {
        var id = order["id"]!.GetValue<long>();
        // Lowercased to match the lowercase hex digest computed after the download.
        var sha = (order["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant();
        var declared = order["taille"]?.GetValue<long>() ?? 0;
        // A declared size above 200 MiB is refused before any download.
        if (declared > MaxPackBytes) throw new InvalidDataException("Pack trop volumineux.");
        // Le plafond est connu avant de lire le flux, et on borne aussi pendant l'écriture :
        // la taille annoncée n'est jamais de confiance.
        var maxRead = declared > 0 ? declared : MaxPackBytes;
        // The temp file is named after the order id and deleted in the finally block, whether
        // installation succeeds or fails.
        var temp = Path.Combine(Path.GetTempPath(), $"boite-pack-{id}.zip");
        try
        {
            // Signed GET with an empty body; the pack is checked by its SHA-256 digest below, not
            // by a response signature.
            using (var request = Signed(cfg, HttpMethod.Get, $"api/pack.php?ordre={id}", "", out _))
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
            {
                // Reads headers first so the body can be streamed and counted instead of buffered
                // whole.
                using var response = _http.Send(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Téléchargement du pack refusé ({(int)response.StatusCode}).");
                // A Content-Length above the limit is refused before reading the body.
                if (response.Content.Headers.ContentLength is { } length && length > maxRead)
                    throw new InvalidDataException("Pack plus gros qu'annoncé, téléchargement refusé.");
                using var net = response.Content.ReadAsStream(cts.Token);
                using var file = File.Create(temp);
                var buf = new byte[81920]; long total = 0; int n;
                // The 10-minute token also bounds each body read, so a stalled download ends.
                while ((n = net.ReadAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult()) > 0)
                {
                    // Counting stops the copy as soon as the limit is passed; with 1000 bytes
                    // declared, the read that reaches 1001 throws.
                    total += n;
                    if (total > maxRead) throw new InvalidDataException("Pack plus gros qu'annoncé, téléchargement refusé.");
                    file.Write(buf, 0, n);
                }
            }
            string digest;
            // Digest of the file as written, as lowercase hex.
            using (var f = File.OpenRead(temp)) digest = Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
            // The expected digest must be exactly 64 characters; the comparison takes the same
            // time wherever the strings differ.
            if (sha.Length != 64 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(sha)))
                throw new InvalidDataException("Pack corrompu (empreinte différente), installation annulée.");
            // The host installs from the temporary file and returns the event name used in the
            // acknowledgement.
            return _host.InstallEvent(temp);
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    // ------------------------------------------------------------------ HTTP

    private string Send(DistanceConfig cfg, HttpMethod method, string path, string body, int timeoutSeconds = 30)
    {
        // Waiting for the channel uses the same number of seconds as the request timeout; a busy
        // channel gives a TimeoutException.
        if (!Monitor.TryEnter(_sendLock, TimeSpan.FromSeconds(timeoutSeconds))) throw new TimeoutException("Tableau de bord occupé.");
        try { return SendLocked(cfg, method, path, body, timeoutSeconds); }
        finally { Monitor.Exit(_sendLock); }
    }

    /// <summary>Une seule requête à la fois sur le canal principal ; les tickets ont leur propre canal.</summary>
    private readonly object _sendLock = new();

    /// <summary>
    /// At most two attempts; the second happens only after a successful clock correction.
    /// </summary>
    private string SendLocked(DistanceConfig cfg, HttpMethod method, string path, string body, int timeoutSeconds, bool ticketChannel = false)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt gets a new signature and timestamp, so a retry is not refused as a
            // replay.
            using var request = Signed(cfg, method, path, body, out var ts, ticketChannel);
            // The timeout covers the whole request, because the client itself has no timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var response = _http.Send(request, cts.Token);
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Une borne reste pilotable même si le tableau de bord renvoie directement des erreurs PHP/HTML.
            var node = VerifyResponse(cfg, response, text, ts);
            // A null node means the reply is unsigned, wrongly signed, not JSON or tied to another
            // request.
            if (node is null)
            {
                string? erreur = null;
                // The unverified body is read only to build the error message.
                try { erreur = JsonNode.Parse(text)?["erreur"]?.GetValue<string>(); } catch { }
                // A success status without a valid signature is treated as forged rather than as a
                // server error.
                if (response.IsSuccessStatusCode) throw new InvalidDataException("Réponse non signée ou falsifiée : ignorée.");
                throw new InvalidOperationException("Tableau de bord : " + (erreur ?? "erreur " + (int)response.StatusCode));
            }
            // A verified reply without "ok": true is a refusal; only a clock refusal on the first
            // attempt is retried.
            if (node["ok"]?.GetValue<bool>() != true)
            {
                // Horloge de la borne fausse : le Worker l'explique clairement, on se recale une fois et on réessaie.
                if (attempt == 0 && (node["horloge"]?.GetValue<bool>() ?? false) && FixClock(node["heure"]?.GetValue<long>() ?? 0)) continue;
                // The dashboard's "erreur" text, or "refus", becomes the exception message shown
                // in LastError.
                throw new InvalidOperationException("Tableau de bord : " + (node["erreur"]?.GetValue<string>() ?? "refus"));
            }
            // Returns the raw text; callers parse it again.
            return text;
        }
        throw new InvalidOperationException("Horloge de la borne impossible à synchroniser.");
    }

    private static JsonNode? VerifyResponse(DistanceConfig cfg, HttpResponseMessage response, string text, long requestTs)
    {
        // Both headers are needed: the server's timestamp and its signature.
        var ts = response.Headers.TryGetValues("X-Horodatage", out var tv) ? tv.FirstOrDefault() ?? "" : "";
        var sig = response.Headers.TryGetValues("X-Signature", out var sv) ? sv.FirstOrDefault() ?? "" : "";
        // The timestamp must be plain digits (no sign or spaces) and the signature exactly 64
        // characters.
        if (ts.Length == 0 || sig.Length != 64 || !long.TryParse(ts, NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;
        // Response signature covers the server timestamp, a newline and the exact body text, with
        // the same key as requests.
        var expected = Hmac(cfg, ts + "\n" + text);
        // The header's case does not matter; the comparison is lowercase on both sides.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(sig.ToLowerInvariant()))) return null;
        try {
            var node = JsonNode.Parse(text);
            // The body must echo this request's timestamp in "requete", so a reply recorded for an
            // earlier request is rejected.
            return node?["requete"]?.GetValue<long>() == requestTs ? node : null;
        } catch { return null; }
    }

    /// <summary>
    /// Separate from _sendLock so a ticket check does not wait behind a heartbeat.
    /// </summary>
    private readonly object _ticketLock = new();

    /// <summary>Vérifie un ticket en direct auprès du tableau de bord, sur un canal dédié au délai court
    /// pour ne jamais bloquer la séance. Retourne null si le tableau de bord est injoignable ou si l'appel
    /// a expiré : l'appelant se rabat alors sur la copie locale.</summary>
    public OnlineTicketResult? CheckTicketOnline(string code)
    {
        // Uses the same conditions as the loop, plus a link that is currently up.
        var cfg = App.Config.Distance;
        // While offline, no request is tried and the caller uses the local copy at once.
        if (!cfg.Actif || !cfg.Paired || !IsAllowedUrl(cfg.BaseUrl()) || !Online) return null;
        try
        {
            // Only the ticket code is sent.
            var body = new JsonObject { ["code"] = code }.ToJsonString();
            // Un seul envoi à la fois sur le canal dédié.
            if (!Monitor.TryEnter(_ticketLock, TimeSpan.FromSeconds(6))) return null;
            string reply;
            // Six seconds bound both the wait for the channel and the request itself.
            try { reply = SendLocked(cfg, HttpMethod.Post, "api/ticket-borne.php", body, 6, ticketChannel: true); }
            finally { Monitor.Exit(_ticketLock); }
            // The reply text was already verified by SendLocked.
            var node = JsonNode.Parse(reply);
            if (node is null) return null;
            // A missing "resultat" gives "inconnu"; the other fields stay null when absent.
            return new OnlineTicketResult(
                node["resultat"]?.GetValue<string>() ?? "inconnu",
                node["type"]?.GetValue<string>(),
                node["utilise"]?.GetValue<long?>(),
                node["du"]?.GetValue<long?>(),
                node["au"]?.GetValue<long?>());
        }
        catch (Exception ex)
        {
            // Every failure is logged and turned into null, the same signal as an unreachable
            // dashboard.
            Log.Warn("Vérification du ticket en direct impossible, copie locale utilisée : " + ex.Message);
            return null;
        }
    }

    /// <summary>Signature = HMAC-SHA256(clé, horodatage + "\n" + METHODE +"\n"+ chemin + "\n" + corps).
    /// L'horodatage est alloué sous verrou ; le canal des tickets a son propre compteur.</summary>
    private HttpRequestMessage Signed(DistanceConfig cfg, HttpMethod method, string path, string body, out long ts, bool ticketChannel = false)
    {
        // Both the loop thread and ticket checks sign requests, so timestamps are taken under the
        // lock.
        lock (_gate)
        {
            if (ticketChannel)
            {
                // Kept above the previous ticket timestamp: if Now() is 1000 and the last was
                // 1000, this request uses 1001.
                ts = Math.Max(Now(), _state.DernierEnvoiTicket + 1);
                _state.DernierEnvoiTicket = ts;
            }
            else
            {
                ts = Math.Max(Now(), _state.DernierEnvoi + 1);  // jamais deux fois le même horodatage
                _state.DernierEnvoi = ts;
            }
        }
        // Invariant culture keeps the timestamp as plain digits for the signature.
        var tsText = ts.ToString(CultureInfo.InvariantCulture);
        var req = new HttpRequestMessage(method, cfg.BaseUrl() + path);
        // Only POST carries a body; GET requests sign an empty body.
        if (method == HttpMethod.Post) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Add("X-Borne-Id", cfg.BorneId);
        req.Headers.Add("X-Horodatage", tsText);
        // The signed path is the relative one, query string included, as given by the caller.
        req.Headers.Add("X-Signature", Hmac(cfg, tsText + "\n" + method.Method.ToUpperInvariant() + "\n" + path + "\n" + body));
        return req;
    }

    /// <summary>
    /// Returns lowercase hex, the form both the signature headers and the comparisons use.
    /// </summary>
    private static string Hmac(DistanceConfig cfg, string message)
    {
        // The stored key is unprotected on each call; it is never kept in a field.
        var key = Encoding.UTF8.GetBytes(Secret.UnprotectString(cfg.Cle));
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }

    // ------------------------------------------------------------------ horloge

    public long ServerNowSeconds() => Now() / 1000;

    /// <summary>
    /// Local UTC milliseconds plus the offset learned from the dashboard; all signing timestamps
    /// come from here.
    /// </summary>
    private long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _state.DecalageMs;

    private bool FixClock(long serverMs)
    {
        // A missing or zero server time gives no correction, so SendLocked does not retry.
        if (serverMs <= 0) return false;
        // Offset of the server clock from the local one; a server 5 s ahead gives 5000.
        var delta = serverMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Offsets over 400 days are treated as nonsense and ignored.
        if (Math.Abs(delta) > TimeSpan.FromDays(400).TotalMilliseconds) return false;  // heure du tableau de bord absurde
        // Within 2 s of the current offset, nothing changes and false stops the retry.
        if (Math.Abs(delta - _state.DecalageMs) < 2000) return false;                  // déjà recalée
        _state.DecalageMs = delta;
        // Timestamps already taken past the corrected clock would sign the retry too far ahead.
        lock (_gate) { _state.DernierEnvoi = Math.Min(_state.DernierEnvoi, Now()); _state.DernierEnvoiTicket = Math.Min(_state.DernierEnvoiTicket, Now()); }
        // Saved so the offset applies from the start after a restart.
        SaveState();
        Log.Warn($"Horloge du PC décalée de {delta / 1000} s par rapport au tableau de bord : correction appliquée.");
        return true;
    }

    /// <summary>Aligne le registre local des tickets sur ce que le tableau de bord vient de renvoyer.</summary>
    private static void ApplyTickets(JsonNode? node)
    {
        // A reply without a ticket object leaves the register as it is.
        if (node is not JsonObject obj) return;
        try
        {
            // A missing or non-positive site means the kiosk no longer has one.
            var lieu = obj["lieu"]?.GetValue<int>() ?? 0;
            if (lieu <= 0)
            {
                // Plus de lieu attribué côté tableau de bord : on oublie l'état distant connu.
                if (Tickets.RemoteState().Lieu != 0) Tickets.ForgetRemote();
                return;
            }
            if (obj["signales"] is JsonArray reported)
                Tickets.ClearReports(reported.Select(d => d?.GetValue<string>() ?? "").Where(c => c.Length > 0));
            var entries = new List<(string Digest, Tickets.RemoteTicket Ticket)>();
            if (obj["liste"] is JsonArray arr)
                foreach (var item in arr.OfType<JsonObject>())
                {
                    // Entries are keyed by their digest as sent; an empty one is kept as is.
                    var digest = item["empreinte"]?.GetValue<string>() ?? "";
                    // Any type other than "ia" counts as "photo"; a missing status counts as valid
                    // and missing bounds as zero.
                    entries.Add((digest, new Tickets.RemoteTicket
                    {
                        Type = item["type"]?.GetValue<string>() == "ia" ? "ia" : "photo",
                        Statut = item["statut"]?.GetValue<string>() ?? "valide",
                        Du = item["du"]?.GetValue<long>() ?? 0, Au = item["au"]?.GetValue<long>() ?? 0,
                    }));
                }
            // Passes the reset flag, the register version and the salt along with the entries.
            Tickets.ApplyRemote(lieu, obj["reinitialiser"]?.GetValue<bool>() ?? false,
                obj["version"]?.GetValue<long>() ?? 0, obj["sel"]?.GetValue<string>() ?? "", entries);
        }
        catch (Exception ex) { Log.Warn("Synchronisation des tickets impossible : " + ex.Message); }
    }

    // ------------------------------------------------------------------ ordres

    private void Ack(long id, string statut, string message)
    {
        // Queued until a heartbeat sends it; the id, status and message are the fields the
        // dashboard reads.
        lock (_gate) _acks.Add(new JsonObject { ["id"] = id, ["statut"] = statut, ["message"] = message });
        // Wakes the loop so the acknowledgement leaves without waiting a full interval.
        _wake.Set();
    }

    /// <summary>
    /// Runs a heartbeat right away; the restart goes ahead even if it fails.
    /// </summary>
    private void FlushAcks(DistanceConfig cfg)
    {
        try { Heartbeat(cfg); } catch (Exception ex) { Log.Warn("Accusé avant redémarrage non envoyé : " + ex.Message); }
    }

    /// <summary>
    /// Saved immediately, so the id stays handled even if the order then crashes the application.
    /// </summary>
    private void MarkDone(long id)
    {
        _state.OrdresTraites.Add(id);
        // Keeps the 200 most recent ids; adding the 201st drops the oldest.
        if (_state.OrdresTraites.Count > 200) _state.OrdresTraites.RemoveRange(0, _state.OrdresTraites.Count - 200);
        SaveState();
    }

    /// <summary>
    /// Returns null when previews are off or the host fails to make one.
    /// </summary>
    private byte[]? SafePreview()
    {
        try { return App.Config.Distance.EnvoyerApercu ? _host.NewPreview() : null; }
        catch (Exception ex) { Log.Warn("Aperçu non envoyé : " + ex.Message); return null; }
    }

    private void SaveState()
    {
        // Errors are logged, not thrown, so a failed save never stops the agent.
        try { Json.Save(StateFile, _state); } catch (Exception ex) { Log.Error("Enregistrement de distance.json impossible", ex); }
    }

    /// <summary>
    /// LastError is updated on every call, but the event and log fire only on an actual change.
    /// </summary>
    private void SetOnline(bool online, string error)
    {
        // Computed before the properties are overwritten.
        var changed = Online != online || LastError != error;
        Online = online;
        LastError = error;
        if (online) LastContact = DateTime.Now;
        if (!changed) return;
        // Going offline with an empty error is not logged.
        if (online) Log.Info("Tableau de bord des bornes : connecté.");
        else if (error.Length > 0) Log.Warn("Tableau de bord des bornes injoignable : " + error);
        StatusChanged?.Invoke();
    }

    public void ResetState()
    {
        // Clears the state, queue, acknowledgements and waiting flags together, under the lock.
        lock (_gate) { _state = new RemoteState(); _pending.Clear(); _acks.Clear(); _waitingNotified.Clear(); }
        // The empty state is written to disk so handled ids and the clock offset are gone after a
        // restart too.
        SaveState();
        // Triggers an immediate loop turn.
        Kick();
    }

    /// <summary>
    /// Stops the loop, waits at most two seconds for it, then disposes the client.
    /// </summary>
    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        _thread.Join(2000);
        _http.Dispose();
    }

    /// <summary>
    /// Persisted in distance.json and restored in the constructor.
    /// </summary>
    private sealed class RemoteState
    {
        /// <summary>
        /// Highest settings version already applied.
        /// </summary>
        public int VersionReglages { get; set; }
        /// <summary>
        /// Milliseconds added to the local clock by Now().
        /// </summary>
        public long DecalageMs { get; set; }
        /// <summary>
        /// Last timestamp used on the main channel; the next one must be higher.
        /// </summary>
        public long DernierEnvoi { get; set; }
        /// <summary>
        /// Last timestamp used on the ticket channel, counted separately.
        /// </summary>
        public long DernierEnvoiTicket { get; set; }
        /// <summary>
        /// Recent handled order ids, oldest first, capped at 200 by MarkDone.
        /// </summary>
        public List<long> OrdresTraites { get; set; } = new();
    }
}
