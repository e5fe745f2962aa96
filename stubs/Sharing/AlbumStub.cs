// Stand-in de l'album en ligne de la borne (serveur PHP) : api/ping.php répond « ok », et
// api/upload.php reçoit une création (multipart : fiche « details » + « fichiers[] »), vérifie la
// clé de la borne et range les fichiers reçus dans un dossier, un sous-dossier par jeton.
using System.Net;
using System.Text.Json.Nodes;
using MimeKit;

namespace NorlaZa.Borne.Stubs;

/// <summary>
/// Answers GET api/ping.php with a plain "ok" and accepts multipart POSTs to api/upload.php that
/// carry the Bearer key: the "details" JSON part names a folder after its Jeton, each "fichiers[]"
/// part is decoded into it, and Uploads returns a copy of what was recorded.
/// </summary>
public sealed class AlbumStub : LoopbackHttpStub
{
    public sealed record Upload(JsonNode Details, List<string> Files);

    private readonly string _key;
    private readonly string _folder;
    private readonly List<Upload> _uploads = new();

    public AlbumStub(string key, string folder, int port = 0) : base(port)
    {
        _key = key;
        _folder = folder;
    }

    public List<Upload> Uploads { get { lock (_uploads) return _uploads.ToList(); } }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/api/ping.php") { Reply(response, 200, "ok", "text/plain"); return; }
        if (request.HttpMethod != "POST" || path != "/api/upload.php") { Reply(response, 404, "{\"error\":\"introuvable\"}"); return; }
        if (request.Headers["Authorization"] != "Bearer " + _key) { Reply(response, 401, "{\"error\":\"cle\"}"); return; }

        var form = MimeEntity.Load(ContentType.Parse(request.ContentType ?? ""), new MemoryStream(ReadBody(request))) as Multipart;
        var parts = form?.OfType<MimePart>().ToList() ?? new();
        var detailsPart = parts.FirstOrDefault(p => p.ContentDisposition?.Parameters["name"] == "details");
        if (detailsPart is null) { Reply(response, 400, "{\"error\":\"details\"}"); return; }
        var details = JsonNode.Parse(Decode(detailsPart))!;
        var dir = Path.Combine(_folder, Path.GetFileName(details["Jeton"]!.GetValue<string>()));
        Directory.CreateDirectory(dir);
        var files = new List<string>();
        foreach (var part in parts.Where(p => p.ContentDisposition?.Parameters["name"] == "fichiers[]"))
        {
            var file = Path.Combine(dir, Path.GetFileName(part.FileName ?? "fichier"));
            File.WriteAllBytes(file, Decode(part));
            files.Add(file);
        }
        lock (_uploads) _uploads.Add(new Upload(details, files));
        Reply(response, 200, "{\"ok\":true}");
    }

    private static byte[] Decode(MimePart part)
    {
        using var ms = new MemoryStream();
        part.Content?.DecodeTo(ms);
        return ms.ToArray();
    }
}
