using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// Partage des créations : QR code (album en ligne et page Wi-Fi locale), e-mail et SMS par la
/// file d'envoi. Possède la file d'envoi et le serveur Wi-Fi local ; créé une fois par App.
/// </summary>
public sealed partial class ShareService : IDisposable
{
    /// <summary>Sans 0/O ni 1/I : lisible sur une photo imprimée.</summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string TokenAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private sealed class Shared
    {
        public string Jeton = "";
        public string? CodeEnvoye;
        public bool AlbumEnvoye;
    }

    private readonly LocalShareServer _local = new();
    /// <summary>Jeton de chaque création déjà partagée : un nouvel appel rend le même.</summary>
    private readonly ConditionalWeakTable<Creation, Shared> _shared = new();

    public Outbox Outbox { get; } = new();

    public ShareService() => ApplySettings();

    /// <summary>Un QR code a quelque chose à montrer : album en ligne ou page Wi-Fi locale.</summary>
    public bool CanShowQr => App.Config.Partage.AlbumConfigured || _local.Running;

    public static bool CanSendEmail => App.Config.Partage.EmailConfigured;
    public static bool CanSendSms => App.Config.Partage.SmsConfigured;

    /// <summary>
    /// Partage une création et rend son jeton ; pour une création déjà partagée, le même jeton.
    /// Les fichiers sont servis par la page Wi-Fi locale ; avec un album, la création part en ligne
    /// (à nouveau seulement si son code discret a changé depuis).
    /// </summary>
    public string EnsureShared(Creation c, EventConfig ev)
    {
        Shared s;
        lock (_shared)
        {
            if (!_shared.TryGetValue(c, out s!))
            {
                s = new Shared { Jeton = RandomText(TokenAlphabet, 24) };
                _shared.Add(c, s);
                _local.Register(s.Jeton, c.Fichiers);
            }
            if (!App.Config.Partage.AlbumConfigured || (s.AlbumEnvoye && s.CodeEnvoye == c.Code)) return s.Jeton;
            s.AlbumEnvoye = true;
            s.CodeEnvoye = c.Code;
        }
        Outbox.EnqueueAlbum(new AlbumJob
        {
            Code = c.Code ?? "",
            Type = c.Type,
            Fichiers = c.Fichiers.ToList(),
            Evenement = ev.Nom,
            Organisateur = ev.Rgpd.Organisateur,
            Galerie = ev.Partage.Galerie ? ev.Partage.GalerieJeton : null,
            Contact = ev.Rgpd.ContactDroits,
            Jeton = s.Jeton,
            ConservationJours = ev.Partage.ConservationAlbumJours,
        });
        return s.Jeton;
    }

    /// <summary>Lien de la création sur l'album en ligne, null sans album.</summary>
    public string? AlbumLink(string token) =>
        App.Config.Partage.AlbumConfigured ? App.Config.Partage.AlbumBaseUrl() + "p/" + token : null;

    /// <summary>Lien de la page Wi-Fi locale, null si le serveur local ne tourne pas.</summary>
    public string? LocalLink(string token) => _local.Link(token);

    public void SendEmail(Creation c, EventConfig ev, string email)
    {
        var token = EnsureShared(c, ev);
        var lien = AlbumLink(token) ?? "";
        Outbox.EnqueueMessage(new MessageJob
        {
            Canal = "email",
            Destinataire = email,
            Jeton = token,
            Objet = Fill(ev.Partage.ObjetEmail, ev).Replace("{lien}", lien),
            Texte = Fill(ev.Partage.MessageEmail, ev).Replace("{lien}", lien),
            PieceJointe = c.Fichiers.FirstOrDefault(),
        });
    }

    public void SendSms(Creation c, EventConfig ev, string phone)
    {
        var token = EnsureShared(c, ev);
        Outbox.EnqueueMessage(new MessageJob
        {
            Canal = "sms",
            Destinataire = phone,
            Jeton = token,
            Texte = Fill(ev.Partage.MessageSms, ev).Replace("{lien}", AlbumLink(token) ?? ""),
        });
    }

    /// <summary>Ménage RGPD au démarrage : registre des accords et liens de la page Wi-Fi locale.</summary>
    public void Cleanup(EventConfig ev)
    {
        ConsentRegister.Purge(ev.Partage.ConservationDonneesJours);
        _local.Cleanup(ev.Partage.ConservationAlbumJours);
    }

    /// <summary>Applique les réglages enregistrés : serveur Wi-Fi local, nouvelles clés d'envoi.</summary>
    public void ApplySettings()
    {
        var wifi = App.Config.Partage.WifiLocal;
        if (wifi.Active) _local.Start(wifi.Port);
        else _local.Stop();
        Outbox.Kick();
    }

    public void Dispose()
    {
        Outbox.Dispose();
        _local.Dispose();
    }

    /// <summary>Remplit {evenement} et {organisateur} dans un texte de l'événement.</summary>
    public static string Fill(string text, EventConfig ev) =>
        text.Replace("{evenement}", ev.Nom).Replace("{organisateur}", ev.Rgpd.Organisateur);

    /// <summary>Contenu du QR code de connexion au Wi-Fi de la borne (format WIFI: des téléphones).</summary>
    public static string WifiQrPayload(WifiLocalConfig wifi)
    {
        static string Esc(string v) => Regex.Replace(v, @"([\\;,:""])", @"\$1");
        return string.IsNullOrEmpty(wifi.MotDePasse)
            ? $"WIFI:T:nopass;S:{Esc(wifi.Nom)};;"
            : $"WIFI:T:WPA;S:{Esc(wifi.Nom)};P:{Esc(wifi.MotDePasse)};;";
    }

    /// <summary>Galerie privée de l'événement, null si elle est coupée ou sans album.</summary>
    public static string? GalleryLink(EventConfig ev)
    {
        var baseUrl = App.Config.Partage.AlbumBaseUrl();
        return ev.Partage.Galerie && baseUrl.Length > 0 && !string.IsNullOrEmpty(ev.Partage.GalerieJeton)
            ? baseUrl + "g/" + ev.Partage.GalerieJeton
            : null;
    }

    /// <summary>Site où saisir le code discret : celui de l'événement, à défaut l'hôte de l'album.</summary>
    public static string CodeSite(EventConfig ev)
    {
        if (!string.IsNullOrWhiteSpace(ev.CodeDiscret.Site)) return ev.CodeDiscret.Site.Trim();
        return Uri.TryCreate(App.Config.Partage.AlbumBaseUrl(), UriKind.Absolute, out var uri) ? uri.Host : "";
    }

    /// <summary>Code discret affiché en deux groupes : "ABC-DEF".</summary>
    public static string FormatCode(string code) => code.Length == 6 ? code[..3] + "-" + code[3..] : code;

    public static string NewCode() => RandomText(CodeAlphabet, 6);

    public static string NewGalleryToken() => RandomText(TokenAlphabet, 20);

    public static bool IsValidEmail(string? email) =>
        email is not null && EmailPattern().IsMatch(email.Trim());

    /// <summary>Code postal français : 5 chiffres.</summary>
    public static bool IsValidPostalCode(string? code) =>
        code is not null && PostalPattern().IsMatch(code.Trim());

    /// <summary>
    /// Numéro de portable au format international attendu par Brevo (chiffres, indicatif compris :
    /// 06 12 34 56 78 → 33612345678), null s'il est inutilisable.
    /// </summary>
    public static string? NormalizePhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = Regex.Replace(raw.Trim(), @"[\s.\-()/]", "");
        if (t.StartsWith("00")) t = "+" + t[2..];
        // Portable français : 06 ou 07 et 8 chiffres.
        if (Regex.IsMatch(t, @"^0[67]\d{8}$")) return "33" + t[1..];
        if (Regex.IsMatch(t, @"^\+33[67]\d{8}$")) return t[1..];
        // Numéro étranger complet : + indicatif et 8 à 15 chiffres en tout.
        return Regex.IsMatch(t, @"^\+[1-9]\d{7,14}$") && !t.StartsWith("+33") ? t[1..] : null;
    }

    private static string RandomText(string alphabet, int length)
    {
        var sb = new StringBuilder(length);
        for (var i = 0; i < length; i++) sb.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        return sb.ToString();
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
    [GeneratedRegex(@"^\d{5}$")]
    private static partial Regex PostalPattern();
}
