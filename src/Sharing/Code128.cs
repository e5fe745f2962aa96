using System.Text;
using ZXing.OneD;

namespace NorlaZa.Borne.Sharing;

/// <summary>Code-barres Code 128 en SVG (barres calculées par ZXing.Net).</summary>
public static class Code128
{
    private const int Quiet = 10;   // zone de silence, en modules, de chaque côté

    /// <summary>SVG étirable (viewBox, sans proportions imposées) ; commence par « &lt;svg ».</summary>
    public static string Svg(string text, int height)
    {
        var bars = new Code128Writer().encode(text);
        int width = bars.Length + 2 * Quiet;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\"><rect width=\"{width}\" height=\"{height}\" fill=\"#fff\"/><path fill=\"#000\" d=\"");
        for (int x = 0; x < bars.Length; x++)
        {
            if (!bars[x] || (x > 0 && bars[x - 1])) continue;
            int run = 1;
            while (x + run < bars.Length && bars[x + run]) run++;
            sb.Append($"M{x + Quiet} 0h{run}v{height}h-{run}z");
        }
        sb.Append("\"/></svg>");
        return sb.ToString();
    }
}
