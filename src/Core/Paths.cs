namespace NorlaZa.Borne.Core;

/// <summary>
/// Dossier de données de la borne (C:\NorlaZa sur la borne) et ses sous-dossiers. Les variables
/// BOOTHEO_DATA puis BOITE_A_SOURIRES_DATA le déplacent, comme App.WriteAutotest les lit.
/// The root never depends on where the exe lives: the installer and the probe, started from
/// another folder, must write to the same place as the main program.
/// </summary>
public static class Paths
{
    public static string Root { get; private set; } = FromEnvironment();

    public static string ConfigFile => Path.Combine(Root, "config.json");
    public static string EventDir => Path.Combine(Root, "evenement");
    public static string EventFile => Path.Combine(EventDir, "evenement.json");
    public static string TemplatesDir => Path.Combine(EventDir, "modeles");
    public static string LogsDir => Path.Combine(Root, "journaux");
    public static string PhotosDir => Path.Combine(Root, "photos");

    /// <summary>Reads the variables again and creates the folders; throws when the folder cannot be created.</summary>
    public static void Init()
    {
        Root = FromEnvironment();
        foreach (var dir in new[] { Root, EventDir, LogsDir, PhotosDir })
            Directory.CreateDirectory(dir);
    }

    private static string FromEnvironment() =>
        NonEmpty(Environment.GetEnvironmentVariable("BOOTHEO_DATA"))
        ?? NonEmpty(Environment.GetEnvironmentVariable("BOITE_A_SOURIRES_DATA"))
        ?? @"C:\NorlaZa";

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
