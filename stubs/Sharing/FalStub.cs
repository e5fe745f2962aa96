// Stand-in de fal.ai (modèles d'édition d'image, POST /<modèle>, mode synchrone) : vérifie la clé
// « Authorization: Key … », décode l'image reçue en data URI, en fait une nouvelle image (couleurs
// inversées, même taille) et la renvoie en data URI dans images[0].url ; mauvaise clé : 401 avec
// un détail, comme le service.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorlaZa.Borne.Stubs;

public sealed class FalStub : LoopbackHttpStub
{
    private readonly string _key;

    public FalStub(string key) => _key = key;

    public string? LastModel { get; private set; }
    public string? LastPrompt { get; private set; }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod == "HEAD") { response.StatusCode = 404; return; }
        if (request.Headers["Authorization"] != "Key " + _key) { Reply(response, 401, "{\"detail\":\"Invalid API key\"}"); return; }
        var body = JsonNode.Parse(Encoding.UTF8.GetString(ReadBody(request)))!;
        var url = body["image_urls"]?[0]?.GetValue<string>();
        if (url is null || !url.StartsWith("data:image/")) { Reply(response, 422, "{\"detail\":\"image_urls is required\"}"); return; }
        LastModel = request.Url!.AbsolutePath.TrimStart('/');
        LastPrompt = body["prompt"]?.GetValue<string>();

        using var input = new Bitmap(new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..])));
        using var output = new Bitmap(input.Width, input.Height);
        for (var y = 0; y < input.Height; y++)
            for (var x = 0; x < input.Width; x++)
            {
                var c = input.GetPixel(x, y);
                output.SetPixel(x, y, Color.FromArgb(255 - c.R, 255 - c.G, 255 - c.B));
            }
        using var ms = new MemoryStream();
        output.Save(ms, ImageFormat.Jpeg);
        var result = new JsonObject
        {
            ["images"] = new JsonArray(new JsonObject
            {
                ["url"] = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray()),
                ["width"] = output.Width,
                ["height"] = output.Height,
            }),
        };
        Reply(response, 200, result.ToJsonString());
    }
}
