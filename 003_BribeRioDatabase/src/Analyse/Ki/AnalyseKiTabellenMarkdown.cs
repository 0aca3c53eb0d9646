/*
 * Renders an AnalyseKiTabelle as a Markdown pipe table. The output is a bold title, header and
 * separator rows, at most maxZeilen data rows formatted cell by cell through WertText, and an
 * italic footer with the shown and total row counts, the timestamp and the filter.
 */
namespace BribeRio.Database.Analyse.Ki;

using System.Globalization;
using System.Text;

/// <summary>
/// Erzeugt eine echte Markdown-Pipe-Tabelle fuer die Assistenten-Karte.
/// </summary>
public static class AnalyseKiTabellenMarkdown
{
    /// <summary>
    /// A fixed German culture gives dot grouping and a decimal comma regardless of the machine
    /// culture: 1234.5m becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Text falls into the default branch, where pipes become "¦" and line breaks become spaces so
    /// a cell cannot split the table row. A date at exactly midnight is shown without a time.
    /// </summary>
    internal static string WertText(object? wert) => wert switch
    {
        null => "",
        decimal m => m.ToString("#,##0.00", De),
        double f => f.ToString("#,##0.00", De),
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("dd.MM.yyyy", De) : d.ToString("dd.MM.yyyy HH:mm", De),
        bool b => b ? "ja" : "nein",
        _ => (wert.ToString() ?? "").Replace("|", "¦").Replace("\r", " ").Replace("\n", " "),
    };

    /// <summary>
    /// Baut die Markdown-Tabelle mit Titel und Stand-Fusszeile; zeigt maximal
    /// <paramref name="maxZeilen"/> Zeilen und vermerkt die Zahl.
    /// </summary>
    public static string Baue(AnalyseKiTabelle t, string titel, int maxZeilen = 100)
    {
        var sb = new StringBuilder();
        sb.Append("**").Append(titel.Trim()).AppendLine("**").AppendLine();
        sb.Append("| ").Append(string.Join(" | ", t.Spalten)).AppendLine(" |");
        sb.Append("|").Append(string.Concat(Enumerable.Repeat(" --- |", t.Spalten.Count))).AppendLine();
        foreach (var zeile in t.Zeilen.Take(maxZeilen))
            sb.Append("| ").Append(string.Join(" | ", zeile.Select(WertText))).AppendLine(" |");
        // With 250 rows and maxZeilen 100, the footer reads "100 von 250 Zeilen".
        var gezeigt = Math.Min(maxZeilen, t.Zeilen.Count);
        sb.AppendLine();
        sb.Append('_').Append(gezeigt).Append(" von ").Append(t.Zeilen.Count)
          .Append(" Zeilen · Stand: ").Append(t.Stand.ToString("dd.MM.yyyy HH:mm", De))
          .Append(" · Filter: ").Append(t.FilterBeschreibung).Append('_').AppendLine();
        return sb.ToString();
    }
}
