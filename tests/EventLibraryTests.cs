using System.IO.Compression;
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class EventLibraryTests : IDisposable
{
    private readonly DataFolder _data = new();
    public void Dispose() => _data.Dispose();

    private static (string, string, string?, bool)[] Listed() =>
        EventLibrary.List().Select(e => (e.Id, e.Nom, e.Date, e.Actif)).OrderBy(e => e.Id).ToArray();

    [Fact]
    public void OperatorCreatesActivatesExportsAndImportsAnEvent()
    {
        new EventConfig { Id = "mariage", Nom = "Mariage", Date = "2026-06-20" }.Save();
        File.WriteAllText(Path.Combine(Paths.EventDir, "fond.jpg"), "fond");
        EventLibrary.SyncActive();

        // The new id comes from the name: "Salon pro" gives "salon-pro".
        var id = EventLibrary.Duplicate("mariage", "Salon pro", "2026-09-01");
        EventLibrary.Activate(id);
        Assert.Equal("Salon pro", EventConfig.Load().Nom);
        Assert.True(File.Exists(Path.Combine(Paths.EventDir, "fond.jpg")));

        // The target folders do not exist yet, so Export must create them.
        var zip = Path.Combine(_data.Root, "cle", "Wellario", "salon-pro.zip");
        EventLibrary.Export(id, zip);
        // The id "salon-pro" is already taken, so the import gets "salon-pro-2" and stays
        // inactive.
        var imported = EventLibrary.Import(zip);

        Assert.Equal(new[]
        {
            ("mariage", "Mariage", (string?)"2026-06-20", false),
            ("salon-pro", "Salon pro", "2026-09-01", true),
            ("salon-pro-2", "Salon pro", "2026-09-01", false),
        }, Listed());
        Assert.Equal("salon-pro-2", imported);
        Assert.Equal("salon-pro", EventConfig.Load().Id);
    }

    [Fact]
    public void PreparedPackBecomesActive_AndRestoreBringsThePreviousEventBack()
    {
        new EventConfig { Id = "anniversaire", Nom = "Anniversaire" }.Save();
        var pack = Path.Combine(_data.Root, "pack");
        Json.Save(Path.Combine(pack, "evenement.json"), new EventConfig { Id = "gala", Nom = "Gala" });
        File.WriteAllText(Path.Combine(pack, "cadre.png"), "cadre");
        var zip = Path.Combine(_data.Root, "gala.zip");
        ZipFile.CreateFromDirectory(pack, zip);

        Assert.Equal("Gala", EventPack.Install(zip));
        Assert.Equal("gala", EventConfig.Load().Id);
        Assert.True(File.Exists(Path.Combine(Paths.EventDir, "cadre.png")));

        // Restore brings the previous event back and removes the pack's files. A second call finds
        // nothing to restore and returns false.
        Assert.True(EventPack.Restore());
        Assert.Equal("Anniversaire", EventConfig.Load().Nom);
        Assert.False(File.Exists(Path.Combine(Paths.EventDir, "cadre.png")));
        Assert.False(EventPack.Restore());
    }

    [Fact]
    public void NotAPackIsRefusedAndLeavesTheLibraryAlone()
    {
        var zip = Path.Combine(_data.Root, "photos.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("photo.jpg");
        // A zip without evenement.json is refused before anything reaches the library.
        Assert.Throws<InvalidDataException>(() => EventLibrary.Import(zip));
        Assert.Empty(EventLibrary.List());
    }

    [Fact]
    public void SessionIsStoredUnderTheEventFolder_AndTheJournalCountsItToday()
    {
        var store = new SessionStore(new EventConfig { Id = "Fête du Village !" });
        var id = store.NewSessionId();
        var originals = store.SaveOriginals(id, new[] { new byte[] { 1 }, new byte[] { 2 } });
        File.WriteAllBytes(store.CompositePath(id), new byte[] { 3 });
        store.AppendJournal(id, "photo", 2, 1, "classique");

        Assert.Matches("^[A-Za-z0-9_-]+$", id);
        // The folder name is the event id made into a slug: "Fête du Village !" gives
        // "fete-du-village".
        Assert.Equal(Path.Combine(Paths.PhotosDir, "fete-du-village"), store.EventFolder);
        // Originals are numbered from 1 in the order given.
        Assert.Equal(new[] { Path.Combine(store.EventFolder, "originaux", id + "_1.jpg"), Path.Combine(store.EventFolder, "originaux", id + "_2.jpg") }, originals);
        Assert.True(File.Exists(Path.Combine(store.EventFolder, "montages", id + ".jpg")));
        Assert.Equal(1, store.CountSessions());
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Single(File.ReadLines(Path.Combine(store.EventFolder, "seances.csv")), l => l.StartsWith(today));
    }

    [Fact]
    public void PrintCounterStopsAtTheEventLimit()
    {
        var ev = new EventConfig { Id = "expo" };
        // With no event limit set, Remaining is null.
        Assert.Null(PrintCounter.Remaining(ev));
        ev.Impression.LimiteEvenement = 3;
        PrintCounter.Add("expo", 2);
        Assert.Equal(1, PrintCounter.Remaining(ev));
        // The counter may pass the limit: 4 printed against a limit of 3 leaves 0, not −1.
        PrintCounter.Add("expo", 2);
        Assert.Equal(0, PrintCounter.Remaining(ev));
        Assert.Equal(4, PrintCounter.Get("expo"));
        PrintCounter.Reset("expo");
        Assert.Equal(3, PrintCounter.Remaining(ev));
    }
}
