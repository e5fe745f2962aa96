/*
 * Enumerates five output kinds: photo, GIF, boomerang, video and PhotoIa.
 */
namespace NorlaZa.Borne;

public enum GuestFormat
{
    Photo,
    Gif,
    Boomerang,
    Video,
    PhotoIa,
}
