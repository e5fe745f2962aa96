// Stand-in for the licence server (BorneConfig.ServeurLicences): a small HTTP server on 127.0.0.1
// answering the kiosk's POST api/licence-activer.php, licence-verifier.php and licence-liberer.php.
// It holds no key and always refuses, with a message naming the key it was sent.
using System.Net;
using System.Text;
using System.Text.Json;

namespace NorlaZa.Borne.Stubs;

public sealed class LicenceServer : LoopbackHttpStub
{
    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var cle = "";
        try { cle = JsonDocument.Parse(Encoding.UTF8.GetString(ReadBody(request))).RootElement.GetProperty("cle").GetString() ?? ""; }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException) { }
        var (status, answer) = request.Url!.AbsolutePath switch
        {
            "/api/licence-activer.php" => (403, new { ok = false, message = $"Clé « {cle} » inconnue du serveur de licences.", refus = (string?)null }),
            "/api/licence-verifier.php" => (403, new { ok = false, message = $"Clé « {cle} » inconnue du serveur de licences.", refus = (string?)"revoquee" }),
            "/api/licence-liberer.php" => (403, new { ok = false, message = $"Clé « {cle} » non attribuée à ce poste.", refus = (string?)null }),
            _ => (404, new { ok = false, message = "Adresse inconnue.", refus = (string?)null }),
        };
        Reply(response, status, JsonSerializer.Serialize(answer));
    }
}
