namespace NorlaZa.Borne.Imaging;

/// <summary>
/// Les montages d'une séance rendus avec chaque filtre proposé à l'invitée : le fichier de chaque
/// filtre, la tâche qui le rend, et le filtre dont le montage tient lieu de composite.
/// </summary>
public sealed class FilterVariants
{
    /// <summary>Chemin du montage de la séance, remplacé par la variante choisie.</summary>
    public string Composite { get; init; } = "";
    public IReadOnlyList<PhotoFilter> Offered { get; init; } = [];
    /// <summary>Identifiant du filtre du montage actuel.</summary>
    public string Current { get; set; } = "";
    /// <summary>Par identifiant de filtre : vrai quand sa variante est rendue.</summary>
    public Dictionary<string, Task<bool>> Ready { get; } = new();
    /// <summary>Par identifiant de filtre : le fichier de sa variante.</summary>
    public Dictionary<string, string> Files { get; } = new();
}
