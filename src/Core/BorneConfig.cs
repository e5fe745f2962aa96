using System;
using System.Collections.Generic;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Réglages propres à la borne (toujours les mêmes, même si l'événement change).
/// </summary>
public sealed class BorneConfig
{
    /// <summary>Serveur de licences par défaut.</summary>
    public const string DefaultServer = "https://app.photobooth.example";

    /// <summary>Ancien serveur, désormais retiré.</summary>
    private const string OldServer = "https://legacy.photobooth-old.example";

    public string NomBorne { get; set; } = Environment.MachineName;
    public string ServeurLicences { get; set; } = "https://app.photobooth.example";
    public string CodeOperateur { get; set; } = "1234";

    /// <summary>Option « IA » de la borne.</summary>
    public bool OptionIa { get; set; } = false;
    public IaConfig Ia { get; set; } = new();

    /// <summary>Réglages de l'appareil photo.</summary>
    public Dictionary<string, long> ReglagesAppareil { get; set; } = new();
    /// <summary>Mise au point automatique.</summary>
    public bool MiseAuPointAuto { get; set; } = true;
    public DouchetteConfig Douchette { get; set; } = new();
    /// <summary>Mode de l'appareil photo.</summary>
    public string ModeAppareil { get; set; } = "auto";

    /// <summary>Sortie d'impression des bandelettes.</summary>
    public SortieImpression ImpressionBandelette { get; set; } = new();
    /// <summary>Sortie d'impression des tirages panoramiques.</summary>
    public SortieImpression ImpressionPanoramique { get; set; } = new();
    public string? Imprimante { get; set; }
    public string? FormatPapier { get; set; }
    public string? FormatPapierBandelette { get; set; }

    public int DelaiRetourAccueilSecondes { get; set; } = 40;

    public PartageBorneConfig Partage { get; set; } = new();
    public PaiementConfig Paiement { get; set; } = new();
    public DistanceConfig Distance { get; set; } = new();
    public MajConfig Maj { get; set; } = new();

    /// <summary>
    /// Lien comptoir de la borne.
    /// </summary>
    public ComptoirLienConfig Comptoir { get; set; } = new();

    /// <summary>Affiche l'image live en permanence.</summary>
    public bool LiveViewPermanent { get; set; } = false;
    /// <summary>Masque le curseur de souris sur la borne.</summary>
    public bool MasquerCurseur { get; set; } = false;

    /// <summary>
    /// Load never throws: an unreadable or invalid config.json is logged and replaced by a fresh
    /// BorneConfig with every default, and nothing is written back until Save is called.
    /// </summary>
    public static BorneConfig Load()
    {
        try
        {
            // Properties absent from the file keep their initializer values, so older files gain
            // new settings with their defaults.
            var c = Json.Load<BorneConfig>(Paths.ConfigFile);
            // Une borne qui pointe encore sur l'ancien serveur bascule automatiquement
            // sur le serveur par défaut au chargement.
            if (c.ServeurLicences.TrimEnd('/').Equals(OldServer, StringComparison.OrdinalIgnoreCase))
            {
                c.ServeurLicences = DefaultServer;
            }
            // The remote-control URL is migrated separately from the licence server; a null Url is
            // left alone and stays unpaired.
            if (c.Distance.Url is not null && c.Distance.Url.TrimEnd('/').Equals(OldServer, StringComparison.OrdinalIgnoreCase))
            {
                // The replacement keeps a trailing slash, which BaseUrl would add anyway.
                c.Distance.Url = "https://app.photobooth.example/";
            }
            return c;
        }
        catch (Exception ex)
        {
            Log.Error("config.json illisible, réglages par défaut utilisés", ex);
            return new BorneConfig();
        }
    }

    /// <summary>
    /// The whole object is written, including values that Load only migrated in memory, so the
    /// migration becomes permanent on the first save.
    /// </summary>
    public void Save() => Json.Save(Paths.ConfigFile, this);
}



public sealed class ComptoirLienConfig
{
    public bool Actif { get; set; } = false;
    public int Port { get; set; } = 8090;
    public string? Code { get; set; }
}

/// <summary>Réglages de partage propres à la borne : album, emails et SMS.</summary>
public sealed class PartageBorneConfig
{
    public string? AlbumUrl { get; set; }
    public string? AlbumCle { get; set; }
    public string? BrevoCle { get; set; }
    /// <summary>Adresse de l'API Brevo.</summary>
    public string BrevoServeur { get; set; } = "https://api.brevo.com/";
    public string? SmtpServeur { get; set; }
    public int SmtpPort { get; set; } = 587;
    public string SmtpSecurite { get; set; } = "starttls";
    public string? SmtpUtilisateur { get; set; }
    public string? SmtpMotDePasse { get; set; }
    public string ModeEmail { get; set; } = "brevo";
    public string ExpediteurEmail { get; set; } = "photos@photobooth.example";
    public string ExpediteurNom { get; set; } = "Studio Souvenir";
    public string ExpediteurSms { get; set; } = "StudioSouv";

    public WifiLocalConfig WifiLocal { get; set; } = new();

    /// <summary>
    /// Returns an empty string when no album is set, so callers can test Length instead of null; a
    /// non-empty base always ends with a slash, ready for relative paths to be appended.
    /// </summary>
    public string AlbumBaseUrl()
    {
        var t = (AlbumUrl ?? "").Trim();
        if (t.Length == 0) return "";
        // la base se termine par /
        return t.EndsWith('/') ? t : t + "/";
    }
    /// <summary>
    /// The album counts as configured only when both the URL and the decrypted key are non-empty; a
    /// key that fails to unprotect to text counts as missing.
    /// </summary>
    public bool AlbumConfigured => AlbumBaseUrl().Length > 0 && Secret.UnprotectString(AlbumCle).Length > 0;
    /// <summary>Le jeton Brevo sert aux SMS et aux emails.</summary>
    public bool BrevoConfigured => Secret.UnprotectString(BrevoCle).Length > 0;
    public bool UsesSmtp => string.Equals(ModeEmail, "smtp", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the server name and a positive port are checked; the user and password may stay empty.
    /// </summary>
    public bool SmtpConfigured => !string.IsNullOrWhiteSpace(SmtpServeur) && SmtpPort > 0;
    /// <summary>
    /// Email availability follows ModeEmail: any value other than "smtp" (case ignored) falls back
    /// to the Brevo key.
    /// </summary>
    public bool EmailConfigured => UsesSmtp ? SmtpConfigured : BrevoConfigured;
    /// <summary>
    /// SMS has no SMTP alternative and always needs the Brevo key.
    /// </summary>
    public bool SmsConfigured => BrevoConfigured;
}

/// <summary>Wi-Fi local de la borne.</summary>
public sealed class WifiLocalConfig
{
    public bool Active { get; set; } = false;
    public string Nom { get; set; } = "Studio Souvenir";
    public int Port { get; set; } = 8080;
    public string? MotDePasse { get; set; }
}

public sealed class DouchetteConfig
{
    public string Mode { get; set; } = "desactive";
}

public sealed class IaConfig
{
    /// <summary>Modèle utilisé pour les retouches.</summary>
    public string Modele { get; set; } = "bytedance/seedream/v5/flash/edit";
    public int DelaiSecondes { get; set; } = 120;
    public string? Cle { get; set; }
    /// <summary>Adresse du service fal.ai.</summary>
    public string Serveur { get; set; } = "https://fal.run/";
}

public sealed class PaiementConfig
{
    public bool Actif { get; set; } = false;
    public int PrixCentimes { get; set; } = 500;     // 5 €
    public int PrixIaCentimes { get; set; } = 1000;  // 10 €
    public string Terminal { get; set; } = "simulation";
    public int DelaiSecondes { get; set; } = 60;
    public string PortCom { get; set; } = "COM3";
}

public sealed class MajConfig
{
    public string Mode { get; set; } = "auto";
}

/// <summary>
/// Pairing avec le centre de contrôle à distance.
/// </summary>
public sealed class DistanceConfig
{
    public bool Actif { get; set; } = false;
    public string? Url { get; set; }
    public string? BorneId { get; set; }
    /// <summary>Clé API, stockée sous forme protégée.</summary>
    public string? Cle { get; set; }
    public string? NomDistant { get; set; }
    public bool EnvoyerApercu { get; set; } = false;
    public string? RustDeskMotDePasse { get; set; }

    /// <summary>Pause de la borne, avec le message affiché.</summary>
    public bool PauseActive { get; set; }
    public string PauseMessage { get; set; } = "Borne momentanément indisponible, revenez dans quelques minutes !";

    /// <summary>
    /// Same normalisation as AlbumBaseUrl: empty when unset, otherwise always ending with a slash.
    /// </summary>
    public string BaseUrl()
    {
        var t = (Url ?? "").Trim();
        if (t.Length == 0) return "";
        return t.EndsWith('/') ? t : t + "/";
    }

    /// <summary>
    /// Pairing needs all three: a URL, a kiosk id and a key that unprotects to non-empty text.
    /// </summary>
    public bool Paired => BaseUrl().Length > 0 && !string.IsNullOrEmpty(BorneId)
        && Secret.UnprotectString(Cle).Length > 0;
}

/// <summary>Sortie d'impression d'un type de tirage.</summary>
public sealed class SortieImpression
{
    public string? Imprimante { get; set; }
    public string? FormatPapier { get; set; }
    public string? DossierChaud { get; set; }
    public bool PivoterVertical { get; set; }
    public string? LogicielHotFolder { get; set; }
    public string? ReglagesCopies { get; set; }
    public string? ReglagesCopiesInfo { get; set; }
}
