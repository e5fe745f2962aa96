// Temporary stand-in for the static members of App.cs that the services read, while App.cs is
// still out of the build. Deleted when App.cs comes in (issue 10): every line here repeats App.cs.
using NorlaZa.Borne.Core;

namespace NorlaZa.Borne;

public partial class App
{
    public static BorneConfig Config { get; set; } = new BorneConfig();

    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static bool IsAutotest => false;

    public static NorlaZa.Borne.Remote.RemoteAgent? Remote { get; set; }

    public static void TrySaveConfig()
    {
        try { Config.Save(); }
        catch (Exception ex) { Log.Error("Enregistrement de config.json impossible", ex); }
    }
}
