/*
 * Turns launching at Windows sign-in on and off by writing or removing a value under the current
 * user's Run registry key, and reads that same value back to report the current state. Registry
 * failures are swallowed: IsEnabled reports false, and Set logs the error.
 */
using NorlaZa.Borne.Core;
using Microsoft.Win32;

namespace NorlaZa.Borne;

/// <summary>Lancement automatique au démarrage de Windows, via la clé Run de l'utilisateur.</summary>
internal static class AutoStartHelper {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "LaNorlaZa";

    public static bool IsEnabled() {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled, so a missing key, a missing value or a value
            // of another type all give false.
            return key?.GetValue(ValueName) is string;
        } catch {
            return false;
        }
    }

    public static void Set(bool enabled) {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // If the process path is unavailable, enabling silently writes nothing.
            if (enabled && Environment.ProcessPath is { } exe) {
                // The path is quoted so that a path containing spaces is read as one command.
                key.SetValue(ValueName, "\"" + exe + "\"");
            } else if (!enabled && key.GetValue(ValueName) != null) {
                key.DeleteValue(ValueName, false);
            }
        } catch (Exception ex) {
            Log.Error("Réglage du démarrage automatique impossible", ex);
        }
    }
}
