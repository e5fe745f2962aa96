/*
 * Holds shared helpers and small data types for the operator window: the selectable question
 * types, status brushes, price parsing, and paper-name classification. It also defines row holders
 * that keep references to the controls of dynamically built question and case editors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorlaZa.Borne.Core;
using Microsoft.Win32;

namespace NorlaZa.Borne;

public partial class OperatorWindow
{
    /// <summary>
    /// Each entry pairs a display label with the stored type value.
    /// </summary>
    private static readonly List<TypeChoice> QuestionTypes = new()
    {
        new("Texte", "texte"), new("Email", "email"), new("Téléphone", "telephone"),
        new("Code postal", "codepostal"), new("Nombre", "nombre"), new("Choix", "choix"),
        new("Oui / Non", "ouinon"),
    };

    private static readonly SolidColorBrush Ok = Theme.Brush(Color.FromRgb(0x2E, 0xB8, 0x72));
    private static readonly SolidColorBrush Warning = Theme.Brush(Color.FromRgb(0xE5, 0x9B, 0x2E));
    private static readonly SolidColorBrush Error = Theme.Brush(Color.FromRgb(0xD9, 0x4F, 0x3D));

    internal static bool TryParsePrice(string raw, out double euros)
    {
        // Strips the euro sign and accepts a comma as the decimal separator, then parses with the
        // invariant culture. For example, "2,50 €" becomes "2.50", gives 2.5 and is accepted,
        // while "0,05" parses but falls below the 0.1 to 500 range. "1.000,00" becomes "1.000.00"
        // and fails to parse.
        return double.TryParse(raw.Replace("€", "").Replace(',', '.').Trim(),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out euros)
               && euros is >= 0.1 and <= 500;
    }

    /// <summary>
    /// Uses case-insensitive substring checks, so a name such as "4x6 cut" also satisfies
    /// IsPostcardPaper. The order in which callers test these checks therefore matters.
    /// </summary>
    internal static bool IsStripPaper(string p) =>
        p.Contains("x2", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("2x6", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("2 x 6", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("cut", StringComparison.OrdinalIgnoreCase);

    internal static bool IsPostcardPaper(string p) =>
        p.Contains("6x4", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("4x6", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("10x15", StringComparison.OrdinalIgnoreCase) ||
        p.Contains("152x102", StringComparison.OrdinalIgnoreCase);

    private sealed record SettingChoice(string Label, long Value);

    private sealed record EventItem(string Label, EventLibrary.Entry Entry);

    private sealed record TypeChoice(string Label, string Value);

    /// <summary>
    /// The control fields are declared non-null but must be assigned before use, and Id stays empty
    /// until it is set.
    /// </summary>
    private sealed class QuestionRow
    {
        public string Id = "";
        public TextBox Label = null!;
        public ComboBox Type = null!;
        public CheckBox Required = null!;
        public TextBox Options = null!;
        public Grid Root = null!;
    }

    private sealed class CaseRow
    {
        public string Id = "";
        public TextBox Text = null!;
        public CheckBox Required = null!;
        public Grid Root = null!;
    }

    /// <summary>
    /// Value is untyped, so readers must cast it back to whatever type was stored.
    /// </summary>
    private sealed record Choice(string Label, object Value);
}
