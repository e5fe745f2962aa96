using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Licence de la borne, tenue par le serveur de licences (Config.ServeurLicences) :
/// POST api/licence-activer.php, api/licence-verifier.php et api/licence-liberer.php avec
/// {cle, id, version} ; réponse {ok, message, refus, options, emis, signature}.
/// Une licence n'est retenue que si l'éditeur l'a signée pour ce poste (même clé publique que les
/// mises à jour) : ni un autre serveur ni un licence.json écrit à la main ne la font passer.
/// Sans licence, la borne est à l'essai 14 jours depuis son premier démarrage, puis en mode limité.
/// </summary>
public static class Licensing
{
    public enum State { Valid, Grace, Trial, Limited }

    /// <summary>Licence telle que le serveur l'a signée.</summary>
    public sealed class Info
    {
        public string Cle { get; set; } = "";
        public string[] Options { get; set; } = Array.Empty<string>();
        /// <summary>Date ISO de la dernière vérification par le serveur.</summary>
        public string Emis { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    private sealed class Stored
    {
        public Info? Licence { get; set; }
        public DateTime? EssaiDebut { get; set; }
        public bool EssaiTermine { get; set; }
        /// <summary>Date la plus récente vue : reculer l'horloge ne rend pas de jours.</summary>
        public DateTime VuLe { get; set; }
        public string? Refus { get; set; }
    }

    private sealed class Reply
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public string? Refus { get; set; }
        public string[]? Options { get; set; }
        public string? Emis { get; set; }
        public string? Signature { get; set; }
    }

    private const int TrialDays = 14;
    private const double CheckDays = 7, GraceDays = 30;

    private static readonly object Gate = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static Stored _state = new();
    private static Timer? _timer;

    private static string FilePath => Path.Combine(Paths.Root, "licence.json");
    private static DateTime Now => DateTime.UtcNow > _state.VuLe ? DateTime.UtcNow : _state.VuLe;

    public static Info? Current => _state.Licence;
    public static string? LastRefusal => _state.Refus;

    /// <summary>Identifiant de ce PC pour le serveur (empreinte du nom du poste).</summary>
    public static string MachineId { get; } =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("bootheo|" + Environment.MachineName))).ToLowerInvariant()[..32];

    public static int TrialDaysLeft =>
        _state.EssaiTermine || _state.EssaiDebut is not { } start || start > Now ? 0 : Math.Clamp(TrialDays - (int)(Now - start).TotalDays, 0, TrialDays);

    private static double? DaysSinceCheck =>
        Current is { } i && DateTime.TryParse(i.Emis, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var e)
            ? (Now - e).TotalDays : null;

    public static State Status => DaysSinceCheck switch
    {
        <= CheckDays => State.Valid,
        <= GraceDays => State.Grace,
        null when TrialDaysLeft > 0 => State.Trial,
        _ => State.Limited,
    };

    /// <summary>Option débloquée (« ia »…) : toutes à l'essai, celles de la licence ensuite, aucune en mode limité.</summary>
    public static bool Has(string option) => Status switch
    {
        State.Trial => true,
        State.Valid or State.Grace => Current!.Options.Contains(option, StringComparer.OrdinalIgnoreCase),
        _ => false,
    };

    public static string Describe() => Status switch
    {
        State.Valid => "Licence vérifiée par le serveur de licences.",
        State.Grace => $"Le serveur de licences n'a pas confirmé la licence depuis {(int)DaysSinceCheck!} jours : elle reste active jusqu'à {GraceDays} jours sans vérification.",
        State.Trial => $"Version d'essai de {TrialDays} jours : toutes les options sont disponibles.",
        _ => Current != null
            ? $"Licence non vérifiée depuis plus de {GraceDays} jours : options désactivées jusqu'à la prochaine vérification."
            : "Aucune licence active : les options (photo IA…) sont désactivées.",
    };

    /// <summary>Relit l'état enregistré au démarrage ; le premier démarrage ouvre l'essai.</summary>
    public static void Load()
    {
        lock (Gate)
        {
            try { _state = Json.Load<Stored>(FilePath); }
            catch (Exception ex) { Log.Error("licence.json illisible : essai terminé", ex); _state = new Stored { EssaiTermine = true }; }
            if (_state.Licence is { } l && !Verify(l))
            {
                Log.Warn("Licence enregistrée non signée pour ce poste : ignorée.");
                _state.Licence = null;
            }
            _state.EssaiDebut ??= DateTime.UtcNow;
            Save();
        }
    }

    public static void StartBackgroundRefresh() =>
        _timer ??= new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));

    public static async Task<(bool, string)> ActivateAsync(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) return (false, "Saisissez une clé de licence.");
        try
        {
            var r = await PostAsync("licence-activer.php", key);
            if (r is not { Ok: true }) return (false, r?.Message ?? "Activation refusée par le serveur de licences.");
            var info = new Info { Cle = key, Options = r.Options ?? Array.Empty<string>(), Emis = r.Emis ?? "", Signature = r.Signature ?? "" };
            if (!Verify(info)) return (false, "Réponse du serveur de licences non reconnue : licence non activée.");
            lock (Gate) { _state.Licence = info; _state.EssaiTermine = true; _state.Refus = null; Save(); }
            Log.Info("Licence activée.");
            return (true, r.Message ?? "Licence activée.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn("Activation de la licence impossible : " + ex.Message);
            return (false, "Serveur de licences injoignable : vérifiez la connexion internet.");
        }
    }

    /// <summary>Fait confirmer la licence ; une licence révoquée ou expirée est retirée.</summary>
    public static async Task RefreshAsync()
    {
        if (Current is not { } cur) return;
        try
        {
            var r = await PostAsync("licence-verifier.php", cur.Cle);
            if (r is { Ok: true })
            {
                var info = new Info { Cle = cur.Cle, Options = r.Options ?? Array.Empty<string>(), Emis = r.Emis ?? "", Signature = r.Signature ?? "" };
                if (!Verify(info)) { Log.Warn("Réponse du serveur de licences non reconnue."); return; }
                lock (Gate) { _state.Licence = info; _state.Refus = null; Save(); }
            }
            else if (r?.Refus is "revoquee" or "expiree")
            {
                lock (Gate) { _state.Licence = null; _state.Refus = r.Refus; Save(); }
                Log.Warn("Licence refusée par le serveur : " + r.Refus);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn("Vérification de la licence impossible : " + ex.Message);
        }
    }

    /// <summary>Libère la clé pour un autre poste ; la borne passe en mode limité.</summary>
    public static async Task<(bool, string)> DeactivateAsync()
    {
        if (Current is not { } cur) return (false, "Aucune licence n'est activée sur cette borne.");
        try
        {
            var r = await PostAsync("licence-liberer.php", cur.Cle);
            if (r is not { Ok: true }) return (false, r?.Message ?? "Le serveur de licences a refusé la libération.");
            lock (Gate) { _state.Licence = null; Save(); }
            Log.Info("Licence libérée.");
            return (true, r.Message ?? "Licence libérée : la borne passe en mode limité.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log.Warn("Libération de la licence impossible : " + ex.Message);
            return (false, "Serveur de licences injoignable : vérifiez la connexion internet.");
        }
    }

    /// <summary>La réponse est lue quel que soit le statut HTTP, pour montrer le message du serveur.</summary>
    private static async Task<Reply?> PostAsync(string endpoint, string cle)
    {
        var body = JsonSerializer.Serialize(new { cle, id = MachineId, version = App.Version });
        using var response = await Http.PostAsync(App.Config.ServeurLicences.TrimEnd('/') + "/api/" + endpoint,
            new StringContent(body, Encoding.UTF8, "application/json"));
        return JsonSerializer.Deserialize<Reply>(await response.Content.ReadAsStringAsync(), Json.Options);
    }

    /// <summary>Signature ECDSA de l'éditeur sur la clé, ce poste, les options et la date.</summary>
    private static bool Verify(Info l)
    {
        try
        {
            var payload = Encoding.UTF8.GetBytes($"bootheo-licence\n{l.Cle}\n{MachineId}\n{string.Join(",", l.Options)}\n{l.Emis}");
            using var key = ECDsa.Create();
            key.ImportFromPem(Updates.Updater.PublicKeyPem.AsSpan());
            return key.VerifyData(payload, Convert.FromBase64String(l.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    private static void Save()
    {
        if (Now > _state.VuLe) _state.VuLe = Now;
        try { Json.Save(FilePath, _state); }
        catch (Exception ex) { Log.Error("Enregistrement de licence.json impossible", ex); }
    }
}
