// Stand-in for the licence server (BorneConfig.ServeurLicences): a small HTTP server on 127.0.0.1
// answering the kiosk's POST api/licence-activer.php, licence-verifier.php and licence-liberer.php.
// It holds no key and always refuses, with a message naming the key it was sent.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace NorlaZa.Borne.Stubs;

public sealed class LicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LicenceServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var cle = "";
            try { cle = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.GetProperty("cle").GetString() ?? ""; }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException) { }
            var (status, answer) = ctx.Request.Url!.AbsolutePath switch
            {
                "/api/licence-activer.php" => (403, new { ok = false, message = $"Clé « {cle} » inconnue du serveur de licences.", refus = (string?)null }),
                "/api/licence-verifier.php" => (403, new { ok = false, message = $"Clé « {cle} » inconnue du serveur de licences.", refus = (string?)"revoquee" }),
                "/api/licence-liberer.php" => (403, new { ok = false, message = $"Clé « {cle} » non attribuée à ce poste.", refus = (string?)null }),
                _ => (404, new { ok = false, message = "Adresse inconnue.", refus = (string?)null }),
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
