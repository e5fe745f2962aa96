using NorlaZa.Borne.Core;

namespace NorlaZa.Borne.Tests;

/// <summary>
/// Points the kiosk's data folder (Paths.Root, through BOOTHEO_DATA as on the kiosk) at a fresh
/// temporary folder. Tests that touch it share one collection, so they never run at the same time.
/// </summary>
public sealed class DataFolder : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "borne-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public DataFolder()
    {
        Environment.SetEnvironmentVariable("BOOTHEO_DATA", Root);
        Paths.Init();
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

[CollectionDefinition("data")]
public sealed class DataCollection { }
