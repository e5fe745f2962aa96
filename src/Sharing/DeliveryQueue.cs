using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Sharing;

/// <summary>
/// Job d'envoi d'un album, avec son nombre d'essais et la date du prochain essai.
/// </summary>
public sealed class AlbumJob
{
    public string Code { get; set; }
    public string Type { get; set; } = "photo";
    public List<string> Fichiers { get; set; } = new();
    public string Evenement { get; set; } = "";
    public string Organisateur { get; set; } = "";
    public string? Galerie { get; set; }
    public string Contact { get; set; } = "";
    public string Jeton { get; set; } = "";
    /// <summary>
    /// Retention period in days, 90 by default.
    /// </summary>
    public int ConservationJours { get; set; } = 90;
    public DateTime Cree { get; set; } = DateTime.Now;
    /// <summary>
    /// Attempt counter, paired with ProchainEssai for the next attempt. The retry policy that uses
    /// them lives elsewhere.
    /// </summary>
    public int Essais { get; set; }
    public DateTime? ProchainEssai { get; set; }
}

/// <summary>Message à envoyer par un canal donné (e-mail par défaut).</summary>
public sealed class MessageJob
{
    /// <summary>
    /// A new job gets a unique 32-character hex id with no dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Canal { get; set; } = "email";
    public string Destinataire { get; set; } = "";
    public string Jeton { get; set; } = "";
    public string Objet { get; set; } = "";
    public string Texte { get; set; } = "";
    public string? PieceJointe { get; set; }
    public DateTime Cree { get; set; } = DateTime.Now;
    public int Essais { get; set; }
    public DateTime? ProchainEssai { get; set; }
}
