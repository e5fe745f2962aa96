using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// File d'envoi unique et durable : l'album (HTTP) et les messages e-mail/SMS passent par ici.
/// Chaque envoi est un fichier dans envois\album ou envois\messages ; il n'est retiré qu'après
/// un succès confirmé. Sans internet, la borne attend et ré-essaie « sans limite ».
/// </summary>
public sealed partial class Outbox : IDisposable
{
    public static string Folder => Path.Combine(Paths.Root, "envois");
    static string AlbumFolder => Path.Combine(Folder, "album");
    static string MessagesFolder => Path.Combine(Folder, "messages");
    static string FailedFolder => Path.Combine(Folder, "echecs");
    const int MaxAttachmentBytes = 4 * 1024 * 1024;
    
    const int MaxAttempts = 8;

    readonly AutoResetEvent _wake = new(false);
    readonly Thread _thread;
    volatile bool _stop;
    /// <summary>
    /// No client-wide timeout: each call bounds itself with its own CancellationTokenSource, as the
    /// test methods do with 15 s.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Dernier état d'internet.</summary>
    public bool Online { get; private set; }
    public DateTime? LastSuccess { get; private set; }
    /// <summary>Dernière erreur, affichée dans le diagnostic.</summary>
    public string LastError { get; private set; } = "";
    public int PendingAlbum => Count(AlbumFolder, "*.json");
    public int PendingMessages => Count(MessagesFolder, "*.msg");
    public int Failed => Count(FailedFolder, "*");

    /// <summary>Événement levé quand l'état change, pour rafraîchir « envois en attente ».</summary>
    public event Action? StatusChanged;

    public Outbox()
    {
        Directory.CreateDirectory(AlbumFolder);
        Directory.CreateDirectory(MessagesFolder);
        Directory.CreateDirectory(FailedFolder);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"LaNorlaZa-Borne/{App.Version}");
        _thread = new Thread(Loop) { IsBackground = true, Name = "File d'envoi" };
        _thread.Start();
    }
    public void Kick() => _wake.Set();
    public void EnqueueAlbum(AlbumJob job)
    {
        Json.Save(Path.Combine(AlbumFolder, job.Jeton + ".json"), job);
        Log.Info($"Album : {job.Type} {Tok(job.Jeton)} mis en file d'envoi.");
        Kick();
    }
    public void EnqueueMessage(MessageJob job)
    {
        var json = JsonSerializer.Serialize(job, Json.Options);
        // The timestamp prefix makes the ordinal file-name sort in Cycle follow enqueue order to
        // the second; the Id keeps two messages in the same second apart.
        var path = Path.Combine(MessagesFolder, $"{DateTime.Now:yyyyMMddHHmmss}_{job.Id}.msg");
        // Writing to a .tmp file first and then moving it means the "*.msg" pattern never sees a
        // half-written file, even if the kiosk stops mid-write.
        File.WriteAllText(path + ".tmp", Secret.ProtectString(json));
        File.Move(path + ".tmp", path, true);
        Log.Info((job.Canal == "sms" ? "SMS" : "Email") + " pour " + Tok(job.Jeton) + " mis en file d'envoi.");
        Kick();
    }
    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // Waits at most 2 s for the worker; a send in progress may still be running when _http is
        // disposed.
        _thread.Join(2000);
        _http.Dispose();
    }
    // ---------------------------------------------------------------------
    // Boucle
    // ---------------------------------------------------------------------
    void Loop()
    {
        // Startup delay before the first pass, so the first attempts do not run during application
        // start.
        Thread.Sleep(3000);
        while (!_stop)
        {
            try { Cycle(); }
            catch (Exception ex) { Log.Error("File d'envoi", ex); }
            // Raised on the worker thread after every pass, including failed ones; handlers must
            // marshal to the UI thread themselves.
            StatusChanged?.Invoke();
            // Sans rien dans la file : on attend 2 min (le réveil est instantané s'il y a du
            // neuf). Avec des envois en attente : 5 s en étant « en ligne », 30 s hors connexion.
            var pending = PendingAlbum + PendingMessages > 0;
            // Kick sets the event and ends this wait early; with pending items the wait is 5 s
            // online and 30 s offline, otherwise 2 min.
            _wake.WaitOne(pending ? TimeSpan.FromSeconds(Online ? 5 : 30) : TimeSpan.FromMinutes(2));
        }
    }
    void Cycle()
    {
        var cfg = App.Config.Partage;
        // Messages d'abord : ils ont souvent une action attendue (validez votre adresse…).
        if (cfg.EmailConfigured || cfg.SmsConfigured)
        {
            // Ordinal ordering of the timestamped names sends older messages first.
            foreach (var file in Directory.GetFiles(MessagesFolder, "*.msg").OrderBy(f => f))
            {
                if (_stop) return;
                // A false return means no connection or refused credentials; the remaining
                // messages stay queued for the next pass.
                if (!SendMessage(file, cfg)) break; // plus d'internet : comme pour l'album, on attend le prochain tour
            }
        }
        // Messages are processed before this check, so a kiosk without an album address still
        // sends e-mail and SMS.
        if (!cfg.AlbumConfigured) return;
        foreach (var file in Directory.GetFiles(AlbumFolder, "*.json").OrderBy(f => f))
        {
            if (_stop) return;
            // True covers both sent and postponed jobs; only false, meaning no connection, ends
            // the pass.
            if (SendAlbum(file, cfg)) continue;
            // Plus d'internet : inutile de tout réessayer tout de suite.
            break;
        }
    }
    // ---------------------------------------------------------------------
    // Album
    // ---------------------------------------------------------------------

    /// <summary>
    /// Erreur technique : on ne supprime JAMAIS le fichier tant qu'il reste des essais.
    /// Au-delà, il va dans envois\echecs pour ne pas accumuler indéfiniment.
    /// </summary>
    static void Postpone(string file, AlbumJob job)
    {
        job.Essais++;
        // Essais is incremented before the check, so with MaxAttempts at 8 the eighth postponement
        // moves the job instead of scheduling it.
        if (job.Essais >= MaxAttempts) { MoveToFailed(file); return; }
        // Espacement exponentiel (2, 4, 8, 16, 32 puis 60 min max) plutôt que le rythme
        // normal de la boucle : une borne mal connectée enchaînerait sinon des tentatives
        // toutes les quelques secondes.
        // Jusqu'à 8 essais au total (~2 h : assez pour un reboot de machine ou un souci
        // réseau temporaire), puis échec définitif pour ne pas accumuler.
        job.ProchainEssai = DateTime.Now.AddMinutes(Math.Min(60, Math.Pow(2, job.Essais)));
        Json.Save(file, job);
    }

    // ---------------------------------------------------------------------
    // E-mail
    // ---------------------------------------------------------------------

    /// <summary>
    /// SMTP direct (MailKit). Connexion → authentification → envoi du MIME complet
    /// (HTML + texte + pièce jointe).
    /// Les refus du serveur sont comptés comme essais : les refus définitifs (5xx) vont dans
    /// envois\echecs après 3 essais, les autres après 8 (avec l'explication dans le journal).
    /// Les pannes techniques (internet, serveur indisponible) restent en file d'envoi et
    /// seront retentées.
    /// </summary>
    bool SendSmtp(string file, MessageJob job, PartageBorneConfig cfg)
    {
        try
        {
            using var client = new MailKit.Net.Smtp.SmtpClient();
            client.Timeout = 60000;
            ConnectSmtp(client, cfg);
            client.Send(BuildMime(job, cfg));
            client.Disconnect(true);
            SetOnline(true);
            File.Delete(file);
            LastSuccess = DateTime.Now;
            Log.Info("Email envoyé (SMTP) pour " + Tok(job.Jeton) + ".");
            return true;
        }
        catch (MailKit.Security.AuthenticationException)
        {
            // Mot de passe ou compte refusé : le fichier reste en file d'envoi.
            SetOnline(true);
            LastError = "SMTP : identifiant ou mot de passe refusé";
            Log.Warn(LastError);
            return false;
        }
        catch (MailKit.Net.Smtp.SmtpCommandException ex)
        {
            // Le serveur a REPONDU mais refuse le message (5xx = définitif : destinataire,
            // anti-spam, expéditeur non autorisé) : après 3 essais ça rentre dans les echecs,
            // le code s'affiche dans le journal.
            SetOnline(true);
            LastError = $"SMTP : refus {(int)ex.StatusCode}";
            Log.Warn(LastError);
            // A 5xx reply counts as final; returning true lets the cycle move on to the next
            // message, since the server did answer.
            CountAttempt(file, job, (int)ex.StatusCode >= 500);
            return true;
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                                      or MailKit.ServiceNotConnectedException or MailKit.ProtocolException
                                      or OperationCanceledException or TimeoutException)
        {
            // Pas de réseau ou serveur injoignable : on garde le fichier, on retentera.
            SetOnline(false);
            LastError = "Serveur mail injoignable : " + ex.Message;
            return false;
        }
        catch (MimeKit.ParseException ex)
        {
            // Adresse refusée par MimeKit : refus définitif, le message finit dans les échecs
            // et la file passe au suivant.
            LastError = "Email (SMTP) : adresse invalide : " + ex.Message;
            Log.Warn(LastError);
            CountAttempt(file, job, true);
            return true;
        }
        catch (Exception ex)
        {
            // Unclassified errors leave Online unchanged and do not count an attempt, so the same
            // message is tried again on the next pass.
            LastError = "Email (SMTP) : " + ex.Message;
            Log.Warn(LastError);
            return false;
        }
    }

    static void ConnectSmtp(MailKit.Net.Smtp.SmtpClient client, PartageBorneConfig cfg)
    {
        // A null or unknown setting falls back to STARTTLS, which suits ports 587 and 25.
        var security = cfg.SmtpSecurite?.ToLowerInvariant() switch
        {
            "ssl" => MailKit.Security.SecureSocketOptions.SslOnConnect,
            "aucune" => MailKit.Security.SecureSocketOptions.None,
            _ => MailKit.Security.SecureSocketOptions.StartTls, // 587 / 25 : STARTTLS
        };
        client.Connect(cfg.SmtpServeur.Trim(), cfg.SmtpPort, security);
        var user = (cfg.SmtpUtilisateur ?? "").Trim();
        // Authentication is skipped when the user name is empty or blank, for relays that accept
        // mail without login.
        if (user.Length > 0)
            client.Authenticate(user, Secret.UnprotectString(cfg.SmtpMotDePasse));
    }

    static MimeKit.MimeMessage BuildMime(MessageJob job, PartageBorneConfig cfg)
    {
        var message = new MimeKit.MimeMessage();
        message.From.Add(new MimeKit.MailboxAddress(cfg.ExpediteurNom, cfg.ExpediteurEmail));
        message.To.Add(MimeKit.MailboxAddress.Parse(job.Destinataire));
        message.Subject = job.Objet ?? "";
        var body = new MimeKit.BodyBuilder { HtmlBody = EmailHtml(job), TextBody = job.Texte };
        // A missing attachment or one over 4 MiB is silently dropped; the message still goes out
        // with its text and link.
        if (job.PieceJointe != null && File.Exists(job.PieceJointe) && new FileInfo(job.PieceJointe).Length <= MaxAttachmentBytes)
            body.Attachments.Add("la-boite-a-sourires" + Path.GetExtension(job.PieceJointe), File.ReadAllBytes(job.PieceJointe));
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>Test depuis l'assistant : connecter + authentifier (sans rien envoyer).</summary>
    public string TestSmtp()
    {
        var cfg = App.Config.Partage;
        if (!cfg.SmtpConfigured) return "Serveur SMTP non renseigné.";
        try
        {
            using var client = new MailKit.Net.Smtp.SmtpClient();
            client.Timeout = 20000;
            ConnectSmtp(client, cfg);
            client.Disconnect(true);
            SetOnline(true);
            return string.IsNullOrWhiteSpace(cfg.SmtpUtilisateur)
                ? "Serveur joignable ✓ (sans identifiant)"
                : "Connexion et identifiant acceptés ✓";
        }
        catch (MailKit.Security.AuthenticationException) { return "Identifiant ou mot de passe refusé."; }
        catch (Exception ex) { return "Connexion impossible : " + ex.Message; }
    }
    static string EmailHtml(MessageJob job)
    {
        // job.Texte contient des URL en clair : on échappe TOUT, puis on remplace l'URL par
        // un <a> bouton quand la ligne en contient une.
        var sb = new StringBuilder();
        sb.Append("<div style=\"font-family:Arial,Helvetica,sans-serif;font-size:16px;line-height:1.5;color:#1E2B2B;max-width:560px\">");
        foreach (var raw in job.Texte.Split('\n'))
        {
            // Each line is HTML-encoded before Linkify runs, so text from the job cannot inject
            // markup; the URL found later is already encoded.
            var line = System.Net.WebUtility.HtmlEncode(raw.TrimEnd('\r'));
            // Blank lines become a single <br> so paragraph spacing survives in the HTML part.
            if (line.Length == 0) { sb.Append("<br>"); continue; }
            sb.Append("<p style=\"margin:0 0 8px\">" + Linkify(line) + "</p>");
        }
        sb.Append("<p style=\"color:#6B7C7C;font-size:12px;margin-top:24px\">Vous recevez cet email car vous l'avez demandé sur la borne photo. Vos coordonnées ne sont utilisées que pour cet envoi, sauf accord de votre part.</p></div>");
        return sb.ToString();
    }
    /// <summary>Corps JSON d'un e-mail pour l'API Brevo, pièce jointe en content (base64).</summary>
    static string BuildEmail(MessageJob job, PartageBorneConfig cfg)
    {
        var payload = new Dictionary<string, object>
        {
            ["sender"] = new { name = cfg.ExpediteurNom, email = cfg.ExpediteurEmail },
            ["to"] = new[] { new { email = job.Destinataire } },
            ["subject"] = job.Objet,
            ["htmlContent"] = EmailHtml(job),
            ["textContent"] = job.Texte,
            ["tags"] = new[] { "borne-photo" },
        };
        if (job.PieceJointe != null && File.Exists(job.PieceJointe) && new FileInfo(job.PieceJointe).Length <= MaxAttachmentBytes)
        {
            payload["attachment"] = new[] { new
            {
                name = "la-boite-a-sourires" + Path.GetExtension(job.PieceJointe),
                content = Convert.ToBase64String(File.ReadAllBytes(job.PieceJointe)),
            } };
        }
        return JsonSerializer.Serialize(payload);
    }
    /// <summary>Corps JSON d'un SMS : expéditeur alphanumérique de 11 caractères au plus.</summary>
    static string BuildSms(MessageJob job, PartageBorneConfig cfg)
    {
        // Only letters and digits are kept, then the result is cut to 11 characters, the limit for
        // an alphanumeric sender; an empty result falls back to the default name.
        var sender = new string((cfg.ExpediteurSms ?? "").Where(char.IsLetterOrDigit).ToArray());
        if (sender.Length == 0) sender = "BoiteSourir";
        if (sender.Length > 11) sender = sender[..11];
        return JsonSerializer.Serialize(new
        {
            sender,
            recipient = job.Destinataire,
            content = job.Texte,
            type = "transactional",
            tag = "borne-photo",
        });
    }
    /// <summary>Remplace la première URL de la ligne (déjà échappée) par un bouton « Voir et télécharger ».</summary>
    static string Linkify(string encodedLine)
    {
        var start = encodedLine.IndexOf("https://", StringComparison.Ordinal);
        // https is searched first; http is used only when no https link is on the line.
        if (start < 0) start = encodedLine.IndexOf("http://", StringComparison.Ordinal);
        if (start < 0) return encodedLine;
        // The URL ends at the next space or at the end of the line; only the first URL of a line
        // becomes a button.
        var end = encodedLine.IndexOf(' ', start);
        if (end < 0) end = encodedLine.Length;
        var url = encodedLine[start..end];
        return encodedLine[..start] + "<a href=\"" + url + "\" style=\"display:inline-block;background:#1FB5AE;color:#fff;padding:10px 18px;border-radius:999px;text-decoration:none;font-weight:bold\">Voir et télécharger</a>" + encodedLine[end..];
    }
    // ---------------------------------------------------------------------
    // Test depuis l'assistant
    // ---------------------------------------------------------------------
        public string TestAlbum()
    {
        var cfg = App.Config.Partage;
        if (cfg.AlbumBaseUrl().Length == 0) return "Adresse de l'album non renseignée.";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = _http.Send(new HttpRequestMessage(HttpMethod.Get, cfg.AlbumBaseUrl() + "api/ping.php"), cts.Token);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
            SetOnline(resp.IsSuccessStatusCode);
            // Success needs both a 2xx status and the exact body "ok", so a portal page answering
            // 200 is reported as unexpected.
            return resp.IsSuccessStatusCode && body == "ok"
                ? "Album joignable ✓"
                : $"Réponse inattendue ({(int)resp.StatusCode}).";
        }
        catch (Exception ex)
        {
            SetOnline(false);
            return "Album injoignable : " + ex.Message;
        }
    }
    /// <summary>API Brevo : clé valide ? Lit /v3/account sans rien envoyer.</summary>
    public string TestBrevo()
    {
        var key = Secret.UnprotectString(App.Config.Partage.BrevoCle);
        if (key.Length == 0) return "Clé API Brevo non renseignée.";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, App.Config.Partage.BrevoServeur.TrimEnd('/') + "/v3/account");
            req.Headers.Add("api-key", key);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = _http.Send(req, cts.Token);
            // Any HTTP reply, even a refusal, proves the network works, so Online is set before
            // the status check.
            SetOnline(true);
            if (!resp.IsSuccessStatusCode)
                return $"Brevo refuse la clé ({(int)resp.StatusCode}).";
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var nom = doc.RootElement.TryGetProperty("companyName", out var c) ? c.GetString() : "";
            return "Brevo connecté ✓ " + nom;
        }
        catch (Exception ex)
        {
            SetOnline(false);
            return "Brevo injoignable : " + ex.Message;
        }
    }

    // ---------------------------------------------------------------------
    // Divers
    // ---------------------------------------------------------------------

    /// <summary>Remet en file tous les envois déplacés dans envois\echecs,
    /// après une correction par l'opérateur.</summary>
    public int RetryFailed()
    {
        int restaures = 0;
        foreach (var file in Directory.GetFiles(FailedFolder))
        {
            try
            {
                if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    var job = Json.Load<AlbumJob>(file);
                    job.Essais = 0;
                    job.ProchainEssai = null;
                    Json.Save(Path.Combine(AlbumFolder, Path.GetFileName(file)), job);
                    // The copy is written back to the queue before the delete, so a crash in
                    // between duplicates the job rather than losing it.
                    File.Delete(file);
                    restaures++;
                }
                else if (file.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
                {
                    var job = JsonSerializer.Deserialize<MessageJob>(Secret.UnprotectString(File.ReadAllText(file)), Json.Options);
                    // An empty or null payload is skipped and left in the failure folder.
                    if (job == null) continue;
                    job.Essais = 0;
                    job.ProchainEssai = null;
                    // Messages in the failure folder are protected like queued ones, so they are
                    // decrypted, reset and re-protected.
                    File.WriteAllText(Path.Combine(MessagesFolder, Path.GetFileName(file)), Secret.ProtectString(JsonSerializer.Serialize(job, Json.Options)));
                    File.Delete(file);
                    restaures++;
                }
            }
            catch (Exception ex) { Log.Error("Relance d'un envoi en échec impossible", ex); }
        }
        // Les envois encore en file : on les retentera aussi tout de suite.
        foreach (var file in Directory.GetFiles(AlbumFolder, "*.json"))
        {
            try
            {
                var job = Json.Load<AlbumJob>(file);
                // Clearing ProchainEssai lets postponed album jobs go out on the next pass instead
                // of waiting out their backoff.
                if (job == null || job.ProchainEssai == null) continue;
                job.ProchainEssai = null;
                Json.Save(file, job);
            }
            catch { }
        }
        Log.Info($"{restaures} envoi(s) en échec relancé(s) par l'opérateur.");
        Kick();
        return restaures;
    }

    /// <summary>Jeton tronqué pour les journaux : jamais le jeton complet (le jeton IDENTIFIE la photo).</summary>
    public static string Tok(string token) =>
        token.Length <= 4 ? token : token[..4] + "…";
    /// <summary>Déplace un envoi dans envois\echecs (remplace un fichier du même nom).</summary>
    static void MoveToFailed(string file)
    {
        // Overwrites a failed job of the same name, so requeued files that fail again replace the
        // older copy.
        try { File.Move(file, Path.Combine(FailedFolder, Path.GetFileName(file)), true); }
        catch (Exception ex) { Log.Error("Déplacement en échec impossible", ex); }
    }

    static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".gif" => "image/gif",
        ".mp4" => "video/mp4",
        _ => "image/jpeg",
    };
    static string Short(string s) => s.Length <= 200 ? s : s[..200];
    static int Count(string folder, string pattern)
    {
        try { return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).Length : 0; }
        catch { return 0; }
    }

    /// <summary>Passage en ligne / hors ligne, avec écriture dans le journal sur les deux sens.</summary>
    void SetOnline(bool online)
    {
        // Logs and notifies only on a real change, so repeated successes do not flood the journal.
        if (Online == online) return;
        Online = online;
        Log.Info(online ? "Connexion internet disponible." : "Pas de connexion internet : envois en attente.");
        StatusChanged?.Invoke();
    }
}
