using System.Text;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Vergleichsformen eines Suchtexts: die normalisierte Form (klein, Leerraum zu einem Leerzeichen
/// zusammengezogen, getrimmt) und die kompakte Form (nur Buchstaben und Ziffern), etwa für Nummern.
/// </summary>
public static class SuchNormalisierung
{
    public static string Normalisiere(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        bool leer = false;
        foreach (char c in text.Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                leer = true;
                continue;
            }
            if (leer) sb.Append(' ');
            leer = false;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    public static string Kompakt(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}

/// <summary>Markierungen der Suchbegriffe in einem Text, Auszüge darum herum und die Aufteilung in Treffer und Rest.</summary>
public static class SuchMarkierung
{
    /// <summary>Zeilenumbrüche und Leerraumfolgen werden zu einem Leerzeichen; getrimmt.</summary>
    public static string Einzeilig(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        bool leer = false;
        foreach (char c in text.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                leer = true;
                continue;
            }
            if (leer) sb.Append(' ');
            leer = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Alle Stellen der Begriffe im Text, ohne Beachtung der Groß-/Kleinschreibung, überlappende
    /// zusammengefasst. Bei Nummernfeldern zählt auch die Nummernform eines Begriffs.
    /// </summary>
    public static IReadOnlyList<TextBereich> Finde(string text, IEnumerable<SuchBegriff> begriffe, bool nummer)
    {
        var bereiche = new List<TextBereich>();
        if (string.IsNullOrEmpty(text) || begriffe == null) return bereiche;
        foreach (var begriff in begriffe.Where(b => b != null))
        {
            foreach (var suche in new[] { begriff.Roh.Trim(), begriff.Norm, nummer ? begriff.Nummernform : "" })
            {
                if (string.IsNullOrEmpty(suche)) continue;
                for (int i = text.IndexOf(suche, StringComparison.OrdinalIgnoreCase); i >= 0;
                     i = text.IndexOf(suche, i + 1, StringComparison.OrdinalIgnoreCase))
                    bereiche.Add(new TextBereich(i, suche.Length));
            }
        }
        var ergebnis = new List<TextBereich>();
        foreach (var b in bereiche.OrderBy(b => b.Start).ThenByDescending(b => b.Laenge))
        {
            if (ergebnis.Count > 0 && b.Start <= ergebnis[^1].Ende)
            {
                var letzter = ergebnis[^1];
                ergebnis[^1] = new TextBereich(letzter.Start, Math.Max(letzter.Ende, b.Ende) - letzter.Start);
            }
            else
            {
                ergebnis.Add(b);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Ein Auszug von höchstens <paramref name="maxLaenge"/> Zeichen, der
    /// <paramref name="kontextVorne"/> Zeichen vor der ersten Markierung beginnt; die
    /// Markierungen darin sind auf den Auszug verschoben und an seinen Rändern gekappt.
    /// </summary>
    public static SuchAusschnitt Ausschnitt(string text, IReadOnlyList<TextBereich> markierungen, int kontextVorne, int maxLaenge)
    {
        text ??= string.Empty;
        markierungen ??= Array.Empty<TextBereich>();
        int start = markierungen.Count > 0 ? Math.Max(0, markierungen[0].Start - Math.Max(0, kontextVorne)) : 0;
        int laenge = Math.Min(Math.Max(0, maxLaenge), text.Length - start);
        var verschoben = markierungen
            .Where(m => m.Ende > start && m.Start < start + laenge)
            .Select(m =>
            {
                int von = Math.Max(m.Start, start) - start;
                int bis = Math.Min(m.Ende, start + laenge) - start;
                return new TextBereich(von, bis - von);
            })
            .ToList();
        return new SuchAusschnitt(text.Substring(start, laenge), verschoben);
    }

    /// <summary>Der Text in Stücke zerlegt, abwechselnd Rest und Treffer, in Textreihenfolge.</summary>
    public static IReadOnlyList<TextTeil> Teile(string text, IReadOnlyList<TextBereich> markierungen)
    {
        var teile = new List<TextTeil>();
        text ??= string.Empty;
        int pos = 0;
        foreach (var m in (markierungen ?? Array.Empty<TextBereich>()).OrderBy(m => m.Start))
        {
            int von = Math.Clamp(m.Start, pos, text.Length);
            int bis = Math.Clamp(m.Ende, von, text.Length);
            if (von > pos) teile.Add(new TextTeil(text.Substring(pos, von - pos), false));
            if (bis > von) teile.Add(new TextTeil(text.Substring(von, bis - von), true));
            pos = bis;
        }
        if (pos < text.Length) teile.Add(new TextTeil(text.Substring(pos), false));
        return teile;
    }
}
