/*
 * Serves shared photos and videos over plain HTTP on the kiosk's local network. Register maps a
 * token to a list of existing file paths and saves it as one JSON file per token, which the
 * constructor reloads at startup and Cleanup removes by age. Start opens a listener on all
 * interfaces and runs AcceptLoop, which passes each connection to Handle, with at most 32
 * connections handled at once. Handle reads a size-limited header and sends /p/{token} to a
 * generated HTML page and /m/{token}/{index} to SendFile, which supports one byte range; any other
 * path gets a 404. Link builds the page URL for a guest, but only while the listener runs and a
 * local address is known.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Concurrent;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// Serveur HTTP minimal exécuté sur la borne. Il reste volontairement borné :
/// longueur d'en-tête contrôlée, en-tête Range seulement, timeout de lecture,
/// chemins re-résolus depuis l'index du jeton, sans suivi de répertoire.
/// </summary>
public sealed partial class LocalShareServer : IDisposable
{
    static string IndexFolder => Path.Combine(Paths.Root, "partages");
    /// <summary>
    /// Maps each token to its file paths. Request handlers read it from thread-pool tasks while
    /// Register and Cleanup write to it. Each list is replaced as a whole and never changed in
    /// place.
    /// </summary>
    readonly ConcurrentDictionary<string, List<string>> _shares = new();
    /// <summary>
    /// Allows 32 handlers at a time. AcceptLoop only tries to take a slot and does not wait for
    /// one.
    /// </summary>
    readonly SemaphoreSlim _slots = new(32);
    TcpListener? _listener;
    CancellationTokenSource? _cts;

    /// <summary>
    /// Reloads every saved share so links stay valid after a restart. The token is the JSON file
    /// name without its extension.
    /// </summary>
    public LocalShareServer()
    {
        Directory.CreateDirectory(IndexFolder);
        foreach (var file in Directory.GetFiles(IndexFolder, "*.json"))
        {
            try
            {
                _shares[Path.GetFileNameWithoutExtension(file)] = Json.Load<List<string>>(file);
            }
            catch
            {
                // Entrée d'index corrompue : ignorée, ne bloque pas le démarrage.
            }
        }
    }

    /// <summary>
    /// Keeps only files that exist at this moment, and their order sets the /m/ index used by
    /// BuildPage. A second call with the same token replaces the share. If saving fails, the share
    /// still works until the next restart.
    /// </summary>
    public void Register(string token, IEnumerable<string> files)
    {
        var list = files.Where(File.Exists).ToList();
        _shares[token] = list;
        try
        {
            Json.Save(Path.Combine(IndexFolder, token + ".json"), list);
        }
        catch (Exception ex)
        {
            Log.Error("Index de partage local", ex);
        }
    }

    /// <summary>
    /// Age is measured from the index file's last write time, which Register sets. With days = 90,
    /// any index written more than 90 days ago is deleted and its token is removed. A token whose
    /// save failed has no file here and stays in memory.
    /// </summary>
    public void Cleanup(int days)
    {
        foreach (var file in Directory.GetFiles(IndexFolder, "*.json"))
            if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
            {
                _shares.TryRemove(Path.GetFileNameWithoutExtension(file), out _);
                try { File.Delete(file); }
                catch { /* sans gravité */ }
            }
    }

    public int Port { get; private set; }
    /// <summary>
    /// Start sets the listener back to null when it fails, so Running reflects a listener that
    /// really started.
    /// </summary>
    public bool Running => _listener is not null;
    public string? Address { get; private set; }

    /// <summary>
    /// Calling again with the same port while running does nothing. Any other call stops the
    /// current listener first. Port is set only after the listener starts. If startup fails,
    /// Running is false and Link returns null.
    /// </summary>
    public void Start(int port)
    {
        if (Running && Port == port) return;
        Stop();
        try
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            Port = port;
            Address = DetectLocalAddress();
            _cts = new CancellationTokenSource();
            _ = AcceptLoop(_listener, _cts!.Token);
            Log.Info($"Partage Wi-Fi local actif : http://{Address}:{port}/");
        }
        catch (Exception ex)
        {
            Log.Error($"Serveur Wi-Fi local impossible sur le port {port}", ex);
            _listener = null;
        }
    }

    /// <summary>
    /// Cancelling the token and stopping the listener makes the pending accept throw, which ends
    /// AcceptLoop. Port and Address keep their last values.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { /* sans gravité */ }
        _listener = null;
    }

    public string? Link(string token)
    {
        Address = DetectLocalAddress() ?? Address;
        return Running && Address is not null ? $"http://{Address}:{Port}/p/{token}" : null;
    }

    /// <summary>
    /// Only interfaces that are up are considered, excluding loopback and tunnel interfaces, with
    /// wireless interfaces first. Only IPv4 addresses are kept, and self-assigned 169.254.x.x
    /// addresses are skipped. The first match is returned; no match or any exception gives null.
    /// </summary>
    public static string? DetectLocalAddress()
    {
        try
        {
            var addresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                         && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .ToList();
            return addresses.FirstOrDefault()?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any accept exception ends the loop, including the one caused by Stop. When all 32 slots are
    /// busy, the new client is closed right away. The finally block returns the slot even if Handle
    /// throws.
    /// </summary>
    async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Borné : aucune connexion ne reste suspendue en attendant un slot.
            if (!_slots.Wait(0)) { client.Dispose(); continue; }
            _ = Task.Run(async () =>
            {
                try { await Handle(client); }
                finally { _slots.Release(); }
            });
        }
    }

    /// <summary>
    /// Tokens must be 12 to 40 letters or digits, and a trailing slash is allowed.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/p/([A-Za-z0-9]{12,40})/?$")]
    private static partial System.Text.RegularExpressions.Regex PageRoute();
    /// <summary>
    /// An index of one or two digits (0 to 99) cannot be negative and cannot overflow int.Parse.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/m/([A-Za-z0-9]{12,40})/(\\d{1,2})$")]
    private static partial System.Text.RegularExpressions.Regex MediaRoute();

    /// <summary>
    /// Uses two time limits: 10 seconds to receive the header and 10 minutes for the whole
    /// response. Any exception ends the request silently, and the using statement always closes the
    /// client.
    /// </summary>
    async Task Handle(TcpClient client)
    {
        using (client)
        try
        {
            var stream = client.GetStream();
            using var headerTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var total = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var ct = total.Token;

            string? header = await ReadHeader(stream, headerTimeout.Token);
            if (header is null) return;
            // The first line is the request line, for example "GET /p/token HTTP/1.1", which
            // splits into method, target and version.
            var lines = header.Split("\r\n");
            var request = lines[0].Split(' ');
            if (request.Length < 2 || (request[0] != "GET" && request[0] != "HEAD"))
            {
                await Respond(stream, 405, "text/plain", "Méthode non autorisée", head: false, ct);
                return;
            }
            // Removes the query string so that the route patterns match the path only.
            string path = request[1].Split('?')[0];
            // Only the first Range line is used. The value after "Range:" is kept, for example
            // "bytes=0-1023".
            string? range = lines.FirstOrDefault(l => l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?.Substring(6).Trim();
            bool head = request[0] == "HEAD";

            var page = PageRoute().Match(path);
            // An unknown token falls through to the 404 page, just like an unknown path.
            if (page.Success && _shares.TryGetValue(page.Groups[1].Value, out var pageFiles))
            {
                await Respond(stream, 200, "text/html; charset=utf-8", BuildPage(page.Groups[1].Value, pageFiles), head, ct);
                return;
            }
            var media = MediaRoute().Match(path);
            if (media.Success && _shares.TryGetValue(media.Groups[1].Value, out var mediaFiles))
            {
                int index = int.Parse(media.Groups[2].Value);
                // The index is checked against the list size, and the file is checked again
                // because it may have been deleted after Register.
                if (index < mediaFiles.Count && File.Exists(mediaFiles[index]))
                {
                    await SendFile(stream, mediaFiles[index], range, head, ct);
                    return;
                }
            }
            await Respond(stream, 404, "text/html; charset=utf-8",
                Html("Introuvable", "<h1>Création introuvable</h1><p>Vérifiez que vous êtes bien connecté au Wi-Fi de la borne, puis scannez à nouveau le QR code.</p>"), head, ct);
        }
        catch { /* connexion coupée : sans gravité */ }
    }

    /// <summary>
    /// Collects at most 8192 bytes and decodes the whole buffer after each read to look for the
    /// blank line. It returns the text before that line. It returns null if the peer closes first
    /// or if 8 KB arrive with no blank line. Any request body after the header is ignored.
    /// </summary>
    static async Task<string?> ReadHeader(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
            if (n == 0) return null;
            total += n;
            string text = Encoding.ASCII.GetString(buffer, 0, total);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters, so accented text gets the right length.
    /// For HEAD, the same headers are sent without the body.
    /// </summary>
    static async Task Respond(NetworkStream stream, int code, string type, string body, bool head, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        string status = code switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var header = $"HTTP/1.1 {code} {status}\r\nContent-Type: {type}\r\nContent-Length: {bytes.Length}\r\n" +
                     "Cache-Control: no-store\r\nX-Robots-Tag: noindex\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
        if (!head) await stream.WriteAsync(bytes, ct);
    }

    /// <summary>
    /// For a 1000-byte file: "bytes=-200" gives 800-999, "bytes=100-" gives 100-999,
    /// "bytes=100-5000" is cut to 100-999, and "bytes=1200-" gets a 416. A Range value that does
    /// not match the pattern gets a full 200 response. An empty file with a range gets a 416
    /// because end is -1.
    /// </summary>
    static async Task SendFile(NetworkStream stream, string path, string? range, bool head, CancellationToken ct)
    {
        long size = new FileInfo(path).Length, start = 0, end = size - 1;
        bool partial = false;
        if (range is not null)
        {
            var m = System.Text.RegularExpressions.Regex.Match(range, @"bytes=(\d*)-(\d*)");
            if (m.Success)
            {
                if (m.Groups[1].Value.Length == 0 && m.Groups[2].Value.Length > 0)
                    start = Math.Max(0, size - long.Parse(m.Groups[2].Value));
                else if (m.Groups[1].Value.Length > 0)
                {
                    start = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value.Length > 0) end = Math.Min(long.Parse(m.Groups[2].Value), size - 1);
                }
                partial = start <= end && start < size;
                if (!partial)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{size}\r\nConnection: close\r\n\r\n"), ct);
                    return;
                }
            }
        }
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Any extension other than .gif or .mp4 is sent as JPEG.
        string type = ext switch { ".gif" => "image/gif", ".mp4" => "video/mp4", _ => "image/jpeg" };
        long length = end - start + 1;
        var headers = new StringBuilder();
        headers.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        headers.Append($"Content-Type: {type}\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\n");
        if (partial) headers.Append($"Content-Range: bytes {start}-{end}/{size}\r\n");
        headers.Append("Cache-Control: private, max-age=3600\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers.ToString()), ct);
        if (head) return;
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Seek(start, SeekOrigin.Begin);
        byte[] buffer = new byte[65536];
        long left = length;
        // Copies in 64 KB blocks and never sends more than the announced length. It stops early if
        // the file turns out shorter.
        while (left > 0)
        {
            int n = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
            if (n <= 0) break;
            await stream.WriteAsync(buffer.AsMemory(0, n), ct);
            left -= n;
        }
    }

    /// <summary>
    /// Shows a preview of the first file only: a video tag for .mp4, an image otherwise. It then
    /// adds one download button per file, whose index matches the /m/ route and the Register order.
    /// The page shows only indexes, never file paths.
    /// </summary>
    static string BuildPage(string token, List<string> files)
    {
        var body = new StringBuilder();
        body.Append("<h1>Votre création</h1><div class=\"media\">");
        var first = files.FirstOrDefault();
        if (first is not null)
        {
            body.Append(first.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                ? $"<video src=\"/m/{token}/0\" autoplay loop muted playsinline controls></video>"
                : $"<img src=\"/m/{token}/0\" alt=\"Votre création\">");
        }
        body.Append("</div>");
        for (int i = 0; i < files.Count; i++)
        {
            string kind = Path.GetExtension(files[i]).ToLowerInvariant() switch { ".gif" => "le GIF", ".mp4" => "la vidéo", _ => "la photo" };
            string suggested = "souvenir" + Path.GetExtension(files[i]).ToLowerInvariant();
            body.Append($"<a class=\"btn{(i == 0 ? " primary" : "")}\" href=\"/m/{token}/{i}\" download=\"{suggested}\">Télécharger {kind}</a>");
        }
        body.Append("<p class=\"muted\">iPhone : appuyez longuement sur l'image puis « Enregistrer dans Photos ». Pensez à vous reconnecter à votre réseau habituel ensuite.</p>");
        return Html("Votre création", body.ToString());
    }

    /// <summary>
    /// Falls back to a fixed label when the configured sender name is blank.
    /// </summary>
    static string Brand => !string.IsNullOrWhiteSpace(App.Config.Partage.ExpediteurNom) ? App.Config.Partage.ExpediteurNom.Trim() : "Vos photos";

    /// <summary>
    /// Title and brand are HTML-encoded, but the body is inserted as it is, so callers must pass
    /// ready-made markup.
    /// </summary>
    static string Html(string title, string body) =>
        "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">" +
        $"<title>{WebUtility.HtmlEncode(title)} – {WebUtility.HtmlEncode(Brand)}</title><style>" +
        "body{margin:0;background:#F7F9F9;color:#1E2B2B;font:16px/1.5 system-ui,-apple-system,'Segoe UI',sans-serif}" +
        "main{max-width:600px;margin:0 auto;padding:18px}.card{background:#fff;border:1px solid #E3EAEA;border-radius:20px;padding:20px}" +
        "h1{font-size:24px;margin:0 0 12px}.brand{font-weight:800;color:#1FB5AE;margin:6px 4px 14px}.media{border-radius:14px;overflow:hidden;background:#eef3f3;margin-bottom:14px}" +
        ".media img,.media video{display:block;width:100%}.btn{display:block;text-align:center;font-weight:800;padding:14px;border-radius:999px;border:2px solid #E3EAEA;color:#1E2B2B;text-decoration:none;margin-bottom:10px}" +
        ".btn.primary{background:#1FB5AE;border-color:#1FB5AE;color:#fff}.muted{color:#6B7C7C;font-size:14px}" +
        "</style></head><body><main>" +
        $"<div class=\"brand\">{WebUtility.HtmlEncode(Brand)}</div><div class=\"card\">{body}</div></main></body></html>";

    public void Dispose() => Stop();
}
