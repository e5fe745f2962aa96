/*
 * Checks how kiosk, event and template settings persist: defaults on first start, Save/Load round
 * trips, recovery from a corrupt file, migration of old values, a default photo slot, Secret's
 * protected strings and demo-event installation, each test in a fresh DataFolder.
 */
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class SettingsTests : IDisposable
{
    private readonly DataFolder _data = new();
    public void Dispose() => _data.Dispose();

    [Fact]
    public void KioskSettingsComeBackAfterSave_AndFirstStartGivesDefaultsWithoutError()
    {
        // A first load with no file must log no error and must not create the file; defaults such
        // as operator code "1234" come from the type.
        int errors = Log.ErrorCount;
        var first = BorneConfig.Load();
        Assert.Equal(errors, Log.ErrorCount);
        Assert.Equal("1234", first.CodeOperateur);
        Assert.False(File.Exists(Paths.ConfigFile));

        first.CodeOperateur = "9876";
        first.Paiement.PrixCentimes = 750;
        first.ReglagesAppareil["iso"] = 400;
        first.Partage.BrevoCle = Secret.ProtectString("clé-brevo");
        first.Save();

        var again = BorneConfig.Load();
        Assert.Equal("9876", again.CodeOperateur);
        Assert.Equal(750, again.Paiement.PrixCentimes);
        Assert.Equal(400, again.ReglagesAppareil["iso"]);
        Assert.Equal("clé-brevo", Secret.UnprotectString(again.Partage.BrevoCle));
        Assert.True(again.Partage.BrevoConfigured);
    }

    [Fact]
    public void CorruptSettingsAreLoggedAndReplacedByDefaults()
    {
        // Truncated JSON: Load falls back to defaults, counts exactly one error and writes it to
        // the single log file.
        File.WriteAllText(Paths.ConfigFile, "{ \"CodeOperateur\": ");
        int errors = Log.ErrorCount;
        var c = BorneConfig.Load();
        Assert.Equal("1234", c.CodeOperateur);
        Assert.Equal(errors + 1, Log.ErrorCount);
        Assert.Contains("config.json illisible", Log.LastError);
        var log = Directory.GetFiles(Paths.LogsDir, "*.log").Single();
        Assert.Contains("config.json illisible", File.ReadAllText(log));
    }

    [Fact]
    public void MissingPropertiesKeepDefaults_AndTheOldServerIsMigrated()
    {
        // The old licence server is replaced by DefaultServer while NomBorne is kept, and
        // SmtpPort, absent from the file, keeps its default 587.
        File.WriteAllText(Paths.ConfigFile, "{ \"ServeurLicences\": \"https://legacy.photobooth-old.example/\", \"NomBorne\": \"Borne 7\" }");
        var c = BorneConfig.Load();
        Assert.Equal("Borne 7", c.NomBorne);
        Assert.Equal(BorneConfig.DefaultServer, c.ServeurLicences);
        Assert.Equal(587, c.Partage.SmtpPort);
    }

    [Fact]
    public void EventSettingsRoundTrip_AndTheOldMarketingBoxBecomesACase()
    {
        var ev = EventConfig.Load();
        ev.Nom = "Mariage Léa & Tom";
        ev.CompteARebours = 5;
        // After reload the old box reads false and a single case with id "marketing" takes its
        // place.
        ev.Rgpd.ConsentementMarketing = true;
        ev.ReglagesBorne = new ReglagesBorneEvenement { MiseAuPointAuto = false };
        ev.Save();

        var again = EventConfig.Load();
        Assert.Equal("Mariage Léa & Tom", again.Nom);
        Assert.Equal(5, again.CompteARebours);
        Assert.False(again.ReglagesBorne!.MiseAuPointAuto);
        Assert.False(again.Rgpd.ConsentementMarketing);
        Assert.Equal("marketing", Assert.Single(again.Rgpd.Cases).Id);
    }

    [Fact]
    public void TemplateRoundTrips_AndATemplateWithoutSlotGetsOneOverTheCanvas()
    {
        var folder = Path.Combine(Paths.TemplatesDir, "carre");
        var t = new TemplateConfig { Nom = "Carré", Largeur = 1200, Hauteur = 1200, Bandelette = true };
        t.Textes.Add(new TemplateText());
        // Saved with no photo slot; Load takes Identifiant from the folder name, TypeTirage from
        // Bandelette and adds one slot covering the 1200×1200 canvas.
        Json.Save(Path.Combine(folder, "modele.json"), t);

        var back = TemplateConfig.Load(folder)!;
        Assert.Equal("Carré", back.Nom);
        Assert.Equal("carre", back.Identifiant);
        Assert.Equal("bandelette", back.TypeTirage);
        Assert.Single(back.Textes);
        var slot = Assert.Single(back.Photos);
        Assert.Equal((1200, 1200), (slot.Largeur, slot.Hauteur));
        Assert.Equal("Carré", Assert.Single(TemplateConfig.LoadAll()).Nom);
    }

    [Fact]
    public void SecretGivesOneLineThatOnlyItReads()
    {
        // The protected form is one line without the plain text; Unprotect trims whitespace and
        // returns "" for null, non-base64 text or bytes ProtectString did not make.
        var p = Secret.ProtectString("ligne 1\nligne 2");
        Assert.DoesNotContain('\n', p);
        Assert.DoesNotContain("ligne", p);
        Assert.Equal("ligne 1\nligne 2", Secret.UnprotectString(" " + p + "\n"));
        Assert.Equal("", Secret.UnprotectString(null));
        Assert.Equal("", Secret.UnprotectString("pas du base64 !"));
        Assert.Equal("", Secret.UnprotectString(Convert.ToBase64String(new byte[40])));
    }

    [Fact]
    public void FirstStartInstallsTheDemoEvent_AndAnOlderDemoIsReplacedButNotTheOperatorsEvent()
    {
        DefaultAssets.EnsureInstalled();
        var ev = EventConfig.Load();
        Assert.Equal(("demo", DefaultAssets.DemoVersion), (ev.Id, ev.VersionDemo));
        Assert.Equal(ev.Modele, Assert.Single(TemplateConfig.LoadAll()).Identifiant);

        // An older demo version on the demo event is reinstalled (the name returns to
        // "Démonstration"), but the same old version under another Id is left alone.
        ev.VersionDemo = 1;
        ev.Nom = "ancienne démo";
        ev.Save();
        DefaultAssets.EnsureInstalled();
        Assert.Equal("Démonstration", EventConfig.Load().Nom);

        ev = EventConfig.Load();
        ev.Id = "mariage";
        ev.VersionDemo = 1;
        ev.Save();
        DefaultAssets.EnsureInstalled();
        Assert.Equal("mariage", EventConfig.Load().Id);
    }
}
