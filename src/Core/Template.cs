using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Modèle d'impression. Un dossier = un modèle, avec son <c>modele.json</c> et ses
/// images.
/// </summary>
public sealed class TemplateConfig
{
    public string Nom { get; set; } = "Classique";
    /// <summary>
    /// At 300 dpi, 1800 px is 15 cm and 1200 px is 10 cm.
    /// </summary>
    public int Largeur { get; set; } = 1800;    // px à 300 dpi, 1800x1200 = 15x10 cm
    public int Hauteur { get; set; } = 1200;
    public string CouleurFond { get; set; } = "#FFFFFF";
    public string? Fond { get; set; }
    public string? Cadre { get; set; }
    public List<PhotoSlot> Photos { get; set; } = new();
    public bool HotFolderDirect { get; set; } = true;

    /// <summary>Tirage bandelette au lieu de l'image complète classique.</summary>
    public bool Bandelette { get; set; }

    /// <summary>Tirage panoramique au lieu de la grille classique. <see cref="Bandelette"/> prime s'ils sont cochés tous les deux.</summary>
    public bool Panoramique { get; set; }

    public string? DossierHotFolder { get; set; }

    /// <summary>
    /// Type de tirage : bandelette, panoramique ou standard.
    /// </summary>
    [JsonIgnore]
    public string TypeTirage => Bandelette ? "bandelette" : Panoramique ? "panoramique" : "standard";

    /// <summary>
    /// Vrai quand les calques portent leur propre rang d'empilement (voir <see cref="TemplateLayers"/>).
    /// </summary>
    public bool CalquesOrdonnes { get; set; }

    /// <summary>Rang du cadre dans cet empilement, plus il est grand, plus le calque passe devant.</summary>
    public int OrdreCadre { get; set; }

    public List<TemplateText> Textes { get; set; } = new();
    public List<TemplateImage> Images { get; set; } = new();
    [JsonIgnore] public string Dossier { get; set; } = "";

    [JsonIgnore]
    public string Identifiant => Path.GetFileName(Dossier);

    /// <summary>Chemin d'une image ou d'un fond du modèle, ou null s'ils n'existent pas.</summary>
    public string? FilePath(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var p = Path.Combine(Dossier, name);
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Returns null when the folder has no modele.json or the file cannot be read; errors are
    /// logged, not thrown.
    /// </summary>
    public static TemplateConfig? Load(string folder)
    {
        var file = Path.Combine(folder, "modele.json");
        if (!File.Exists(file)) return null;
        try
        {
            var t = Json.Load<TemplateConfig>(file);
            // Dossier is ignored by JSON, so it is set after loading; FilePath and Identifiant
            // depend on it.
            t.Dossier = folder;
            // A template with no photo slot gets one covering the whole canvas, so every loaded
            // template has at least one slot.
            if (t.Photos.Count == 0)
            {
                t.Photos.Add(new PhotoSlot { X = 0, Y = 0, Largeur = t.Largeur, Hauteur = t.Hauteur });
            }
            return t;
        }
        catch (Exception ex)
        {
            Log.Error("Modèle illisible : " + file, ex);
            return null;
        }
    }

    /// <summary>Tous les modèles de l'événement, triés par nom.</summary>
    public static IReadOnlyList<TemplateConfig> LoadAll()
    {
        if (!Directory.Exists(Paths.TemplatesDir)) return Array.Empty<TemplateConfig>();
        // Unreadable folders are dropped; the rest are sorted by name in the current culture,
        // ignoring case.
        return Directory.GetDirectories(Paths.TemplatesDir)
            .Select(Load)
            .Where(t => t is not null)
            .Select(t => t!)
            .OrderBy(t => t.Nom, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// Bloc de texte libre d'un modèle, posé par le studio avec sa police, son gras et son italique.
/// </summary>
public sealed class TemplateText
{
    public string Texte { get; set; } = "Texte";
    public int X { get; set; }
    public int Y { get; set; }
    public int Largeur { get; set; } = 800;          // boîte du bloc, en px
    public double Taille { get; set; } = 80;
    public string Couleur { get; set; } = "#1E2B2B";
    public string Police { get; set; } = "Nunito";
    public bool Gras { get; set; } = true;
    public bool Italique { get; set; }
    public double Rotation { get; set; }
    public string Alignement { get; set; } = "centre";
    public int Ordre { get; set; }
}

/// <summary>Image collée dans le modèle (logo, illustration), positionnée en pixels sur le canevas.</summary>
public sealed class TemplateImage
{
    public string Fichier { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Largeur { get; set; }
    public int Hauteur { get; set; }
    public double Rotation { get; set; }
    public bool SousCadre { get; set; }
    public int Ordre { get; set; }
}

/// <summary>Emplacement d'une photo dans le modèle, coordonnées en pixels sur le canevas.</summary>
public sealed class PhotoSlot
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Largeur { get; set; }
    public int Hauteur { get; set; }
    public double Rotation { get; set; }
    public int Ordre { get; set; }
}

/// <summary>
/// Ordre d'empilement des calques d'un modèle : photos, images, cadre et textes.
/// </summary>
public static class TemplateLayers
{
    public const string Frame = "cadre";

    /// <summary>Calques d'un modèle, triés par rang si <see cref="TemplateConfig.CalquesOrdonnes"/>, sinon dans l'ordre par défaut.</summary>
    public static List<object> Ordered(TemplateConfig t)
    {
        // Default order, back to front: photos, images under the frame, the frame, other images,
        // then texts.
        var objects = new List<object>();
        objects.AddRange(t.Photos);
        objects.AddRange(t.Images.Where(i => i.SousCadre));
        objects.Add(Frame);
        objects.AddRange(t.Images.Where(i => !i.SousCadre));
        objects.AddRange(t.Textes);
        // Without CalquesOrdonnes the Ordre values are ignored and this default order is returned.
        if (!t.CalquesOrdonnes) return objects;

        // The default position breaks ties, so layers with equal ranks, e.g. all 0 in a new file,
        // keep the default order.
        return objects
            .Select((o, i) => (o, i))
            .OrderBy(x => OrderOf(t, x.o))
            .ThenBy(x => x.i)
            .Select(x => x.o)
            .ToList();
    }

    /// <summary>
    /// Anything that is not a photo, image or text is the frame marker and takes OrdreCadre.
    /// </summary>
    private static int OrderOf(TemplateConfig t, object o) => o switch
    {
        PhotoSlot p => p.Ordre,
        TemplateImage i => i.Ordre,
        TemplateText x => x.Ordre,
        _ => t.OrdreCadre,
    };

    /// <summary>Renumérote les calques dans l'ordre donné ; les images placées avant le cadre passent sous le cadre.</summary>
    public static void Apply(TemplateConfig t, IReadOnlyList<object> order)
    {
        // When the frame is not in the list, iCadre is -1 and every image ends up above the frame.
        var iCadre = order.ToList().IndexOf(Frame);
        for (var i = 0; i < order.Count; i++)
        {
            // Ranks start at 1 and follow the list position, so the first item is at the back.
            var rang = i + 1;
            switch (order[i])
            {
                case PhotoSlot p:
                    p.Ordre = rang;
                    break;
                case TemplateImage img:
                    img.Ordre = rang;
                    // SousCadre is rebuilt from position so the default order in Ordered agrees
                    // with the new ranks.
                    img.SousCadre = iCadre >= 0 && i < iCadre;
                    break;
                case TemplateText txt:
                    txt.Ordre = rang;
                    break;
                default:
                    t.OrdreCadre = rang;
                    break;
            }
        }
        // Set last so later loads sort by the ranks just written.
        t.CalquesOrdonnes = true;
    }
}
