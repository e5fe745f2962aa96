/*
 * Replays a first start in demo mode on a fresh data folder, from asset install through camera and
 * share setup to share cleanup, and fails if Log's error count grew meanwhile.
 */
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Core;
using NorlaZa.Borne.Sharing;
using NorlaZa.Borne.Updates;

namespace NorlaZa.Borne.Tests;

[Collection("data")]
public sealed class StartTests : IDisposable
{
    private readonly DataFolder _data = new();
    public void Dispose() => _data.Dispose();

    /// <summary>The autotest passes only when a start on a fresh data folder logs no error.</summary>
    [Fact]
    public void AFirstStartLogsNoError()
    {
        int errors = Log.ErrorCount;
        DefaultAssets.EnsureInstalled();
        EventLibrary.SyncActive();
        App.Config = BorneConfig.Load();
        App.Config.ModeAppareil = "demo";
        Licensing.Load();
        Updater.Init(["--autotest"]);
        using var camera = new CameraService(App.Config.ModeAppareil);
        using var share = new ShareService();
        share.Cleanup(EventConfig.Load());
        // Comparing with an empty string makes a failure show the last logged error rather than a
        // bare count mismatch.
        Assert.Equal("", errors == Log.ErrorCount ? "" : Log.LastError);
    }
}
