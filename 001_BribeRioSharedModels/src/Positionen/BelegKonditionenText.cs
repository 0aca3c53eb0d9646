using System.Globalization;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Reine Formatierung fuer die Belegkonditionen. Geteilt von Vorschau und Drucklayout,
/// damit beide mit dem gleichen Text arbeiten und "0 %" und "0,00 €" nicht auseinanderlaufen — genau wie bei den Steuerzeilen
/// (<see cref="MwStSatzTabelle"/>).
/// </summary>
public static class BelegKonditionenText
{
    /// <summary>Nichts eingetragen. Bewusst ein Satzzeichen und nicht das uebliche
    /// "-", das im Rechnungstext das Minuszeichen ist.</summary>
    public const string Leer = "—";

    /// <summary>
    /// "0.##" drops trailing zeros, so 19 shows as "19 %" and 7.5 as "7,5 %" under a German
    /// culture.
    /// </summary>
    public static string Satz(decimal satz, CultureInfo kultur)
        => satz.ToString("0.##", kultur) + " %";

    /// <summary>
    /// Under de-DE, 1234.5 shows as "1.234,50 €".
    /// </summary>
    public static string Betrag(decimal betrag, CultureInfo kultur)
        => betrag.ToString("N2", kultur) + " €";

    // Mit U+2212 wie in der Rabattzeile — fuer die Belegkonditionen gibt es keinen
    // eigenen Vorgabewert, die Rabattzeile ist hier die naechstliegende Konvention.
    public static string Abzug(decimal betrag, CultureInfo kultur)
        => "−" + Betrag(Math.Abs(betrag), kultur);

    /// <summary>
    /// Die Mehrwertsteuer im Kopf: ein einzelner steuerfreier Satz nennt die Kategorie dazu;
    /// sonst werden die Saetze aufgezaehlt.
    /// Bewusst ohne Steuerbetrag — der steht in der Fusszeile und waere hier Doppelanzeige.
    /// </summary>
    public static string MwStKurz(IReadOnlyList<MwStAnteil> anteile, Func<TaxCategory, string?> kategorieKurz, CultureInfo kultur)
    {
        if (anteile is null || anteile.Count == 0)
        {
            return Leer;
        }

        // Only a single tax-exempt share names its category. If kategorieKurz returns null, the
        // plain rate list below is used.
        if (anteile.Count == 1 && anteile[0].IstSteuerfrei)
        {
            var kurz = kategorieKurz(anteile[0].Kategorie);
            if (kurz is not null)
            {
                return Satz(anteile[0].Satz, kultur) + " · " + kurz;
            }
        }

        // An empty result was already handled above, so Join never returns an empty string here.
        return string.Join(" · ", anteile.Select(a => Satz(a.Satz, kultur)));
    }
}
