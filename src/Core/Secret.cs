using System.Security.Cryptography;
using System.Text;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Protection des clés, mots de passe et fiches au repos (config.json, file d'envoi, registre RGPD) :
/// une ligne de base64. Sous Windows, DPAPI lié à la machine ; ailleurs (tests), AES-GCM avec une
/// clé aléatoire rangée dans le dossier de données.
/// </summary>
public static class Secret
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorlaZa.Borne");
    private static readonly object Gate = new();

    public static string ProtectString(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain ?? "");
        return Convert.ToBase64String(OperatingSystem.IsWindows() ? Dpapi(data, true) : Aes(data, true));
    }

    /// <summary>"" for null, empty or unreadable input: a key that cannot be read counts as missing.</summary>
    public static string UnprotectString(string? protectedText)
    {
        if (string.IsNullOrWhiteSpace(protectedText)) return "";
        try
        {
            var data = Convert.FromBase64String(protectedText.Trim());
            return Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? Dpapi(data, false) : Aes(data, false));
        }
        catch { return ""; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] Dpapi(byte[] data, bool protect) => protect
        ? ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine)
        : ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);

    private static byte[] Aes(byte[] data, bool protect)
    {
        using var gcm = new AesGcm(Key(), 16);
        if (protect)
        {
            var result = new byte[12 + 16 + data.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            gcm.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16));
            return result;
        }
        var plain = new byte[data.Length - 28];
        gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        return plain;
    }

    private static byte[] Key()
    {
        lock (Gate)
        {
            var file = Path.Combine(Paths.Root, "cle-locale.bin");
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(Paths.Root);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(file, key);
            return key;
        }
    }
}
