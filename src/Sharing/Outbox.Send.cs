using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// Envoi proprement dit des éléments de la file : messages (SMTP ou Brevo) et album (HTTP).
/// Même règle partout : false seulement sans connexion ou avec une clé refusée (le fichier reste
/// en file sans compter d'essai) ; un refus du serveur compte un essai.
/// </summary>
public sealed partial class Outbox
{
    bool SendMessage(string file, PartageBorneConfig cfg)
    {
        MessageJob? job;
        try { job = JsonSerializer.Deserialize<MessageJob>(Secret.UnprotectString(File.ReadAllText(file)), Json.Options); }
        catch (Exception ex) { job = null; Log.Error("Message illisible dans la file d'envoi", ex); }
        // Illisible (autre machine, fichier abîmé) : il ne partira jamais, on le sort de la file.
        if (job == null) { MoveToFailed(file); return true; }
        // Prochain essai pas encore venu : on passe au suivant.
        if (job.ProchainEssai is { } next && next > DateTime.Now) return true;
        if (job.Canal == "sms")
            return !cfg.SmsConfigured || SendBrevo(file, job, cfg, "v3/transactionalSMS/send", BuildSms(job, cfg));
        // Canal e-mail non réglé (seuls les SMS le sont) : le message attend son réglage.
        if (!cfg.EmailConfigured) return true;
        return cfg.UsesSmtp ? SendSmtp(file, job, cfg) : SendBrevo(file, job, cfg, "v3/smtp/email", BuildEmail(job, cfg));
    }

    /// <summary>API Brevo (e-mail ou SMS) : mêmes règles que <see cref="SendSmtp"/>.</summary>
    bool SendBrevo(string file, MessageJob job, PartageBorneConfig cfg, string route, string json)
    {
        var canal = job.Canal == "sms" ? "SMS" : "Email";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.BrevoServeur.TrimEnd('/') + "/" + route)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            req.Headers.Add("api-key", Secret.UnprotectString(cfg.BrevoCle));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var resp = _http.Send(req, cts.Token);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            SetOnline(true);
            if (resp.IsSuccessStatusCode)
            {
                File.Delete(file);
                LastSuccess = DateTime.Now;
                Log.Info($"{canal} envoyé (Brevo) pour {Tok(job.Jeton)}.");
                return true;
            }
            var code = (int)resp.StatusCode;
            if (code is 401 or 403)
            {
                // Clé refusée : comme un mot de passe SMTP refusé, le fichier reste en file.
                LastError = $"Brevo : clé API refusée ({code})";
                Log.Warn(LastError);
                return false;
            }
            LastError = $"{canal} (Brevo) : refus {code} {Short(body)}";
            Log.Warn(LastError);
            // 4xx (hors 429) : la demande elle-même est refusée, définitif après 3 essais.
            CountAttempt(file, job, code is >= 400 and < 500 and not 429);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            SetOnline(false);
            LastError = "Brevo injoignable : " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Refus du serveur pour un message (SMTP ou Brevo) : un essai de plus. Un refus définitif va
    /// dans echecs au troisième essai compté, les autres après MaxAttempts.
    /// </summary>
    void CountAttempt(string file, MessageJob job, bool definitif)
    {
        job.Essais++;
        if (job.Essais >= (definitif ? 3 : MaxAttempts)) { MoveToFailed(file); return; }
        // Same spacing as album retries: 2^Essais minutes capped at 60, so attempts 1 to 5 wait
        // 2, 4, 8, 16, 32 min and later ones 60 min.
        job.ProchainEssai = DateTime.Now.AddMinutes(Math.Min(60, Math.Pow(2, job.Essais)));
        // The file is rewritten through Secret.ProtectString so it stays in the same protected
        // form that EnqueueMessage and RetryFailed expect to read back.
        File.WriteAllText(file, Secret.ProtectString(JsonSerializer.Serialize(job, Json.Options)));
    }

    /// <summary>
    /// Mise en ligne d'une création : POST multipart vers api/upload.php de l'album, avec la fiche
    /// du job (champ « details ») et ses fichiers (champ « fichiers[] »).
    /// </summary>
    bool SendAlbum(string file, PartageBorneConfig cfg)
    {
        AlbumJob job;
        try { job = Json.Load<AlbumJob>(file); }
        catch (Exception ex) { Log.Error("Envoi d'album illisible", ex); MoveToFailed(file); return true; }
        if (job.ProchainEssai is { } next && next > DateTime.Now) return true;
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(JsonSerializer.Serialize(new
            {
                job.Code, job.Type, job.Evenement, job.Organisateur, job.Galerie, job.Contact,
                job.Jeton, job.ConservationJours, job.Cree,
            }, Json.Options), Encoding.UTF8, "application/json"), "details");
            // Un fichier disparu entre-temps (ménage) est laissé de côté : le reste part quand même.
            foreach (var path in job.Fichiers.Where(File.Exists))
            {
                var part = new ByteArrayContent(File.ReadAllBytes(path));
                part.Headers.ContentType = new MediaTypeHeaderValue(Mime(path));
                form.Add(part, "fichiers[]", Path.GetFileName(path));
            }
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.AlbumBaseUrl() + "api/upload.php") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Secret.UnprotectString(cfg.AlbumCle));
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var resp = _http.Send(req, cts.Token);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            SetOnline(true);
            if (resp.IsSuccessStatusCode)
            {
                File.Delete(file);
                LastSuccess = DateTime.Now;
                Log.Info($"Album : {job.Type} {Tok(job.Jeton)} en ligne.");
                return true;
            }
            var code = (int)resp.StatusCode;
            if (code is 401 or 403)
            {
                LastError = $"Album : clé refusée ({code})";
                Log.Warn(LastError);
                return false;
            }
            LastError = $"Album : refus {code} {Short(body)}";
            Log.Warn(LastError);
            Postpone(file, job);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            SetOnline(false);
            LastError = "Album injoignable : " + ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            // Erreur technique (fichier illisible…) : essai compté, jamais de suppression.
            LastError = "Album : " + ex.Message;
            Log.Error("Envoi d'album", ex);
            Postpone(file, job);
            return true;
        }
    }
}
