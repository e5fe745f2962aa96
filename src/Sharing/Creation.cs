namespace NorlaZa.Borne.Sharing;

/// <summary>Une création de l'invité à partager : son type, ses fichiers et son code discret.</summary>
public sealed class Creation
{
    /// <summary>"photo", "gif", "boomerang" ou "video".</summary>
    public string Type { get; set; } = "photo";
    /// <summary>Fichiers à partager, le principal en premier.</summary>
    public List<string> Fichiers { get; } = new();
    /// <summary>Code discret imprimé sur la photo, pour la retrouver sur l'album.</summary>
    public string? Code { get; set; }
}
