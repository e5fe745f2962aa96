/*
 * Runs the sharing features against local stubs: the Wi-Fi QR page, email via SMTP then Brevo,
 * SMS, album uploads that wait and retry, the GDPR consent register, the counter feed with its
 * discovery answer, the AI transform and guest-input rules. The constructor gives each test a
 * fresh App.Config and writes a 5000-byte file used as the photo, so downloads, attachments and
 * uploads can be compared byte for byte. Outbox work happens asynchronously, so tests wait with
 * WaitFor and check LastError, PendingMessages and PendingAlbum.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Sharing;
using NorlaZa.Borne.Stubs;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class SharingTests : IDisposable
{
    private readonly DataFolder _data = new();
    private readonly EventConfig _ev = new() { Id = "mariage", Nom = "Mariage Léa" };
    private readonly string _photo;
    /// <summary>
    /// The cast wraps modulo 256, e.g. i = 40 gives 280, stored as 24, so the content is not
    /// uniform and a range mismatch would show.
    /// </summary>
    private readonly byte[] _bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

    public SharingTests()
    {
        App.Config = new BorneConfig();
        Directory.CreateDirectory(_data.Root);
        _photo = Path.Combine(_data.Root, "montage.jpg");
        File.WriteAllBytes(_photo, _bytes);
    }

    public void Dispose() => _data.Dispose();

    private Creation Photo() => new() { Type = "photo", Fichiers = { _photo } };

    private static void WaitFor(Func<bool> done, int seconds = 20)
    {
        // Polls every 100 ms up to a wall-clock deadline, then checks once more so a timeout fails
        // with "délai dépassé".
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end) Thread.Sleep(100);
        Assert.True(done(), "délai dépassé");
    }

    [Fact]
    public async Task QrShare_LocalWifiPageServesThePhotoWithRanges_AndAlbumLinkOnceAnAlbumIsSet()
    {
        App.Config.Partage.WifiLocal.Active = true;
        App.Config.Partage.WifiLocal.Port = LoopbackHttpStub.FreePort();
        using var share = new ShareService();
        var c = Photo();
        var token = share.EnsureShared(c, _ev);
        // Sharing the same creation twice gives the same token, and AlbumLink stays null while no
        // album is set.
        Assert.Equal(token, share.EnsureShared(c, _ev));
        Assert.True(share.CanShowQr);
        Assert.Null(share.AlbumLink(token));

        // The phone reaches the kiosk at its Wi-Fi address; the test goes through loopback to the same server.
        var link = new UriBuilder(share.LocalLink(token)!) { Host = "127.0.0.1" }.ToString();
        using var http = new HttpClient();
        Assert.Contains($"/m/{token}/0", await http.GetStringAsync(link));
        // The media URL swaps /p/ for /m/ and adds index 0; the inclusive range 100–199 asks for
        // 100 bytes, which match _bytes[100..200] because the slice end is exclusive.
        var req = new HttpRequestMessage(HttpMethod.Get, link.Replace("/p/", "/m/") + "/0");
        req.Headers.Range = new RangeHeaderValue(100, 199);
        using var resp = await http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, resp.StatusCode);
        Assert.Equal(_bytes[100..200], await resp.Content.ReadAsByteArrayAsync());

        App.Config.Partage.AlbumUrl = "http://127.0.0.1:1/album";
        App.Config.Partage.AlbumCle = Secret.ProtectString("cle-album");
        // Once an album URL and key are set, the link is the album URL plus /p/ and the token.
        Assert.Equal("http://127.0.0.1:1/album/p/" + token, share.AlbumLink(token));
    }

    [Fact]
    public void Email_GoesBySmtpWithPhotoAndSubject_WrongPasswordKeepsItQueued_ThenBrevoDeliversIt()
    {
        using var smtp = new SmtpStub("borne", "secret");
        using var brevo = new BrevoStub("cle-brevo");
        var p = App.Config.Partage;
        (p.ModeEmail, p.SmtpServeur, p.SmtpPort, p.SmtpSecurite, p.SmtpUtilisateur, p.SmtpMotDePasse) =
            ("smtp", "127.0.0.1", smtp.Port, "aucune", "borne", Secret.ProtectString("secret"));
        using var share = new ShareService();
        var c = Photo();
        // An address MimeKit refuses is put aside (it waits for its next try) and the good one queued after it still goes.
        share.SendEmail(c, _ev, "jean.@gmail.com");
        // The refused address fails first; the good one is queued only after that failure.
        WaitFor(() => share.Outbox.LastError.StartsWith("Email (SMTP)"));
        Thread.Sleep(1000);
        share.SendEmail(c, _ev, "invite@example.org");
        // Both stay counted: the refused address waiting for its retry and the new message.
        Assert.Equal(2, share.Outbox.PendingMessages);

        // The good message is delivered and the refused one is still waiting, hence one pending.
        WaitFor(() => smtp.Messages.Count == 1 && share.Outbox.PendingMessages == 1);
        var mail = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(smtp.Messages[0].Data)));
        Assert.Equal("Votre souvenir de Mariage Léa 📸", mail.Subject);
        Assert.Equal(["invite@example.org"], smtp.Messages[0].To);
        var attachment = (MimeKit.MimePart)mail.Attachments.Single();
        using var ms = new MemoryStream();
        attachment.Content!.DecodeTo(ms);
        Assert.Equal(_bytes, ms.ToArray());

        // With a wrong password the new message stays queued next to the refused one and the SMTP
        // stub still holds only the first message.
        p.SmtpMotDePasse = Secret.ProtectString("faux");
        share.SendEmail(c, _ev, "autre@example.org");
        WaitFor(() => share.Outbox.LastError.Contains("refusé"));
        Assert.Equal(2, share.Outbox.PendingMessages);
        Assert.Single(smtp.Messages);

        (p.ModeEmail, p.BrevoServeur, p.BrevoCle) = ("brevo", brevo.BaseUrl, Secret.ProtectString("cle-brevo"));
        Assert.Equal("Brevo connecté ✓ Compte de test", share.Outbox.TestBrevo());
        share.Outbox.Kick();
        WaitFor(() => brevo.Emails.Count == 1 && share.Outbox.PendingMessages == 1);
        Assert.Equal("autre@example.org", (string?)brevo.Emails[0]["to"]![0]!["email"]);
        Assert.Equal(Convert.ToBase64String(_bytes), (string?)brevo.Emails[0]["attachment"]![0]!["content"]);
    }

    [Fact]
    public void Sms_ReachesBrevoWithTheNormalisedNumberAndTheAlbumLink()
    {
        using var brevo = new BrevoStub("cle-brevo");
        using var album = new AlbumStub("cle-album", Path.Combine(_data.Root, "album"));
        var p = App.Config.Partage;
        (p.BrevoServeur, p.BrevoCle, p.AlbumUrl, p.AlbumCle) =
            (brevo.BaseUrl, Secret.ProtectString("cle-brevo"), album.BaseUrl, Secret.ProtectString("cle-album"));
        using var share = new ShareService();
        var c = Photo();
        // "06 12 34 56 78" becomes 33612345678: the leading 0 is dropped and 33 put in front.
        share.SendSms(c, _ev, ShareService.NormalizePhone("06 12 34 56 78")!);

        WaitFor(() => brevo.Sms.Count == 1);
        Assert.Equal("33612345678", (string?)brevo.Sms[0]["recipient"]);
        // EnsureShared returns the creation's existing token, so this is the album link the SMS
        // had to carry.
        Assert.Contains(share.AlbumLink(share.EnsureShared(c, _ev))!, (string?)brevo.Sms[0]["content"]);
    }

    [Fact]
    public void Album_UnreachableJobWaits_ThenIsUploadedWithItsFiles()
    {
        // Nothing listens on this port yet, so the first try fails with "Album injoignable" and
        // the job stays pending.
        var port = LoopbackHttpStub.FreePort();
        (App.Config.Partage.AlbumUrl, App.Config.Partage.AlbumCle) = ($"http://127.0.0.1:{port}", Secret.ProtectString("cle-album"));
        using var share = new ShareService();
        var c = Photo();
        c.Code = "ABC234";
        var token = share.EnsureShared(c, _ev);
        share.Outbox.Kick();
        WaitFor(() => share.Outbox.LastError.StartsWith("Album injoignable"));
        Assert.Equal(1, share.Outbox.PendingAlbum);
        Assert.False(share.Outbox.Online);

        // A stub now starts on the same port; the next Kick uploads the job with its token, code
        // and file, and Online turns true.
        using var album = new AlbumStub("cle-album", Path.Combine(_data.Root, "album"), port);
        share.Outbox.Kick();
        WaitFor(() => share.Outbox.PendingAlbum == 0);
        var upload = album.Uploads.Single();
        Assert.Equal(token, (string?)upload.Details["Jeton"]);
        Assert.Equal("ABC234", (string?)upload.Details["Code"]);
        Assert.Equal(_bytes, File.ReadAllBytes(upload.Files.Single()));
        Assert.True(share.Outbox.Online);
    }

    [Fact]
    public void GdprRegister_AddCountExportDelete_AndStartupCleanupPurgesAfterRetention()
    {
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Canal = "email", Email = "lea@example.org", ConsentementEnvoi = true, ConsentementMarketing = true, Borne = "B1" });
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Canal = "email", Email = "envoi.seul@example.org", ConsentementEnvoi = true });
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Canal = "qr", Email = "cache@example.org", ConsentementQuestionnaire = true, Reponses = { ["code_postal"] = "29200" } });
        Assert.Equal(3, ConsentRegister.Count(_ev.Id));

        var csv = Path.Combine(_data.Root, "export.csv");
        // Three entries counted but two rows written: the entry that only consented to sending is
        // left out, and the questionnaire row has empty email columns and its postal code.
        Assert.Equal(2, ConsentRegister.ExportCsv(_ev.Id, _ev.Questionnaire, csv));
        var lines = File.ReadAllLines(csv);
        Assert.Equal("date;heure;canal;email;telephone;prenom;email;code_postal;consentement_envoi;consentement_reponses;consentement_informations;borne", lines[0]);
        Assert.Contains(";email;lea@example.org;;;;;oui;non;oui;B1", lines[1]);
        Assert.Contains(";qr;;;;;29200;non;oui;non;", lines[2]);
        Assert.Equal(3, lines.Length);

        ConsentRegister.DeleteEvent(_ev.Id);
        Assert.Equal(0, ConsentRegister.Count(_ev.Id));

        // Cleanup removes the entry whose Expire has passed and the one dated 31 days back, keeps
        // the one expiring tomorrow, and deletes the share index last written 91 days ago.
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Jeton = "expire", Expire = DateTime.Now.AddMinutes(-1) });
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Jeton = "ancien", Date = DateTime.Now.AddDays(-31) });
        ConsentRegister.Add(_ev.Id, new ConsentEntry { Jeton = "garde", Expire = DateTime.Now.AddDays(1) });
        using var share = new ShareService();
        var token = share.EnsureShared(Photo(), _ev);
        var index = Path.Combine(_data.Root, "partages", token + ".json");
        File.SetLastWriteTime(index, DateTime.Now.AddDays(-91));
        share.Cleanup(_ev);
        Assert.Equal("garde", ConsentRegister.ReadAll(_ev.Id).Single().Jeton);
        Assert.False(File.Exists(index));
    }

    [Fact]
    public async Task ComptoirFeed_ListsSessionsAndServesMontagesToTheRightCode_AndAnswersDiscovery()
    {
        var folder = Path.Combine(_data.Root, "evenement-mariage");
        Directory.CreateDirectory(Path.Combine(folder, "montages"));
        Directory.CreateDirectory(Path.Combine(folder, "originaux"));
        var montage = Path.Combine(folder, "montages", "S1.jpg");
        File.WriteAllBytes(montage, _bytes);
        File.WriteAllBytes(Path.Combine(folder, "originaux", "S1_1.jpg"), [1, 2, 3]);
        foreach (var f in Directory.GetFiles(folder, "*.jpg", SearchOption.AllDirectories))
            File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-1));
        ComptoirFeed.SetEvent(folder, _ev);
        using var feed = new ComptoirFeed();
        // The code is stored as "K7QM-3XRA" but the client sends "k7qm3xra", so the key check
        // ignores case and the dash; "AAAA-BBBB" gets 401.
        feed.Apply(new ComptoirLienConfig { Actif = true, Port = LoopbackHttpStub.FreePort(), Code = Secret.ProtectString("K7QM-3XRA") });
        Assert.True(feed.Running);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{feed.Port}/") };
        http.DefaultRequestHeaders.Add("X-Cle", "k7qm3xra");
        var list = JsonNode.Parse(await http.GetStringAsync("api/comptoir/seances"))!;
        Assert.Equal("S1", (string?)list["files"]![0]!["session"]);
        Assert.Equal("S1_1.jpg", (string?)list["files"]![0]!["originals"]![0]!["name"]);
        Assert.Equal(_bytes, await http.GetByteArrayAsync("api/comptoir/f/montages/S1.jpg"));

        using var wrong = new HttpRequestMessage(HttpMethod.Get, "api/comptoir/seances");
        wrong.Headers.Add("X-Cle", "AAAA-BBBB");
        using var denied = await new HttpClient { BaseAddress = http.BaseAddress }.SendAsync(wrong);
        Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Discovery answers a datagram sent to DiscoveryPort with JSON giving the feed's HTTP
        // port; the token stops the wait after 5 s.
        await udp.SendAsync(Encoding.UTF8.GetBytes("WELLARIO-COMPTOIR?"), new IPEndPoint(IPAddress.Loopback, ComptoirFeed.DiscoveryPort));
        var answer = await udp.ReceiveAsync(new CancellationTokenSource(5000).Token);
        Assert.Equal(feed.Port, (int?)JsonNode.Parse(answer.Buffer)!["port"]);
    }

    [Fact]
    public async Task AiPhoto_FalStandInReturnsTheImageItMade_AndAServerErrorBecomesAiServiceException()
    {
        using var fal = new FalStub("cle-fal");
        (App.Config.Ia.Serveur, App.Config.Ia.Cle) = (fal.BaseUrl, Secret.ProtectString("cle-fal"));
        byte[] jpeg;
        // A 40×30 plain red JPEG; the stub's result must be cyan at the centre (low red, high
        // green and blue), showing the returned image was decoded.
        using (var bmp = new System.Drawing.Bitmap(40, 30))
        {
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.Red);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            jpeg = ms.ToArray();
        }

        var result = await AiService.TransformAsync(jpeg, "Peins en bleu.", false, CancellationToken.None);
        using (var back = new System.Drawing.Bitmap(new MemoryStream(result)))
        {
            var px = back.GetPixel(20, 15);
            Assert.True(px.R < 40 && px.G > 200 && px.B > 200, px.ToString());
        }
        // The stub records the model and prompt it got, so these check that the configured model
        // and the prompt were sent.
        Assert.Equal(App.Config.Ia.Modele, fal.LastModel);
        Assert.Equal("Peins en bleu.", fal.LastPrompt);

        // A wrong key makes the service answer with an error, surfaced as AiServiceException
        // carrying the status 401 and the server's text.
        App.Config.Ia.Cle = Secret.ProtectString("mauvaise");
        var ex = await Assert.ThrowsAsync<AiServiceException>(() => AiService.TransformAsync(jpeg, "x", false, CancellationToken.None));
        Assert.Contains("401", ex.Message);
        Assert.Contains("Invalid API key", ex.Message);
    }

    [Fact]
    public void GuestInputRules_PhoneEmailPostalCode()
    {
        // +33 and 0033 prefixes both become 33, a +49 number keeps its code, while a number
        // starting 01, a short one and null give null.
        Assert.Equal("33712345678", ShareService.NormalizePhone("+33 7 12 34 56 78"));
        Assert.Equal("33612345678", ShareService.NormalizePhone("0033 6.12.34.56.78"));
        Assert.Equal("4915112345678", ShareService.NormalizePhone("+49 151 12345678"));
        Assert.Null(ShareService.NormalizePhone("01 23 45 67 89"));
        Assert.Null(ShareService.NormalizePhone("06 12 34"));
        Assert.Null(ShareService.NormalizePhone(null));
        // Emails are trimmed and need a dot in the domain; a postal code needs five digits.
        Assert.True(ShareService.IsValidEmail(" lea@example.org "));
        Assert.False(ShareService.IsValidEmail("lea@example"));
        Assert.True(ShareService.IsValidPostalCode("29200"));
        Assert.False(ShareService.IsValidPostalCode("2920"));
    }
}
