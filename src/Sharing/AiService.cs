using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Imaging;

namespace NorlaZa.Borne.Sharing;

/// <summary>Erreur du service d'IA, avec un message exploitable.</summary>
public sealed class AiServiceException : Exception
{
    public AiServiceException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Modèle d'image (édition d'une photo) proposé dans les réglages.</summary>
public sealed record AiModel(string Id, string Nom);

/// <summary>
/// Transforme la photo de la borne selon une consigne via un service fal.ai.
/// </summary>
public static class AiService
{
    /// <summary>
    /// Infinite client timeout; each call bounds its own duration with a cancellation token
    /// instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Modèles exposés dans les réglages (id de l'endpoint fal.ai).</summary>
    public static readonly IReadOnlyList<AiModel> Models =
    [
        new("bytedance/seedream/v5/flash/edit", "Économique – Seedream 5 Flash (≈ 0,03 € l'image)"),
        new("fal-ai/nano-banana-2/edit", "Haute qualité – Nano Banana 2 (≈ 0,08 € l'image)")
    ];

    /// <summary>État de joignabilité du service, sondé en arrière-plan.</summary>
    public static bool Reachable { get; private set; }

    /// <summary>Signale tout changement d'<see cref="Reachable"/> (thread d'arrière-plan).</summary>
    public static event Action? ReachabilityChanged;

    private static Timer? _monitor;

    /// <summary>Lance le sondage périodique du service (premier contrôle 3 s après
    /// la mise en route, puis toutes les minutes).</summary>
    public static void StartMonitor()
    {
        // The ??= keeps repeated calls from creating extra timers; the callback runs on a
        // thread-pool thread.
        _monitor ??= new Timer(_ => CheckReachability(), null,
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(60));
    }

    /// <summary>Sonde légère HEAD sur la racine du service (pas de clé requise, aucun appel payant).</summary>
    private static void CheckReachability()
    {
        // With the option off or no key, the service is reported unreachable without any network
        // call.
        if (!App.Config.OptionIa || !Configured)
        {
            SetReachable(false);
            return;
        }
        try
        {
            // Eight seconds bound the probe, so a stalled network is counted as unreachable.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = Http.Send(
                new HttpRequestMessage(HttpMethod.Head, App.Config.Ia.Serveur), timeout.Token);
            // Toute réponse HTTP prouve que le service est joignable (un 4xx éventuel est sans importance).
            SetReachable(true);
        }
        catch
        {
            // Timeouts, DNS and socket errors all count as unreachable.
            SetReachable(false);
        }
    }

    private static void SetReachable(bool value)
    {
        // Only real transitions are logged and raised, so the minute-by-minute probe stays quiet.
        if (Reachable == value)
            return;
        Reachable = value;
        Log.Info(value
            ? "Service d'IA joignable."
            : "Service d'IA injoignable (pas d'internet ?) : la photo IA est masquée.");
        ReachabilityChanged?.Invoke();
    }

    /// <summary>Clé configurée ? (chiffrée dans Config.Ia.Cle)</summary>
    public static bool Configured => Secret.UnprotectString(App.Config.Ia.Cle).Length > 0;

    /// <summary>Option d'IA utilisable maintenant : activée, clé en
    /// place et service joignable.</summary>
    public static bool Available => App.Config.OptionIa && Configured && Reachable;

    /// <summary>Transforme la photo de la borne selon la consigne donnée.</summary>
    /// <param name="photoJpeg">Photo d'entrée (JPEG).</param>
    /// <param name="prompt">Consigne de transformation.</param>
    /// <param name="mirror">Retourne la photo horizontalement avant l'envoi.</param>
    /// <returns>Octets JPEG de l'image transformée.</returns>
    public static async Task<byte[]> TransformAsync(byte[] photoJpeg, string prompt,
        bool mirror, CancellationToken ct)
    {
        var key = Secret.UnprotectString(App.Config.Ia.Cle);
        if (key.Length == 0)
            throw new InvalidOperationException("Clé du service d'IA non renseignée.");

        // An unknown or empty configured model falls back to the first listed model.
        var modele = Models.Any(m => m.Id == App.Config.Ia.Modele)
            ? App.Config.Ia.Modele : Models[0].Id;

        var input = PrepareInput(photoJpeg, mirror);
        var body = new JsonObject
        {
            ["prompt"] = prompt,
            ["image_urls"] = new JsonArray("data:image/jpeg;base64," + Convert.ToBase64String(input)),
            ["num_images"] = 1,
            ["output_format"] = "jpeg",
            ["sync_mode"] = true // image renvoyée directement dans la réponse
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, App.Config.Ia.Serveur.TrimEnd('/') + "/" + modele)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("Authorization", "Key " + key);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The configured delay is clamped: 10 becomes 30 s, 600 becomes 300 s; caller cancellation
        // also applies.
        timeout.CancelAfter(TimeSpan.FromSeconds(
            Math.Clamp(App.Config.Ia.DelaiSecondes, 30, 300)));

        using var response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is cut to 300 characters to keep the message shown and logged short.
            var detail = text.Length > 300 ? text[..300] : text;
            throw new AiServiceException(
                $"Le service d'IA a refusé la demande ({(int)response.StatusCode}) : {detail}");
        }
        // A successful call proves reachability at once, without waiting for the next probe.
        SetReachable(true);

        var doc = JsonNode.Parse(text);
        var url = doc?["images"]?[0]?["url"]?.GetValue<string>();
        if (url is null)
            throw new InvalidDataException("Le service d'IA n'a renvoyé aucune image.");
        // With sync_mode the image can arrive inline as a data URI; the base64 part follows the
        // first comma.
        if (url.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = url.IndexOf(',');
            return Convert.FromBase64String(url[(comma + 1)..]);
        }
        // Any other address must be https before it is downloaded.
        if (!url.StartsWith("https://", StringComparison.Ordinal))
            throw new InvalidDataException("Adresse d'image inattendue.");
        // The download shares the same timeout as the request.
        return await Http.GetByteArrayAsync(url, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>Réduit la photo d'entrée (1280 px au plus sur le grand côté).</summary>
    private static byte[] PrepareInput(byte[] jpeg, bool mirror)
    {
        using var src = Compositor.LoadImage(jpeg);
        // Scale is capped at 1.0 so small photos are never enlarged; 4000×3000 becomes 1280×960.
        double scale = Math.Min(1.0, 1280.0 / Math.Max(src.Width, src.Height));
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        using var scaled = new Bitmap(src, new Size(w, h));
        if (mirror)
            scaled.RotateFlip(RotateFlipType.RotateNoneFlipX); // sens naturel pour l'IA
        using var ms = new MemoryStream();
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        // JPEG quality 88 on the reduced image limits the request body size.
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
        scaled.Save(ms, encoder, ep);
        return ms.ToArray();
    }

    /// <summary>Test réseau rapide (bouton "Tester la connexion").</summary>
    public static async Task<string> TestAsync()
    {
        if (!Configured)
            return "Clé non renseignée.";
        try
        {
            // A plain grey 512×512 image makes a real paid call, which checks the key and model as
            // well as the network.
            using var bmp = new Bitmap(512, 512);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(Color.Gray);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await TransformAsync(ms.ToArray(),
                "Paint this grey square in bright blue.", false, CancellationToken.None);
            return $"Service d'IA opérationnel ✓ (réponse en {sw.Elapsed.TotalSeconds:0} s, {result.Length / 1024} Ko)";
        }
        catch (Exception ex)
        {
            // Every failure, including a refusal or timeout, is turned into a message for the
            // settings screen.
            return "Échec : " + ex.Message;
        }
    }
}
