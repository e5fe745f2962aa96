/*
 * Holds the settings of one event, read from Paths.EventFile through Json.Load. Each section is a
 * plain class with settable properties; their initializers give the values a new instance starts
 * with, and that instance is what Load returns when reading fails. Load also moves the old
 * marketing flag into the list of consent boxes before the caller sees the result. AssetPath looks
 * up file names in the event folder. DefaultAssets.EnsureInstalled reads Id and VersionDemo to
 * decide whether the demo event is installed again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Réglages d'un événement, tirés du dossier <c>evenement\</c>.
/// Point d'entrée : <see cref="Load"/> + <see cref="AssetPath"/>.
/// </summary>
public sealed class EventConfig
{
    /// <summary>
    /// DefaultAssets.EnsureInstalled checks for this "demo" value. An event with any other Id is
    /// never replaced by the demo package, whatever its VersionDemo says.
    /// </summary>
    public string Id { get; set; } = "demo";
    public string Nom { get; set; } = "Démonstration";

    /// <summary>Version du package de démonstration posé sur cette borne. Absente ou inférieure à DefaultAssets.DemoVersion : l'événement démo est reposé.</summary>
    public int? VersionDemo { get; set; }
    public AccueilConfig Accueil { get; set; } = new();
    public CouleursConfig Couleurs { get; set; } = new();
    public FormatsConfig Formats { get; set; } = new();
    public FiltresConfig Filtres { get; set; } = new();
    public IaEvenementConfig Ia { get; set; } = new();
    public CodeDiscretConfig CodeDiscret { get; set; } = new();
    public AnimationsConfig Animations { get; set; } = new();
    public PartageConfig Partage { get; set; } = new();
    public RgpdConfig Rgpd { get; set; } = new();
    public QuestionnaireConfig Questionnaire { get; set; } = new();

    /// <summary>Date de l'événement.</summary>
    public string? Date { get; set; }

    /// <summary>
    /// The countdown length is in seconds. The default of 3 gives a three-second countdown before
    /// the shot.
    /// </summary>
    public int CompteARebours { get; set; } = 3;            // secondes
    public int CompteAReboursOpacite { get; set; } = 35;
    public string Modele { get; set; } = "classique";
    public List<string> ModelesProposes { get; set; } = new();

    /// <summary>Réglages de l'appareil forcés par l'évènement.</summary>
    public ReglagesBorneEvenement? ReglagesBorne { get; set; }

    public ImpressionConfig Impression { get; set; } = new();
    public bool MiroirLiveView { get; set; } = true;   // effet miroir sur le live view seulement
    public bool MiroirPhoto { get; set; } = false;

    public static EventConfig Load()
    {
        try
        {
            // Any exception from reading or parsing falls through to the catch below. The
            // migration only runs on a file that was read successfully.
            var c = Json.Load<EventConfig>(Paths.EventFile);
            // Migration : l'ancienne case marketing (bool + texte fixe) devient une case
            // personnalisable comme les autres (texte modifiable dans le studio).
            if (c.Rgpd.ConsentementMarketing && c.Rgpd.Cases.Count == 0)
            {
                // This only happens when the flag is set and no boxes exist yet. The marketing
                // text is copied unchanged, so a placeholder like {organisateur} stays in the box
                // text.
                c.Rgpd.Cases.Add(new CaseConfig { Id = "marketing", Texte = c.Rgpd.TexteMarketing });
            }
            // The flag is cleared in every case, even when Cases already had entries and nothing
            // was added. The next Save writes the migrated form, so the migration cannot add a
            // second "marketing" box.
            c.Rgpd.ConsentementMarketing = false;
            return c;
        }
        catch (Exception ex)
        {
            Log.Error("evenement.json illisible, réglages par défaut utilisés", ex);
            // The caller gets defaults with Id "demo" and no VersionDemo. A later Save would write
            // these defaults over the unreadable file.
            return new EventConfig();
        }
    }

    public void Save() => Json.Save(Paths.EventFile, this);

    /// <summary>Chemin complet d'un asset, ou null s'il n'est pas posé dans <c>evenement\</c>.</summary>
    public static string? AssetPath(string? fileName)
    {
        // Null, empty or whitespace-only names return null before any file access. Callers can
        // pass an optional setting straight in.
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var path = Path.Combine(Paths.EventDir, fileName);
        return File.Exists(path) ? path : null;
    }
}

public sealed class AccueilConfig
{
    public string? Image { get; set; }
    public string Titre { get; set; } = "Prêts à sourire ?";
    public string SousTitre { get; set; } = "Touchez l'écran pour commencer";
    public string Ajustement { get; set; } = "remplir";
    public bool TextesSurImage { get; set; } = true;
}

public sealed class CouleursConfig
{
    public string Principale { get; set; } = "#1FB5AE";
    public string Accent { get; set; } = "#F6C453";
    public string Fond { get; set; } = "#FFFFFF";
    public string Texte { get; set; } = "#1E2B2B";
}

public sealed class FormatsConfig
{
    public bool Photo { get; set; } = true;
    public bool Gif { get; set; } = true;
    public bool Boomerang { get; set; } = true;
    public bool Video { get; set; }
}

public sealed class CodeDiscretConfig
{
    public bool Actif { get; set; }
    public string? Site { get; set; }
    public string Position { get; set; } = "bas_droite";
    public string Texte { get; set; } = "{site} · code {code}";
}

public sealed class StyleIa
{
    public string Nom { get; set; } = "";
    public string Consigne { get; set; } = "";
}

public sealed class IaEvenementConfig
{
    /// <summary>
    /// The text starts with a space so it can follow another sentence without running into it.
    /// </summary>
    public const string Ressemblance = " Keep every person recognizable: same faces, facial features, skin tone, expressions, hairstyle, number of people and poses. Do not add or remove people. No text, no watermark.";

    /// <summary>
    /// A new instance starts with six styles. Each style pairs a display name with an English
    /// instruction.
    /// </summary>
    public List<StyleIa> Styles { get; set; } = new()
    {
        new StyleIa { Nom = "Super-héros", Consigne = "Transform the people in this photo into epic comic-book superheroes with colorful costumes and capes, dramatic city skyline at sunset in the background, cinematic lighting." },
        new StyleIa { Nom = "Dessin animé", Consigne = "Turn this photo into a high-quality 3D animated movie still, Pixar-like style, soft lighting, vibrant colors, cheerful atmosphere." },
        new StyleIa { Nom = "Peinture", Consigne = "Repaint this photo as a classical oil painting in a gilded museum portrait style, visible brush strokes, warm Rembrandt lighting." },
        new StyleIa { Nom = "Années 80", Consigne = "Restyle this photo as a fun 1980s portrait: neon colors, big hair, retro outfits, laser background, vintage film grain." },
        new StyleIa { Nom = "Bande dessinée", Consigne = "Turn this photo into a Franco-Belgian comic book panel, clean ink lines, flat bright colors, ligne claire style." },
        new StyleIa { Nom = "Marins bretons", Consigne = "Dress the people as Breton sailors with striped marinière shirts and sailor caps, on a fishing boat in a Brittany harbor with lighthouses, golden hour, photorealistic." },
    };
}

public sealed class FiltresConfig
{
    public bool ChoixInvite { get; set; }
    public string ParDefaut { get; set; } = "couleur";
    /// <summary>
    /// The default filter, "couleur", is also the first entry of the proposed list.
    /// </summary>
    public List<string> Proposes { get; set; } = new() { "couleur", "noir_blanc", "sepia", "vintage" };
}

public sealed class PartageConfig
{
    public bool Qr { get; set; } = true;
    public bool Email { get; set; } = true;
    public bool Sms { get; set; }
    public bool Galerie { get; set; }
    public string? GalerieJeton { get; set; }
    /// <summary>
    /// Retention is counted in days. The album keeps items 90 days by default, while
    /// ConservationDonneesJours defaults to 30.
    /// </summary>
    public int ConservationAlbumJours { get; set; } = 90;
    public int ConservationDonneesJours { get; set; } = 30;
    public bool GalerieSurAccueil { get; set; } = true;
    /// <summary>
    /// The email and SMS templates below contain the {evenement} and {lien} placeholders.
    /// </summary>
    public string ObjetEmail { get; set; } = "Votre souvenir de {evenement} 📸";
    public string MessageEmail { get; set; } = "Bonjour,\n\nVoici votre création réalisée sur la borne Studio Souvenir lors de {evenement}.\nVous pouvez la voir et la télécharger ici : {lien}\n\nÀ très vite !";
    public string MessageSms { get; set; } = "Votre souvenir de {evenement} : {lien} - Studio Souvenir";
}

public sealed class RgpdConfig
{
    public string Organisateur { get; set; } = "Studio Souvenir";
    public string ContactDroits { get; set; } = "contact@photobooth.example";
    public string? UrlConfidentialite { get; set; }
    public bool ConsentementMarketing { get; set; }
    /// <summary>
    /// This text is only used by the migration in Load, which copies it into a consent box when
    /// ConsentementMarketing is set.
    /// </summary>
    public string TexteMarketing { get; set; } = "J'accepte de recevoir des informations et offres de {organisateur}.";
    /// <summary>
    /// The Load migration adds a box with Id "marketing" here. Obligatoire defaults to false for
    /// each box.
    /// </summary>
    public List<CaseConfig> Cases { get; set; } = new();
}

public sealed class CaseConfig
{
    public string Id { get; set; } = "";
    public string Texte { get; set; } = "";
    public bool Obligatoire { get; set; }
}

public sealed class QuestionnaireConfig
{
    public bool Actif { get; set; }
    public bool PourQrAussi { get; set; }
    public string Titre { get; set; } = "Quelques questions avant d'envoyer votre photo";
    /// <summary>
    /// Of the three default questions, only the email question is mandatory. Each question's Type
    /// names the kind of field: "texte", "email" or "codepostal".
    /// </summary>
    public List<QuestionConfig> Questions { get; set; } = new()
    {
        new QuestionConfig { Id = "prenom", Libelle = "Votre prénom", Type = "texte", Obligatoire = false },
        new QuestionConfig { Id = "email", Libelle = "Votre adresse email", Type = "email", Obligatoire = true },
        new QuestionConfig { Id = "code_postal", Libelle = "Votre code postal", Type = "codepostal", Obligatoire = false },
    };
}

public sealed class QuestionConfig
{
    public string Id { get; set; } = "question";
    public string Libelle { get; set; } = "Question";
    public string Type { get; set; } = "texte";
    public bool Obligatoire { get; set; }
    public List<string> Options { get; set; } = new();
}

public sealed class AnimationsConfig
{
    /// <summary>
    /// With the defaults, 4 photos shown 500 ms each make a two-second GIF loop.
    /// </summary>
    public int GifPhotos { get; set; } = 4;
    public int GifDelaiMs { get; set; } = 500;
    public double BoomerangSecondes { get; set; } = 2;
    public int VideoSecondesMax { get; set; } = 15;
    public bool VideoSon { get; set; } = true;
    public string? Cadre { get; set; }
}

public sealed class ImpressionConfig
{
    public bool Active { get; set; } = true;
    public bool Automatique { get; set; }
    public int CopiesParDefaut { get; set; } = 1;
    /// <summary>
    /// By default a guest gets 1 copy and may ask for at most 2.
    /// </summary>
    public int CopiesMax { get; set; } = 2;
    /// <summary>
    /// LimiteEvenement starts at 0 because no initializer sets it.
    /// </summary>
    public int LimiteEvenement { get; set; }
    public int ReprisesMax { get; set; } = 1;
}

/// <summary>Réglages de l'appareil de la borne, recopiés dans l'événement quand il est enregistré.</summary>
public sealed class ReglagesBorneEvenement
{
    /// <summary>
    /// This has the same shape as BorneConfig.ReglagesAppareil and MiseAuPointAuto, a
    /// string-to-long map plus a flag. That lets the booth's camera settings be copied into the
    /// event.
    /// </summary>
    public Dictionary<string, long> ReglagesAppareil { get; set; } = new();
    public bool MiseAuPointAuto { get; set; } = true;
}
