/*
 * Drives the remote-control agent against an in-process dashboard stub: pairing, signed heartbeats
 * that apply settings, clock correction, orders and their acknowledgements, online and offline
 * ticket checks, update offers and the installer's rollback. HostForTests stands in for the kiosk
 * window and records what the agent hands it. Each test calls Pair before building a RemoteAgent,
 * because Pair saves the URL, id and protected key into App.Config. The agent's results arrive
 * asynchronously, so tests poll with Until. The constructor swaps in a fresh App.Config, and
 * Dispose restores the previous one and shuts the stub and data folder down.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Remote;
using NorlaZa.Borne.Stubs;
using NorlaZa.Borne.Updates;

namespace NorlaZa.Borne.Tests;

/// <summary>Tient la place de la fenêtre de la borne (IRemoteHost) pour l'agent de contrôle à distance.</summary>
internal sealed class HostForTests : IRemoteHost
{
    /// <summary>
    /// The agent writes this and the polling test loop reads it; volatile keeps that read current
    /// across threads.
    /// </summary>
    public volatile RemoteSettings? Settings;
    public readonly List<byte[]> Installed = new();
    public Dictionary<string, object?> CollectStatus() => new() { ["version"] = App.Version, ["nom"] = "Borne d'essai" };
    public bool IsIdle => true;
    public bool TryBeginMaintenance() => true;
    public void EndMaintenance() { }
    public void ApplySettings(RemoteSettings settings) => Settings = settings;
    /// <summary>
    /// Locked because the agent may call this from its own thread; the fixed name "Mariage" it
    /// returns is what the acknowledgement message must quote.
    /// </summary>
    public string InstallEvent(string zipPath) { lock (Installed) Installed.Add(File.ReadAllBytes(zipPath)); return "Mariage"; }
    public void RestartApp() { }
    public void RebootPc() { }
    public void QuitForUpdate() { }
    public byte[]? NewPreview() => null;
    /// <summary>
    /// A fixed id so the heartbeat test can find it in what the stub received.
    /// </summary>
    public string RustDeskId() => "123456789";
}

[Collection("data")]
public sealed class RemoteTests : IDisposable
{
    private readonly DataFolder _data = new();
    private readonly DashboardServer _server = new();
    /// <summary>
    /// Keeps the process-wide config so Dispose can put it back after the test replaces it.
    /// </summary>
    private readonly BorneConfig _config = App.Config;

    public RemoteTests() => App.Config = new BorneConfig();

    public void Dispose() { App.Config = _config; _server.Dispose(); _data.Dispose(); }

    /// <summary>Appairage par le code, rangé comme le fait la page « Contrôle à distance ».</summary>
    private void Pair()
    {
        // Only the ProtectString form of the key is stored, which lets the pairing test check that
        // the plain key never appears in the config file. Save must come before an agent is built,
        // since the agent reads these values.
        var (id, key, name) = RemoteAgent.Pair(_server.BaseUrl, _server.Code);
        var distance = App.Config.Distance;
        distance.Url = _server.BaseUrl;
        distance.BorneId = id;
        distance.Cle = Secret.ProtectString(key);
        distance.NomDistant = name;
        distance.Actif = true;
        App.Config.Save();
    }

    /// <summary>
    /// Polls every 50 ms until done() holds or the time runs out, then checks once more, so a
    /// success at the last moment still passes and a timeout fails with "délai dépassé".
    /// </summary>
    internal static void Until(Func<bool> done, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(seconds)) Thread.Sleep(50);
        Assert.True(done(), "délai dépassé");
    }

    /// <summary>
    /// An order can be acknowledged more than once (see the resend case), so this returns every ack
    /// with that id.
    /// </summary>
    private static JsonObject[] AcksOf(DashboardServer server, long id) => server.Acks.Where(a => a["id"]!.GetValue<long>() == id).ToArray();

    [Fact]
    public void PairingStoresIdNameAndProtectedKey_AndAWrongCodeGetsTheServersMessage()
    {
        _server.Nom = "Borne du hall";
        Pair();
        var saved = BorneConfig.Load().Distance;
        Assert.True(saved.Paired);
        Assert.Equal("Borne du hall", saved.NomDistant);
        Assert.Equal(_server.SecretDe(saved.BorneId!), Secret.UnprotectString(saved.Cle));
        Assert.DoesNotContain(Secret.UnprotectString(saved.Cle), File.ReadAllText(Paths.ConfigFile));

        // A wrong code surfaces the server's own message as the exception text, and a plain http
        // URL is refused before any exchange with a message naming https.
        var refused = Assert.Throws<InvalidOperationException>(() => RemoteAgent.Pair(_server.BaseUrl, "ZZZZZZZZZ"));
        Assert.Equal("Code de connexion inconnu ou expiré.", refused.Message);
        Assert.Contains("https://", Assert.Throws<InvalidOperationException>(() => RemoteAgent.Pair("http://borne.example/", _server.Code)).Message);
    }

    [Fact]
    public void HeartbeatSendsTheSignedStatusAndAppliesSettings_AndAForgedReplyIsRejected()
    {
        // These settings map to RemoteSettings(payment on, 700, 1200, AI on, pause on, "Pause
        // café"), as the assertion below spells out.
        _server.Reglages = JsonNode.Parse("""
            {"version":3,"paiement":{"actif":true,"prix_centimes":700,"prix_ia_centimes":1200},
             "ia":{"active":true},"pause":{"active":true,"message":"Pause café"}}
            """)!.AsObject();
        Pair();
        var host = new HostForTests();
        using var agent = new RemoteAgent(host);

        Until(() => host.Settings is not null);
        Assert.Equal(new RemoteSettings(true, 700, 1200, true, true, "Pause café"), host.Settings);
        var beat = _server.Battements[0];
        Assert.Equal("Borne d'essai", beat["etat"]!["nom"]!.GetValue<string>());
        Assert.Equal("123456789", beat["rustdesk"]!.GetValue<string>());
        Assert.True(agent.Online);

        // With tampered replies, Kick forces a fresh heartbeat; the agent has to reject the reply,
        // drop Online and say "falsifiée" in LastError.
        _server.FalsifierReponses = true;
        agent.Kick();
        Until(() => !agent.Online);
        Assert.Contains("falsifiée", agent.LastError);
    }

    [Fact]
    public void AKioskClockAnHourOffIsCorrectedFromTheDashboardsTime()
    {
        // An offset of −3 600 000 ms puts the kiosk an hour behind; after one exchange the stored
        // offset must lie within ±5 s of zero, so the agent rewrote it from the dashboard's time.
        File.WriteAllText(Path.Combine(Paths.Root, "distance.json"), "{\"DecalageMs\": -3600000}");
        Pair();
        using var agent = new RemoteAgent(new HostForTests());
        Until(() => agent.Online);
        var offset = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Root, "distance.json")))!["DecalageMs"]!.GetValue<long>();
        Assert.InRange(offset, -5000, 5000);

        // A clock an hour ahead: the retry after the correction is signed with the corrected time.
        agent.Dispose();
        File.WriteAllText(Path.Combine(Paths.Root, "distance.json"), "{\"DecalageMs\": 3600000}");
        using var ahead = new RemoteAgent(new HostForTests());
        Until(() => ahead.Online);
    }

    [Fact]
    public void EventOrderInstallsAVerifiedPack_AMismatchIsAnError_AndADoneOrderIsNotRunAgain()
    {
        // leaveOpen is true so that disposing the archive writes the zip's directory while the
        // stream stays readable for ToArray.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(archive.CreateEntry("evenement.json").Open())) w.Write("{\"Nom\":\"Mariage\"}");
        var pack = zip.ToArray();
        var good = _server.AjouterEvenement(pack);
        // This order advertises a digest other than the pack's, so it must fail with "empreinte
        // différente" while the good order installs.
        var bad = _server.AjouterEvenement(pack, sha256: new string('0', 64));
        Pair();
        var host = new HostForTests();
        using var agent = new RemoteAgent(host);

        Until(() => AcksOf(_server, bad).Length > 0);
        Assert.Equal("ok", AcksOf(_server, good).Single()["statut"]!.GetValue<string>());
        Assert.Equal("Événement « Mariage » installé.", AcksOf(_server, good).Single()["message"]!.GetValue<string>());
        Assert.Equal("erreur", AcksOf(_server, bad).Single()["statut"]!.GetValue<string>());
        Assert.Contains("empreinte différente", AcksOf(_server, bad).Single()["message"]!.GetValue<string>());
        // Only the verified pack reached InstallEvent, byte for byte.
        Assert.Equal(pack, Assert.Single(host.Installed));

        // Resending a finished order must give a second ack, "Déjà exécuté.", without calling
        // InstallEvent again.
        _server.Renvoyer(good);
        agent.Kick();
        Until(() => AcksOf(_server, good).Length == 2);
        Assert.Equal("Déjà exécuté.", AcksOf(_server, good)[1]["message"]!.GetValue<string>());
        Assert.Single(host.Installed);
    }

    [Fact]
    public void OnlineTheDashboardDecidesATicket_OfflineTheLocalCacheDoes()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _server.Lieu = 4;
        _server.Tickets["BASCDEF2345"] = new() { Du = now - 3600, Au = now + 3600 };
        _server.Tickets["BASGHJK6789"] = new() { Type = "ia", Du = now - 3600, Au = now + 3600 };
        Pair();
        using var agent = new RemoteAgent(new HostForTests());
        // Waiting for Lieu 4 shows that the agent has copied the dashboard's ticket state into the
        // local cache.
        Until(() => Tickets.RemoteState().Lieu == 4);
        Tickets.OnlineCheck = code => agent.CheckTicketOnline(code);
        try
        {
            // Annulé sur le tableau de bord depuis la dernière synchronisation : la copie locale le croit encore valide.
            _server.Tickets["BASCDEF2345"].Statut = "annule";
            Assert.Equal(TicketCheck.Annule, Tickets.Redeem("BASCDEF2345", out _));
            Assert.Contains("BASCDEF2345", _server.TicketsVerifies);

            // Once the stub is gone, Redeem falls back to the local copy, accepts the AI ticket
            // and queues a report for that code.
            _server.Dispose();
            Assert.Equal(TicketCheck.Valide, Tickets.Redeem("BASGHJK6789", out var ticket));
            Assert.Equal("ia", ticket!.Type);
            Assert.Equal("BASGHJK6789", Tickets.PendingReports().Single().Code);
        }
        finally { Tickets.OnlineCheck = null; Tickets.ForgetRemote(); }
    }

    [Fact]
    public void AnOfferIsStoredAndDownloaded_ThePackageNotSignedByThePublisherIsRefusedForGood()
    {
        Updater.Init(Array.Empty<string>());
        var exe = Encoding.UTF8.GetBytes("programme de la version 9.9.9");
        var gz = new MemoryStream();
        // The stub serves the gzip bytes, while sha256 and taille describe the uncompressed
        // program and taille_gz the compressed length.
        using (var g = new GZipStream(gz, CompressionMode.Compress, true)) g.Write(exe);
        _server.Fichiers["maj/Bootheo-9.9.9.exe.gz"] = gz.ToArray();
        _server.MiseAJour = new JsonObject
        {
            ["version"] = "9.9.9", ["sha256"] = Convert.ToHexString(SHA256.HashData(exe)).ToLowerInvariant(),
            ["taille"] = exe.Length, ["taille_gz"] = gz.Length, ["chemin"] = "maj/Bootheo-9.9.9.exe.gz",
            ["signature"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("pas signé par l'éditeur")),
        };
        Pair();
        using var agent = new RemoteAgent(new HostForTests());

        // The offer has to be recorded in etat.json, downloaded exactly once and left with no
        // staged Bootheo-* file.
        Until(() => Updater.Available is { } offer && Updater.IsRejected(offer) && !Updater.IsDownloading);
        Assert.Contains("9.9.9", File.ReadAllText(Path.Combine(Updater.Dir, "etat.json")));
        Assert.Equal(1, _server.Telechargements("maj/Bootheo-9.9.9.exe.gz"));
        Assert.Contains("Signature de l'éditeur invalide", Updater.LastError);
        Assert.False(Updater.IsReady("9.9.9"));
        Assert.Empty(Directory.GetFiles(Updater.Dir, "Bootheo-*"));

        // Le tableau de bord demande ensuite cette version : refusée de mémoire, sans nouveau téléchargement.
        var order = _server.AjouterOrdre(new JsonObject { ["type"] = "installer_maj", ["mise_a_jour"] = _server.MiseAJour!.DeepClone() });
        agent.Kick();
        Until(() => AcksOf(_server, order).Length > 0);
        Assert.Equal("Version 9.9.9 refusée : la signature de l'éditeur est invalide.", AcksOf(_server, order).Single()["message"]!.GetValue<string>());
        // The count still at 1 shows that the refusal came from the remembered rejection, not a
        // second download.
        Assert.Equal(1, _server.Telechargements("maj/Bootheo-9.9.9.exe.gz"));
    }

    [Fact]
    public async Task AnUnsignedStoredLicenceOpensNoUpdateChannel()
    {
        File.WriteAllText(Path.Combine(Paths.Root, "licence.json"), "{\"Licence\":{\"Cle\":\"CLE-FAUSSE\",\"Signature\":\"c2ln\"}}");
        Licensing.Load();
        // A stored key whose signature does not verify leaves automatic updates off, and the check
        // answers with this message instead of contacting a server.
        Assert.Equal("Les mises à jour automatiques sont réservées aux bornes avec une licence active.", await Updater.CheckNowAsync());
    }

    [Theory]
    [InlineData("version", "9.9")]
    [InlineData("sha256", "abc")]
    [InlineData("taille", 0)]
    [InlineData("taille", 734003201)]
    [InlineData("taille", "12")]
    [InlineData("signature", "")]
    public void AnIncompleteOrUnsafeOfferIsIgnored(string field, object value)
    {
        // The % placeholder becomes 64 'a' characters, so the base offer is complete and valid.
        var offer = JsonNode.Parse("""{"version":"9.9.9","sha256":"%","taille":12,"signature":"c2ln","chemin":"/maj/b.gz"}""".Replace("%", new string('a', 64)))!.AsObject();
        Assert.Equal("https://tdb.example/maj/b.gz", Updater.Parse(offer, "https://tdb.example/")!.Url);
        // A relative chemin is resolved against the dashboard URL, and an http dashboard gives no
        // offer at all.
        Assert.Null(Updater.Parse(offer, "http://tdb.example/"));
        // Each row then breaks one field: a two-part version, a short digest, a size of 0 or
        // 734003201, a size given as a string, or an empty signature.
        offer[field] = JsonValue.Create(value);
        Assert.Null(Updater.Parse(offer, "https://tdb.example/"));
    }

    [Fact]
    public void AnInstalledVersionThatNeverConfirmsIsRolledBackAndMarkedFailed()
    {
        var dir = Path.Combine(_data.Root, "programme");
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Updater.Dir);
        var launches = Path.Combine(dir, "lancements.txt");
        // Writes a shell script and, outside Windows, makes it executable so the installer can
        // launch it.
        string Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
        var previous = $"echo \"ancienne $*\" >> '{launches}'";
        var target = Script(Path.Combine(dir, "Bootheo.exe"), previous);
        var backup = Script(Updater.BackupExe, previous);
        // The new version logs its arguments and exits with code 1, so it never confirms its
        // start.
        var staged = Script(Path.Combine(Updater.Dir, "Bootheo-9.9.9.exe"), $"echo \"nouvelle $*\" >> '{launches}'\nexit 1");

        var code = UpdateInstaller.Run(new[] { "--installer-maj", "--cible", target, "--nouveau", staged, "--version", "9.9.9", "--secours", backup });

        // Code 2 reports the rollback: the target holds the backup's content again and the fail
        // marker gives the reason.
        Assert.Equal(2, code);
        Assert.Equal(File.ReadAllText(backup), File.ReadAllText(target));
        Assert.Contains("s'est arrêtée au démarrage (code 1) : retour automatique à la version précédente", File.ReadAllText(Updater.FailMarker("9.9.9")));
        Until(() => File.Exists(launches) && File.ReadAllText(launches).Contains("ancienne --redemarrage"));
        // The new version was launched first with --apres-maj 9.9.9 --redemarrage, and then the
        // previous one with --redemarrage.
        Assert.StartsWith("nouvelle --apres-maj 9.9.9 --redemarrage\n", File.ReadAllText(launches));
        // A fresh Init reads the fail marker, so 9.9.9 is refused from then on.
        Updater.Init(Array.Empty<string>());
        Assert.True(Updater.IsRefused("9.9.9"));
    }
}
