using System.Windows;
using System.Windows.Media;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne;

/// <summary>
/// Couleurs de l'évènement du jour, appliquées aux ressources de l'interface.
/// </summary>
public static class Theme
{
    public static Color Primary { get; private set; } = Color.FromRgb(31, 181, 174);
    public static Color Text { get; private set; } = Color.FromRgb(30, 43, 43);
    public static Color Background { get; private set; } = Colors.White;

    /// <summary>Applique les couleurs du jour à l'interface.</summary>
    public static void Apply(EventConfig ev)
    {
        // Each colour falls back to its default when the event value is empty or unreadable, so a
        // bad entry never leaves a brush unset.
        Primary = Parse(ev.Couleurs.Principale, Color.FromRgb(31, 181, 174));
        Background = Parse(ev.Couleurs.Fond, Colors.White);
        Text = Parse(ev.Couleurs.Texte, Color.FromRgb(30, 43, 43));
        // Relative luminance from 0 to 1; a background below 0.45 counts as dark and switches the
        // surfaces to translucent white.
        var dark = Luminance(Background) < 0.45;

        var r = Application.Current.Resources;
        r["PrimaryBrush"] = Brush(Primary);
        // Alpha 0x1F (about 12%) gives a faint tint of the primary colour for highlights.
        r["PrimarySoftBrush"] = Brush(Color.FromArgb(0x1F, Primary.R, Primary.G, Primary.B));
        // Text on the primary colour turns dark when the primary is bright (above 0.62), otherwise
        // white. The default teal (31,181,174) gives about 0.59, so it takes white text.
        r["OnPrimaryBrush"] = Brush(Luminance(Primary) > 0.62 ? Color.FromRgb(30, 43, 43) : Colors.White);
        r["BackgroundBrush"] = Brush(Background);
        r["TextBrush"] = Brush(Text);
        // Muted text is the text colour at alpha 0xB0 (about 69%), so it follows the event
        // colours.
        r["MutedBrush"] = Brush(Color.FromArgb(0xB0, Text.R, Text.G, Text.B));
        r["SurfaceBrush"] = Brush(dark ? Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF) : Colors.White);
        r["SurfaceAltBrush"] = Brush(dark ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF) : Color.FromRgb(241, 245, 245));
        r["LineBrush"] = Brush(dark ? Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF) : Color.FromRgb(220, 228, 228));
    }

    /// <summary>Le smiley des boutons, en sa couleur actuelle. Rendu vectoriel, donc net à toute taille.</summary>
    public static DrawingImage Smiley(Color color)
    {
        var brush = Brush(color);
        var stroke = new Pen(brush, 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        stroke.Freeze();
        var g = new DrawingGroup();
        // A transparent 100×100 square fixes the drawing bounds, so the image keeps its size and
        // centring whatever the strokes cover.
        g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, Geometry.Parse("M0,0 L100,0 100,100 0,100 Z")));
        g.Children.Add(new GeometryDrawing(null, stroke, new EllipseGeometry(new Point(50, 50), 44, 44)));
        g.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(new Point(35, 40), 6, 7)));
        g.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(new Point(65, 40), 6, 7)));
        // The smile's curve shares the round-capped pen of the circle.
        g.Children.Add(new GeometryDrawing(null, stroke, Geometry.Parse("M28,58 Q50,82 72,58")));
        var image = new DrawingImage(g);
        image.Freeze();
        return image;
    }

    /// <summary>L'icône du logiciel Wellario : carré teal à coins arrondis portant le motif.
    /// Rendu vectoriel, donc net à toute taille (barre des tâches, fenêtres…).</summary>
    public static DrawingImage WellarioIcon()
    {
        var navy = Brush(Color.FromRgb(30, 43, 43));
        var accent = Brush(Color.FromRgb(255, 122, 89));
        var ring = new Pen(navy, 18);
        ring.Freeze();
        var frame = new Pen(accent, 3.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        frame.Freeze();

        // With a scale of 0.68, the motif's 0..100 coordinates span about 68 units; the offsets 16
        // and 11.6 place it inside the 96 tile.
        var motif = new DrawingGroup
        {
            // réduit et centre le motif dans le carré de 96
            Transform = new MatrixTransform(0.68, 0, 0, 0.68, 16, 11.6),
        };
        // barre verticale arrondie
        motif.Children.Add(new GeometryDrawing(navy, null,
            new RectangleGeometry(new Rect(4, 4, 22, 100), 11, 11)));
        // anneau et pastille
        motif.Children.Add(new GeometryDrawing(null, ring,
            new EllipseGeometry(new Point(54, 70), 26, 26)));
        // The white dot is drawn after the ring so that it sits on top.
        motif.Children.Add(new GeometryDrawing(Brushes.White, null,
            new EllipseGeometry(new Point(54, 70), 11, 11)));
        // effet : petit éclair
        motif.Children.Add(new GeometryDrawing(accent, null,
            Geometry.Parse("M77.5,5.4 L65.6,20.1 H72.6 L68.4,30.6 L82.4,14.5 H74.7 Z")));
        // petits traits autour de l'éclair
        motif.Children.Add(new GeometryDrawing(null, frame,
            Geometry.Parse("M85,7 L89,3 M86,20 H90 M66,7 L62,3 M62,16 H57 M83,28 L87,32")));

        var tile = new DrawingGroup();
        tile.Children.Add(new GeometryDrawing(Brush(Color.FromRgb(31, 181, 174)), null,
            new RectangleGeometry(new Rect(0, 0, 96, 96), 24, 24)));
        // The motif is added after the tile so it is painted over the teal square.
        tile.Children.Add(motif);

        var image = new DrawingImage(tile);
        image.Freeze();
        return image;
    }

    /// <summary>Un pinceau figé, partageable sans coût entre les fenêtres.</summary>
    public static SolidColorBrush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>Lit une couleur #rrggbb, repli si la saisie est vide ou fausse.</summary>
    public static Color Parse(string hex, Color fallback)
    {
        try
        {
            // ColorConverter also accepts other formats, such as named colours and #aarrggbb; any
            // exception falls through to the fallback.
            if (!string.IsNullOrWhiteSpace(hex)
                && ColorConverter.ConvertFromString(hex.Trim()) is Color c)
            {
                return c;
            }
        }
        catch (Exception)
        {
        }
        return fallback;
    }

    /// <summary>
    /// Rec. 709 weights; the result is between 0 and 1.
    /// </summary>
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
}
