namespace NorlaZa.Borne.Camera.Wpd;

/// La réponse d'une requête PTP – code, paramètres et données.
internal readonly record struct MtpResponse(ushort Code, uint[] Params, byte[] Data)
{
    /// <summary>
    /// Only 0x2001 counts as success; any other code, busy included, is not OK.
    /// </summary>
    public bool IsOk => Code == Ptp.RespOk;
}
