using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// Flux local de la cabine vers le comptoir de la salle (liaison comptoir v2) : le comptoir vient
/// CHERCHER les nouvelles photos, on ne pousse rien vers son réseau. La borne reste ainsi joignable
/// sans point d'accès WiFi ni paramétrage réseau sur le comptoir.
/// <para>
/// Très étroit : une API lecture seule (en-tête d'appairage obligatoire, comparé en temps constant),
/// aucune page, aucun contournement d'authentification. Le port est propre à la borne (fixe par
/// défaut) : deux salles proches ont ainsi chacune leur propre flux.
/// </para>
/// </summary>
public sealed partial class ComptoirFeed : IDisposable
{
    // Port de découverte de la borne — commun à toutes les bornes : le comptoir peut trouver la
    // borne (et son port de flux propre).
    public const int DiscoveryPort = 8091;
    /// <summary>
    /// A datagram is answered only when its UTF-8 text, trimmed, equals this string exactly;
    /// anything else is dropped without reply.
    /// </summary>
    private const string DiscoveryQuestion = "WELLARIO-COMPTOIR?";
    /// <summary>
    /// Thirty-two symbols without 0, O, 1 or I, so eight picks give 32^8 (about 1.1 trillion)
    /// possible codes.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Caps concurrent HTTP handlers at eight; AcceptLoop takes a slot without waiting and Handle's
    /// task releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(8);
    private TcpListener? _listener;
    private UdpClient? _discovery;
    private CancellationTokenSource? _cts;
    private string _code = "";
    private static readonly object EventGate = new();
    /// <summary>
    /// The event fields are static and guarded by EventGate, so every ComptoirFeed instance serves
    /// the same current event.
    /// </summary>
    private static string _eventId = "";
    private static string _eventName = "";
    private static string? _eventFolder;

    public int Port { get; private set; }
    public bool Running => _listener != null;
    public DateTime? LastContact { get; private set; }
    public int FilesServed { get; private set; }

    public static void SetEvent(string folder, EventConfig ev)
    {
        lock (EventGate)
        {
            _eventFolder = folder;
            _eventId = ev.Id;
            _eventName = ev.Nom;
        }
    }

    /// <summary>Nouveau code d'appairage : 8 caractères sans ambiguïté (0/O, 1/I).</summary>
    public static string NewCode()
    {
        Span<char> chars = stackalloc char[8];
        // RandomNumberGenerator gives uniform, unpredictable indexes, as a pairing code needs.
        for (var i = 0; i < chars.Length; i++) chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        // Shown as two groups of four, e.g. "K7QM-3XRA"; NormalizeCode drops the dash before
        // comparing.
        return new string(chars[..4]) + "-" + new string(chars[4..]);
    }

    /// <summary>Le code est saisi avec ou sans tiret, en casse variable : on compare sous une forme canonique.</summary>
    public static string NormalizeCode(string code) =>
        new((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Démarre/arrête suivant la config : appelé au boot et à chaque enregistrement des réglages.</summary>
    public void Apply(ComptoirLienConfig cfg)
    {
        // The stored code is protected, so it is unprotected and then canonicalised the same way
        // as the code the counter sends.
        var code = NormalizeCode(Secret.UnprotectString(cfg.Code));
        // Below six canonical characters the feed is not started at all, which also covers an
        // empty or unreadable stored code.
        if (!cfg.Actif || code.Length < 6)
        {
            Stop();
            return;
        }
        // Ports below 1024 are raised to 1024, so a port of 0 or 80 ends up on 1024.
        var port = Math.Clamp(cfg.Port, 1024, 65535);
        // Saving the settings without changing port or code leaves the running listener and its
        // open connections alone.
        if (Running && Port == port && code == _code) return;
        // Stop comes before restart so the old listener frees the port before the new one binds
        // it.
        Stop();
        _code = code;
        try
        {
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            Port = port;
            _ = AcceptLoop(_listener, _cts.Token);
            Log.Info($"Liaison comptoir active : http://{LocalShareServer.DetectLocalAddress()}:{port}/");
        }
        catch (Exception ex)
        {
            Log.Error($"Liaison comptoir impossible sur le port {port}", ex);
            _listener = null;
            // Discovery is started only after the listener succeeds, so the UDP reply never
            // advertises a port with nothing behind it.
            return; // pas de flux : inutile d'annoncer une borne que le comptoir ne pourra pas joindre
        }

        try
        {
            _discovery = new UdpClient();
            // ReuseAddress is set before Bind so the shared discovery port can still be bound when
            // another socket holds it.
            _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            _ = DiscoveryLoop(_discovery, _cts.Token);
        }
        catch (Exception ex)
        {
            // A discovery failure leaves the TCP feed running; only automatic finding by the
            // counter is lost.
            Log.Error("Découverte automatique du comptoir impossible", ex);
            _discovery?.Dispose();
            _discovery = null;
        }
    }

    public void Stop()
    {
        // Cancelling first ends both loops, which then exit through the cancellation or dispose
        // catches.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        try { _discovery?.Dispose(); } catch { }
        // Running depends only on _listener, so clearing it here marks the feed as stopped.
        _listener = null;
        _discovery = null;
    }

    /// <summary>Répond aux requêtes UDP de découverte : le comptoir n'a besoin que du code d'appairage.</summary>
    private async Task DiscoveryLoop(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var r = await udp.ReceiveAsync(ct);
                // The reply carries no code and no file; it gives only enough for the counter to
                // reach the HTTP port.
                if (Encoding.UTF8.GetString(r.Buffer).Trim() != DiscoveryQuestion) continue;
                string nameLive;
                lock (EventGate) nameLive = _eventName;
                var payload = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    service = "wellario-cabine",
                    borne = App.Config.NomBorne,
                    port = Port,
                    seance = nameLive,
                    version = App.Version
                }, Json.Options);
                await udp.SendAsync(payload, r.RemoteEndPoint, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { /* datagramme invalide : on ignore */ }
        }
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // A socket error on one connection skips it; any other failure, including Stop or
            // cancellation, ends the loop for good.
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (SocketException) when (!ct.IsCancellationRequested) { continue; }
            catch { break; }
            // Anti-empilement : au-delà de huit connexions en cours on ferme tout de suite.
            if (!_slots.Wait(0)) { client.Dispose(); continue; }
            // Each connection runs on its own task so a slow client does not hold up accepting the
            // next one.
            _ = Task.Run(async () =>
            {
                try { await Handle(client); }
                finally { _slots.Release(); }
            });
        }
    }

    /// <summary>
    /// Only a fixed subfolder and a plain .jpg name of at most 80 safe characters match, so no
    /// slash or ".." can leave the event folder.
    /// </summary>
    [GeneratedRegex(@"^/api/comptoir/f/(montages|originaux)/([A-Za-z0-9_\-]{1,80}\.jpg)$")]
    private static partial Regex FileRoute();

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                // Temps LIMITÉ pour recevoir l'en-tête uniquement : l'appairage se vérifie AVANT d'allouer
                // ou d'attendre quoi que ce soit. Une connexion muette — ou une demande seulement
                // « préparée » par un scanner — ne doit pas s'approprier un slot indéfiniment.
                using var headerTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // The five-minute limit covers the whole response, including large originals, once
                // the header has arrived within its ten seconds.
                using var total = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                var header = await ReadHeader(stream, headerTimeout.Token);
                // A null header means the client closed early or sent 8 KB without a blank line;
                // the connection is dropped with no reply.
                if (header is null) return;
                var ct = total.Token;
                var lines = header.Split("\r\n");
                var requestLine = lines[0].Split(' ');
                // Only GET is accepted; a request line with no path is rejected the same way.
                if (requestLine.Length < 2 || requestLine[0] != "GET")
                {
                    await RespondJson(stream, 405, new { error = "Méthode non autorisée" }, ct);
                    return;
                }

                // Appairage obligatoire côté comptoir. En cas d'échec : une courte pause anti force brute.
                var supplied = Array.Find(lines, l => l.StartsWith("X-Cle:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();
                if (!CodeMatches(supplied))
                {
                    // The 400 ms pause before each 401 slows guessing: with eight slots, at most
                    // about 20 tries per second.
                    await Task.Delay(400, ct);
                    await RespondJson(stream, 401, new { error = "Code d'appairage incorrect" }, ct);
                    return;
                }
                LastContact = DateTime.Now;

                var path = requestLine[1];
                string? folderLive;
                string idLive, nameLive;
                // All three event fields are copied under the lock so one response never mixes two
                // events after SetEvent.
                lock (EventGate) { folderLive = _eventFolder; idLive = _eventId; nameLive = _eventName; }
                if (path.Split('?')[0] == "/api/comptoir/info")
                {
                    await RespondJson(stream, 200, new
                    {
                        service = "wellario-cabine",
                        borne = App.Config.NomBorne,
                        version = App.Version,
                        seance = new { id = idLive, name = nameLive, folder = folderLive is null ? null : Path.GetFileName(folderLive) }
                    }, ct);
                    return;
                }
                if (path.Split('?')[0] == "/api/comptoir/seances")
                {
                    var max = 300;
                    // At most four digits are read, so the number always fits in an int; the clamp
                    // then keeps it between 1 and 2000.
                    var qm = Regex.Match(path, @"[?&]max=(\d{1,4})");
                    if (qm.Success) max = Math.Clamp(int.Parse(qm.Groups[1].Value), 1, 2000);
                    await RespondJson(stream, 200, new
                    {
                        seance = new { id = idLive, name = nameLive, folder = folderLive is null ? null : Path.GetFileName(folderLive) },
                        files = folderLive is not null ? ListSessions(folderLive, max) : Array.Empty<object>()
                    }, ct);
                    return;
                }
                // The query string is cut off before matching, so "?x" after a file name does not
                // cause a 404.
                var m = FileRoute().Match(path.Split('?')[0]);
                if (m.Success && folderLive is not null)
                {
                    var file = Path.Combine(folderLive, m.Groups[1].Value, m.Groups[2].Value);
                    if (File.Exists(file))
                    {
                        await SendFile(stream, file, ct);
                        // FilesServed is incremented without a lock while handlers run in
                        // parallel, so the count is approximate.
                        FilesServed++;
                        return;
                    }
                }
                await RespondJson(stream, 404, new { error = "Introuvable" }, ct);
            }
            catch { /* une lecture interrompue n'affecte que ce client */ }
        }
    }

    private bool CodeMatches(string? given)
    {
        // Comparaison en temps constant : un code canonicalisé, encodé en UTF-8.
        var a = Encoding.UTF8.GetBytes(NormalizeCode(given ?? ""));
        var b = Encoding.UTF8.GetBytes(_code);
        // Checking the lengths first is required, since FixedTimeEquals returns false on different
        // lengths; this reveals only the length. An empty stored code never matches.
        return a.Length == b.Length && b.Length > 0 && CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static object[] ListSessions(string folder, int max)
    {
        var montages = new DirectoryInfo(Path.Combine(folder, "montages"));
        var originalsDir = Path.Combine(folder, "originaux");
        if (!montages.Exists) return Array.Empty<object>();
        // PHOTO STABLE UNIQUEMENT : ni montage en cours d'écriture, ni sa version _impression.jpg
        // (on ne transfère jamais de l'impression).
        var stable = DateTime.UtcNow.AddSeconds(-3);
        return montages.GetFiles("*.jpg")
            .Where(f => !f.Name.EndsWith("_impression.jpg", StringComparison.OrdinalIgnoreCase) && f.LastWriteTimeUtc < stable)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(max)
            .Select(f =>
            {
                var session = Path.GetFileNameWithoutExtension(f.Name);
                // Originaux de cette séance : nommés SESSION_*.jpg.
                var origs = Directory.Exists(originalsDir)
                    ? Directory.GetFiles(originalsDir, session + "_*.jpg").Select(o => new FileInfo(o))
                        .Where(o => o.LastWriteTimeUtc < stable)   // original encore en écriture : attendra
                        .OrderBy(o => o.Name, StringComparer.Ordinal)
                        .Select(o => (object)new { name = o.Name, size = o.Length }).ToArray()
                    : Array.Empty<object>();
                return (object)new
                {
                    session,
                    date = f.LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    montage = new { name = f.Name, size = f.Length },
                    originals = origs
                };
            })
            .ToArray();
    }

    private static async Task<string?> ReadHeader(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct);
            // Zero bytes read means the peer closed before finishing the header.
            if (read == 0) return null;
            total += read;
            // The whole buffer is decoded again after each read, which is at most 8 KB per pass.
            var text = Encoding.ASCII.GetString(buffer, 0, total);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    private static async Task RespondJson(NetworkStream stream, int code, object body, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json.Options);
        var status = code switch { 200 => "OK", 401 => "Unauthorized", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var head = $"HTTP/1.1 {code} {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(bytes, ct);
    }

    private static async Task SendFile(NetworkStream stream, string path, CancellationToken ct)
    {
        // FileShare.ReadWrite : on peut lire un fichier que la borne est en train d'écrire.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Content-Length is taken when the file is opened; a file that grows afterwards can send
        // more bytes than were announced.
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nContent-Length: {fs.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await fs.CopyToAsync(stream, 65536, ct);
    }

    public void Dispose() => Stop();
}
