/*
 * Builds a touch keyboard out of rows of WPF buttons and reports each key press through
 * KeyPressed. The whole layout depends on three fields (mode, shift, symbols page). Any change to
 * them makes Build clear the panel and rebuild every row through Row and BottomRow. Key wires each
 * button to OnKey, which handles the layout keys (⇧, 123 é, ABC) locally and forwards every other
 * label as text. The host picks a layout by setting Mode and calls SetShift to keep the letter
 * case in step with the field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorlaZa.Borne.UI;

/// <summary>
/// Clavier tactile intégré (état "Saisie dans le navigateur") : remplace le clavier de
/// Windows, qui ne descend que partiellement dans la fenêtre du navigateur kiosque.
/// </summary>
public sealed class OnScreenKeyboard : StackPanel
{
    /// <summary>
    /// Key sizes are in WPF device-independent units, and Gap is the bottom margin under each row.
    /// </summary>
    private const double KeyWidth = 124;
    private const double KeyHeight = 96;
    private const double Gap = 10;

    private KeyboardMode _mode;
    private bool _shift;
    private bool _symbols;

    /// <summary>Touche pressée : caractère (ou " " pour l'espace), "⌫" effacer.</summary>
    public event Action<string>? KeyPressed;

    public OnScreenKeyboard()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        Build();
    }

    /// <summary>Mode du clavier (type de champ) : reconstruit la disposition des touches.</summary>
    public KeyboardMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            // Setting Mode always leaves the symbols page and resets shift: Text starts in
            // capitals, and every other mode starts in lowercase.
            _shift = value == KeyboardMode.Text; // majuscule en tête
            _symbols = false;
            Build();
        }
    }

    /// <summary>Synchronise l'état maj/min du champ (majuscule en tête de phrase).</summary>
    public void SetShift(bool on)
    {
        // Calls outside Text mode, or ones that would not change the state, return before Build,
        // so no needless rebuild happens.
        if (_mode != KeyboardMode.Text || _shift == on)
            return;
        _shift = on;
        Build();
    }

    private void Build()
    {
        Children.Clear();
        switch (_mode)
        {
            case KeyboardMode.Numeric:
                Row("1", "2", "3");
                Row("4", "5", "6");
                Row("7", "8", "9");
                // The blank " " label is hidden by Key but keeps its slot, so "0" and "⌫" stay
                // aligned under the digits.
                Row(" ", "0", "⌫");
                break;

            case KeyboardMode.Phone:
                Row("1", "2", "3");
                Row("4", "5", "6");
                Row("7", "8", "9");
                Row("+", "0", "⌫");
                break;

            default:
                if (_symbols)
                {
                    Row("1", "2", "3", "4", "5", "6", "7", "8", "9", "0");
                    Row("é", "è", "ê", "à", "â", "ç", "ù", "û", "ô", "î");
                    Row("-", "_", ".", ",", "'", "&", "(", ")", "/", "⌫");
                    BottomRow();
                    break;
                }

                var letters = new[]
                {
                    new[] { "a", "z", "e", "r", "t", "y", "u", "i", "o", "p" },
                    new[] { "q", "s", "d", "f", "g", "h", "j", "k", "l", "m" },
                    new[] { "⇧", "w", "x", "c", "v", "b", "n", "'", "-", "⌫" }
                };
                foreach (var line in letters)
                {
                    var keys = new List<string>();
                    foreach (var k in line)
                        keys.Add(_shift && k.Length == 1 && char.IsLetter(k[0]) ? k.ToUpperInvariant() : k);
                    Row(keys.ToArray());
                }
                BottomRow();
                break;
        }
    }

    private void BottomRow()
    {
        var row = NewRow();
        row.Children.Add(Key(_symbols ? "ABC" : "123 é", width: 191, special: true));
        if (_mode == KeyboardMode.Email)
        {
            row.Children.Add(Key("@", KeyWidth));
            row.Children.Add(Key(".", KeyWidth));
            row.Children.Add(Key("@gmail.com", width: 258, special: true));
            row.Children.Add(Key("@orange.fr", width: 258, special: true));
            row.Children.Add(Key("@hotmail.fr", width: 258, special: true));
            row.Children.Add(Key(".com", width: KeyWidth, special: true));
        }
        else
        {
            row.Children.Add(Key("espace", width: 794));
            row.Children.Add(Key(".", KeyWidth));
            row.Children.Add(Key("@", KeyWidth));
        }
        Children.Add(row);
    }

    private void Row(params string[] keys)
    {
        var row = NewRow();
        // Numeric and Phone rows hold three keys, so each is widened to 198.4 instead of 124.
        bool compact = _mode is KeyboardMode.Numeric or KeyboardMode.Phone;
        foreach (var k in keys)
            row.Children.Add(Key(k, width: compact ? 198.4 : KeyWidth,
                special: k is "⇧" or "⌫"));
        Children.Add(row);
    }

    private static StackPanel NewRow() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, Gap)
    };

    private Button Key(string label, double width, bool special = false)
    {
        var button = new Button
        {
            Content = label,
            Width = width,
            Height = KeyHeight,
            Margin = new Thickness(5, 0, 5, 0),
            Style = (Style)Application.Current.FindResource("PinKey"),
            FontSize = label.Length > 5 ? 30 : 40
        };
        if (special)
            button.Background = new SolidColorBrush(Color.FromRgb(0xE2, 0xEA, 0xEA));
        // This check runs after the grey fill for special keys, so an active shift key shows the
        // highlight brush instead of grey.
        if (label == "⇧" && _shift)
            button.Background = (Brush)Application.Current.FindResource("PrimarySoftBrush");
        if (string.IsNullOrWhiteSpace(label))
            button.Visibility = Visibility.Hidden; // touche réservée : emplacement conservé
        // The handler captures the label as drawn. Because Build recreates the buttons whenever
        // shift changes, a capital letter is sent as a capital.
        button.Click += (_, _) => OnKey(label);
        return button;
    }

    private void OnKey(string label)
    {
        switch (label)
        {
            // The three layout keys return here, so they never reach the shift reset below and
            // never raise KeyPressed.
            case "⇧":
                _shift = !_shift;
                Build();
                return;
            case "123 é":
                _symbols = true;
                Build();
                return;
            case "ABC":
                _symbols = false;
                Build();
                return;
            case "espace":
                // The "espace" label is translated to a single space. The hidden " " key in
                // Numeric mode cannot be clicked.
                KeyPressed?.Invoke(" ");
                break;
            default:
                KeyPressed?.Invoke(label);
                break;
        }
        // Maj ponctuelle : les lettres retombent en minuscule après chaque frappe.
        if (_shift && _mode == KeyboardMode.Text && label.Length == 1 && char.IsLetter(label[0]))
        {
            // Only a single letter typed in Text mode clears shift. Digits, punctuation and the
            // email shortcuts leave it on.
            _shift = false;
            Build();
        }
    }
}
