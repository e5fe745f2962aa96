namespace NorlaZa.Borne.Camera;

/// <summary>État du boîtier actif.</summary>
public enum CameraState
{
    /// <summary>
    /// Still looking for a camera to open.
    /// </summary>
    Searching,
    Ready,
    Disconnected,
}
