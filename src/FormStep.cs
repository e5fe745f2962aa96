namespace NorlaZa.Borne;

/// <summary>Un champ du formulaire de partage : adresse, numéro, question du questionnaire ou consentement.</summary>
public sealed class FormStep
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>"email", "telephone", "texte", "codepostal", "nombre", "choix", "ouinon" ou "consentement".</summary>
    public string Type { get; set; } = "";
    public bool Required { get; set; }
    public List<string> Options { get; set; } = new();
    /// <summary>Question du questionnaire de l'événement (sa réponse part avec le consentement).</summary>
    public bool IsQuestion { get; set; }
    public string Value { get; set; } = "";
}
