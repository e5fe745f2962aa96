using System.Text.Json.Serialization;

namespace NorlaZa.Borne.Updates;

/// <summary>Ce que le serveur dit de la mise à jour disponible.</summary>
public sealed class UpdateOffer
{
    public string Version { get; set; } = "";
    public long Taille { get; set; }
    public long TailleGz { get; set; }
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Auto { get; set; } = true;

    /// <summary>Adresse complète du fichier à télécharger, non lue dans la réponse du serveur.</summary>
    [JsonIgnore]
    public string Url { get; set; } = "";
}
