/*
 * Works out a camera's brand from its identifier and names, and lists the cameras of a brand.
 * BrandOf decides the brand from text alone. Find blocks while Windows enumerates enabled WPD
 * interfaces, then tags each device with BrandOf. EntriesFor asks MtpDevice.ListDevices first and
 * falls back to Find only when that list holds nothing of the wanted brand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorlaZa.Borne.Camera.Wpd;
using NorlaZa.Borne.Core;
using Windows.Devices.Enumeration;

namespace NorlaZa.Borne.Camera.Brands;

/// <summary>
/// Appareil détecté : nom, identifiant Windows et marque.
/// </summary>
internal sealed record DetectedCamera(string Name, string Id, CameraBrand Brand)
{
    public override string ToString() => $"{Name} ({Brand})";
}

internal static class CameraDetect
{
    private const string WpdInterfaceSelector =
        "System.Devices.InterfaceClassGuid:=\"{6AC27878-A6FA-4155-BA85-F98F491D4F33}\""
        + " AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

    public static CameraBrand BrandOf(string id, string name, string manufacturer = "")
    {
        // Lowercasing makes every check case-insensitive. The spaces keep the three parts apart,
        // so " ilce" can match at the start of the name. The first matching test wins: text
        // containing both "canon" and "sony" returns Canon.
        var txt = (id + " " + name + " " + manufacturer).ToLowerInvariant();
        if (txt.Contains("vid_04b0") || txt.Contains("nikon")) return CameraBrand.Nikon;
        if (txt.Contains("vid_04a9") || txt.Contains("canon")) return CameraBrand.Canon;
        if (txt.Contains("vid_054c") || txt.Contains("sony")
            || txt.StartsWith("ilce") || txt.Contains(" ilce")) return CameraBrand.Sony;
        if (txt.Contains("vid_04cb") || txt.Contains("fujifilm")) return CameraBrand.Fujifilm;
        if (txt.Contains("vid_04da") || txt.Contains("panasonic") || txt.Contains("lumix"))
            return CameraBrand.Panasonic;
        if (txt.Contains("vid_07b4") || txt.Contains("vid_33a2") || txt.Contains("olympus")
            || txt.Contains("om digital")) return CameraBrand.Olympus;
        return CameraBrand.Unknown;
    }

    /// <summary>Les appareils WPD du système (par interface, sans ouverture).</summary>
    public static List<DetectedCamera> Find()
    {
        try
        {
            // GetResult blocks the calling thread until enumeration finishes.
            var all = DeviceInformation
                .FindAllAsync(WpdInterfaceSelector)
                .AsTask().GetAwaiter().GetResult();
            // A device of unknown brand is kept only if its name starts with "D", and it is then
            // reported as Nikon. For example, an unknown "D750" becomes Nikon, while an unknown
            // "Webcam" is dropped.
            return all
                .Select(d => new DetectedCamera(d.Name, d.Id, BrandOf(d.Id, d.Name)))
                .Where(d => d.Brand != CameraBrand.Unknown
                            || d.Name.StartsWith("D", StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Brand == CameraBrand.Unknown ? d with { Brand = CameraBrand.Nikon } : d)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any enumeration failure is logged and gives an empty list instead of an exception.
            Log.Warn("Détection des appareils (WinRT) impossible : " + ex.Message);
            return new List<DetectedCamera>();
        }
    }

    /// <summary>Les appareils d'une marque, avec le nom lisible WPD si dispo.</summary>
    public static List<MtpDevice.DeviceEntry> EntriesFor(CameraBrand brand)
    {
        var wpd = MtpDevice.ListDevices()
            .Where(e => BrandOf(e.Id, e.FriendlyName, e.Manufacturer) == brand)
            .ToList();
        // Fallback entries use the brand's name as their manufacturer.
        if (wpd.Count == 0)
            wpd.AddRange(Find().Where(d => d.Brand == brand)
                .Select(d => new MtpDevice.DeviceEntry(d.Id, d.Name, brand.ToString())));
        return wpd;
    }
}
