namespace NorlaZa.Borne.Core;

/// <summary>Ticket imprimé depuis ce poste (tickets.json) : une photo offerte, « photo » ou « ia ».</summary>
public sealed class Ticket
{
    public string Code { get; set; } = "";
    public string Type { get; set; } = "photo";

    /// <summary>Date locale d'utilisation ; null tant que le ticket n'a pas servi.</summary>
    public DateTime? Utilise { get; set; }
}
