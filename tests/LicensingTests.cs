using NorlaZa.Borne.Core;
using NorlaZa.Borne.Stubs;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class LicensingTests : IDisposable
{
    private readonly DataFolder _data = new();
    /// <summary>
    /// App.Config is shared, so the server URL is saved here and restored in Dispose.
    /// </summary>
    private readonly string _server = App.Config.ServeurLicences;
    public void Dispose() { App.Config.ServeurLicences = _server; _data.Dispose(); }

    [Fact]
    public async Task FreshKioskIsOnTrial_AndTheStandInServerRefusesTheKey()
    {
        using var server = new LicenceServer();
        App.Config.ServeurLicences = server.BaseUrl;
        Licensing.Load();
        // A fresh kiosk gets a 14-day trial with every option allowed.
        Assert.Equal((Licensing.State.Trial, 14, true), (Licensing.Status, Licensing.TrialDaysLeft, Licensing.Has("ia")));

        var (ok, message) = await Licensing.ActivateAsync(" ABCD-1234 ");
        Assert.False(ok);
        // The key is trimmed before it is sent; the message quotes it without the spaces.
        Assert.Equal("Clé « ABCD-1234 » inconnue du serveur de licences.", message);
        Assert.Equal(Licensing.State.Trial, Licensing.Status);
        Assert.Null(Licensing.Current);
    }

    [Fact]
    public void UnsignedLicenceFileAndClockSetBackLeaveTheKioskLimited()
    {
        // Trial opened 2 days ago by the clock, but a date 13 days ahead was already seen: 15 days used.
        Json.Save(Path.Combine(Paths.Root, "licence.json"), new
        {
            Licence = new { Cle = "ABCD", Options = new[] { "ia" }, Emis = DateTime.UtcNow.ToString("o"), Signature = Convert.ToBase64String(new byte[70]) },
            EssaiDebut = DateTime.UtcNow.AddDays(-2),
            VuLe = DateTime.UtcNow.AddDays(13),
        });
        Licensing.Load();
        Assert.Null(Licensing.Current);
        // 15 days used is more than the 14-day trial, so the kiosk is Limited, has 0 days left and
        // no options.
        Assert.Equal((Licensing.State.Limited, 0, false), (Licensing.Status, Licensing.TrialDaysLeft, Licensing.Has("ia")));

        // A trial start later than today: the trial is over too.
        Json.Save(Path.Combine(Paths.Root, "licence.json"), new { EssaiDebut = DateTime.UtcNow.AddDays(3) });
        Licensing.Load();
        Assert.Equal((Licensing.State.Limited, 0), (Licensing.Status, Licensing.TrialDaysLeft));
    }
}
