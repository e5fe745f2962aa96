using NorlaZa.Borne.UI;

namespace NorlaZa.Borne.Remote;

/// <summary>Actions exposees par l'appli WPF a la telecommande distante.</summary>
public interface IRemoteHost
{
    Dictionary<string, object?> CollectStatus();
    bool IsIdle { get; }
    /// <summary>
    /// A false result means maintenance did not start; pair EndMaintenance only with a true result.
    /// </summary>
    bool TryBeginMaintenance();
    void EndMaintenance();
    void ApplySettings(RemoteSettings settings);
    string InstallEvent(string zipPath);
    void RestartApp();
    void RebootPc();
    void QuitForUpdate();
    byte[]? NewPreview();
    string RustDeskId();
}

/// <summary>Réglages envoyés par le tableau de bord, dans l'ordre où RemoteAgent les lit.</summary>
public sealed record RemoteSettings(bool PaymentActive, int PriceCents, int PriceIaCents, bool IaActive, bool PauseActive, string PauseMessage);
