using System;
using System.IO;
using System.Reflection;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Un événement de démonstration (templates/fond/cadre + config) est embarqué dans le
/// programme et installé automatiquement au premier démarrage, pour que la borne
/// fonctionne tout de suite. Dès que l'opérateur pose un vrai événement, c'est lui qui compte.
/// </summary>
public static class DefaultAssets
{
    private const string Prefix = "defaut/evenement/";

    /// <summary>Version du package de démonstration. Les bornes dont l'événement démo est plus ancien le remplacent.</summary>
    public const int DemoVersion = 2;

    /// <summary>
    /// Called at startup. With no event file, the demo is installed without overwriting any file
    /// already in the event folder.
    /// </summary>
    public static void EnsureInstalled()
    {
        if (!File.Exists(Paths.EventFile))
        {
            Install(overwrite: false);
            return;
        }
        // Événement démo d'une version antérieure : on le remplace.
        var cfg = EventConfig.Load();
        // Only an event whose Id is still "demo" is refreshed; a missing VersionDemo counts as 1,
        // so with DemoVersion 2 it is reinstalled. An operator's own event is never touched.
        if (cfg.Id == "demo" && cfg.VersionDemo.GetValueOrDefault(1) < DemoVersion)
        {
            Install(overwrite: true);
        }
    }

    public static void Install(bool overwrite)
    {
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Resource names are normalised to forward slashes so the prefix test works whichever
            // separator they were stored with.
            var normalized = name.Replace('\\', '/');
            if (!normalized.StartsWith(Prefix, StringComparison.Ordinal)) continue;

            // Example: "defaut/evenement/modeles/classique/modele.json" becomes
            // "modeles\classique\modele.json" under EventDir.
            var rel = normalized[Prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            var dest = Path.Combine(Paths.EventDir, rel);
            // Without overwrite, files the operator already placed are kept and only missing ones
            // are added.
            if (!overwrite && File.Exists(dest)) continue;

            // Subfolders are created first because File.Create fails when the parent directory is
            // missing.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var src = asm.GetManifestResourceStream(name)!;
            using var dst = File.Create(dest);
            src.CopyTo(dst);
        }
        Log.Info("Événement de démonstration installé.");
    }
}
