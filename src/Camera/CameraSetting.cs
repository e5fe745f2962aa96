namespace NorlaZa.Borne.Camera;

/// <summary>
/// Un réglage d'appareil photo lu depuis son catalogue PTP (GetDevicePropDesc) : valeur courante,
/// valeurs autorisées par le constructeur (au moins la valeur courante), droit d'écriture.
/// </summary>
public sealed class CameraSetting
{
    public ushort Code { get; init; }
    public string Name { get; init; } = "";
    public long Current { get; init; }
    public bool Writable { get; init; }
    /// <summary>
    /// Never empty when built by ParseDescriptor: it then holds at least the current value.
    /// </summary>
    public IReadOnlyList<long> Allowed { get; init; } = Array.Empty<long>();

    /// <summary>Libellé d'affichage d'une valeur du catalogue.</summary>
    public string Label(long value) => CameraSettings.Format(Code, value);
}
