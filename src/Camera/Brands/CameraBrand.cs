namespace NorlaZa.Borne.Camera.Brands;

/// <summary>Marque du boîtier reconnu.</summary>
internal enum CameraBrand
{
    /// <summary>
    /// No known brand was recognised.
    /// </summary>
    Unknown,
    Nikon,
    Canon,
    Sony,
    Fujifilm,
    Panasonic,
    Olympus,
}
