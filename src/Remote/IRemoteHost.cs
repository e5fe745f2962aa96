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
    byte[] NewPreview();
    string RustDeskId();
}
