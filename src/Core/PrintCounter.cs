namespace NorlaZa.Borne.Core;

/// <summary>Tirages imprimés par événement (impressions.json), face à la limite Impression.LimiteEvenement.</summary>
public static class PrintCounter
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Paths.Root, "impressions.json");

    /// <summary>Tirages encore permis : null sans limite, 0 quand la limite est atteinte.</summary>
    public static int? Remaining(EventConfig ev) =>
        ev.Impression.LimiteEvenement <= 0 ? null : Math.Max(0, ev.Impression.LimiteEvenement - Get(ev.Id));

    public static int Get(string eventId)
    {
        lock (Gate) return Load().GetValueOrDefault(eventId);
    }

    public static void Add(string eventId, int copies) => Update(eventId, n => n + copies);

    public static void Reset(string eventId) => Update(eventId, _ => 0);

    private static void Update(string eventId, Func<int, int> change)
    {
        lock (Gate)
        {
            var all = Load();
            all[eventId] = change(all.GetValueOrDefault(eventId));
            try { Json.Save(FilePath, all); }
            catch (Exception ex) { Log.Error("Enregistrement du compteur de tirages impossible", ex); }
        }
    }

    private static Dictionary<string, int> Load()
    {
        try { return Json.Load<Dictionary<string, int>>(FilePath); }
        catch (Exception ex) { Log.Error("impressions.json illisible", ex); return new(); }
    }
}
