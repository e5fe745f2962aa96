namespace NorlaZa.Borne.Camera;

/// <summary>L'appareil a été débranché, éteint ou suspendu : la prise de vue en cours est perdue.</summary>
public sealed class CameraDisconnectedException : Exception
{
    /// <summary>
    /// The service drops the device and fails any pending capture when this is thrown.
    /// </summary>
    public CameraDisconnectedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>L'appareil a répondu, mais une opération a échoué (ouverture de session refusée, capture refusée…).</summary>
public sealed class CameraOperationException : Exception
{
    /// <summary>
    /// Defaults to 0 when the failure has no device response code.
    /// </summary>
    public ushort Code { get; }
    public CameraOperationException(string message, ushort code = 0) : base(message) => Code = code;
}
