using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NorlaZa.Borne.Imaging;

/// <summary>
/// Effet couleur proposé à l'invitée. Une seule instance par identifiant (les écrans comparent
/// avec == et Distinct) ; les identifiants sont ceux de <c>FiltresConfig</c>.
/// </summary>
public sealed class PhotoFilter
{
    public static readonly PhotoFilter Couleur = new("couleur", "Couleur");
    public static readonly PhotoFilter NoirBlanc = new("noir_blanc", "Noir & blanc");
    public static readonly PhotoFilter Sepia = new("sepia", "Sépia");
    public static readonly PhotoFilter Vintage = new("vintage", "Vintage");

    public static IEnumerable<PhotoFilter> All { get; } = [Couleur, NoirBlanc, Sepia, Vintage];

    public string Id { get; }
    public string Nom { get; }

    /// <summary>Vrai pour la couleur d'origine : rien à appliquer.</summary>
    public bool IsNone => this == Couleur;

    private PhotoFilter(string id, string nom) { Id = id; Nom = nom; }

    /// <summary>Le filtre de cet identifiant ; un identifiant inconnu ou vide donne la couleur d'origine.</summary>
    public static PhotoFilter ById(string? id) => All.FirstOrDefault(f => f.Id == id) ?? Couleur;

    public override string ToString() => Nom;
}

/// <summary>Applique un <see cref="PhotoFilter"/> aux pixels BGRA (aperçu, montage, animations).</summary>
public static class Filters
{
    /// <summary>Filtre en place un tampon BGRA (ou BGR avec bytesPerPixel 3) ; l'alpha est gardé.</summary>
    public static void Apply(byte[] pixels, int width, int height, int stride, int bytesPerPixel, PhotoFilter filter)
    {
        if (filter.IsNone) return;
        for (var y = 0; y < height; y++)
        {
            var i = y * stride;
            for (var x = 0; x < width; x++, i += bytesPerPixel)
            {
                double b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                double nr, ng, nb;
                if (filter == PhotoFilter.NoirBlanc)
                {
                    nr = ng = nb = 0.299 * r + 0.587 * g + 0.114 * b;
                }
                else if (filter == PhotoFilter.Sepia)
                {
                    nr = 0.393 * r + 0.769 * g + 0.189 * b;
                    ng = 0.349 * r + 0.686 * g + 0.168 * b;
                    nb = 0.272 * r + 0.534 * g + 0.131 * b;
                }
                else
                {
                    // Vintage : couleurs adoucies et réchauffées, noirs relevés, comme un tirage passé.
                    var l = 0.299 * r + 0.587 * g + 0.114 * b;
                    nr = 40 + 0.85 * (0.6 * r + 0.4 * l);
                    ng = 25 + 0.85 * (0.6 * g + 0.4 * l);
                    nb = 20 + 0.75 * (0.6 * b + 0.4 * l);
                }
                pixels[i] = Clamp(nb);
                pixels[i + 1] = Clamp(ng);
                pixels[i + 2] = Clamp(nr);
            }
        }
    }

    /// <summary>Filtre une image GDI+ en place.</summary>
    public static void Apply(Bitmap bitmap, PhotoFilter filter)
    {
        if (filter.IsNone) return;
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            Apply(bytes, data.Width, data.Height, data.Stride, 4, filter);
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        }
        finally { bitmap.UnlockBits(data); }
    }

    private static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
}
