namespace NorlaZa.Borne.Camera;

/// <summary>
/// Un appareil photo accessible par notre stack USB.
/// Toutes les méthodes sont appelées depuis le thread dédié de l'appareil : pas de Dispatcher, pas de Task.
/// </summary>
public interface ICameraDevice : IDisposable
{
    /// <summary>Marque et modèle tels qu'annoncés par l'appareil.</summary>
    string Description { get; }

    /// <summary>
    /// Both calls are made only from the service's camera thread; the service tracks whether live
    /// view is running.
    /// </summary>
    void StartLiveView();
    void StopLiveView();

    /// <summary>Une frame JPEG de l'aperçu, ou null si rien n’est disponible pour l’instant (ne bloque pas longtemps).</summary>
    byte[]? GetLiveViewFrame();

    /// <summary>Déclenche la prise de vue et renvoie l’image finale (JPEG).</summary>
    byte[] Capture();

    /// <summary>Niveau de batterie en pourcentage, ou null si non exposé.</summary>
    int? GetBatteryLevel();

    /// <summary>Réglages exposés par l'appareil (parfois vide) — chaque marque surcharge le catalogue.</summary>
    IReadOnlyList<CameraSetting> ReadSettings() => Array.Empty<CameraSetting>();

    /// <summary>Applique une valeur du catalogue ; renvoie null si la réponse est OK, sinon un message d'erreur affichable.</summary>
    string? ApplySetting(ushort code, long value) => "Réglage non pris en charge par cet appareil.";
}
