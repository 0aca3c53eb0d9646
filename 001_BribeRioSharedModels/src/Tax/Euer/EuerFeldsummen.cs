/*
 * Sums the tax components of all events per field and profit effect, and supplies the German
 * labels and euro formatting for printing those rows. EuerFeldsummen.Aus builds the rows from the
 * events, SummeGewinnwirksam adds up only the profit-effective ones, and EuerFeldsummenText turns
 * each row into a label, a marker and an amount. The sums are recomputed from the components on
 * every call and are not stored.
 */
namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Summe je steuerlichem Feld und Gewinnwirkung.</summary>
public sealed class EuerFeldsumme
{
    public EuerFieldKey Feld { get; init; }
    public bool Gewinnwirksam { get; init; }
    public decimal Betrag { get; init; }

    /// <summary>
    /// Unknown field values fall back to their enum name through EuerFeldbezeichnung.Text.
    /// </summary>
    public string Name => EuerFeldbezeichnung.Text(Feld);
}

/// <summary>Die Komponenten aller Ereignisse, gruppiert nach Feld und Gewinnwirkung,
/// geordnet nach dem Feld.</summary>
public sealed class EuerFeldsummen
{
    /// <summary>
    /// Starts as an empty array, so SummeGewinnwirksam and HatInhalt also work on an instance not
    /// built by Aus.
    /// </summary>
    public IReadOnlyList<EuerFeldsumme> Zeilen { get; init; } = Array.Empty<EuerFeldsumme>();

    /// <summary>Die Summe der gewinnwirksamen Felder — der steuerliche Gewinn
    /// (§ 4 Abs. 3 EStG).</summary>
    public decimal SummeGewinnwirksam => Zeilen.Where(z => z.Gewinnwirksam).Sum(z => z.Betrag);

    /// <summary>Ob es überhaupt Zeilen gibt.</summary>
    public bool HatInhalt => Zeilen.Count > 0;

    /// <summary>Bildet die Summen aus den Komponenten der Ereignisse.</summary>
    public static EuerFeldsummen Aus(IEnumerable<EuerTaxEvent> ereignisse)
    {
        // Null events, null component lists and null components are skipped, so null or empty
        // input gives no rows. Example: components (A, true, 100), (A, true, -30) and (A, false,
        // 19) give the row A/true 70 first and then A/false 19, because rows are ordered by the
        // field's enum number and then profit-effective before not.
        var zeilen = (ereignisse ?? Enumerable.Empty<EuerTaxEvent>())
            .Where(e => e != null)
            .SelectMany(e => e.Komponenten ?? Array.Empty<EuerTaxComponent>())
            .Where(k => k != null)
            .GroupBy(k => new { k.Feld, k.Gewinnwirksam })
            .Select(g => new EuerFeldsumme
            {
                Feld = g.Key.Feld,
                Gewinnwirksam = g.Key.Gewinnwirksam,
                Betrag = g.Sum(k => k.Betrag),
            })
            .OrderBy(z => (int)z.Feld)
            .ThenByDescending(z => z.Gewinnwirksam)
            .ToList();

        return new EuerFeldsummen { Zeilen = zeilen };
    }

}

/// <summary>
/// Die Texte des Blocks mit den Summen je steuerlichem Feld.
/// </summary>
public static class EuerFeldsummenText
{
    public const string Ueberschrift = "Summen je steuerlichem Feld — Lesehilfe, keine amtliche Gliederung";

    /// <summary>
    /// Label for the closing row, whose value matches SummeGewinnwirksam.
    /// </summary>
    public const string AbschlussBezeichnung = "Summe der gewinnwirksamen Felder = steuerlicher Gewinn (§ 4 Abs. 3 EStG)";

    public const string NichtGewinnwirksam = "nicht gewinnwirksam";

    public const string Gesperrt =
        "Keine Summen je Feld, solange der Gewinn nicht ermittelt ist — siehe Prüfhinweise. "
        + "Die Abschlusszeile dieses Blocks IST der steuerliche Gewinn; sie hier zu drucken "
        + "hieße, die oben verweigerte Zahl unter einer Bezeichnung auszuweisen, die genau "
        + "das behauptet. Das Blatt sagt damit NICHT, die Zahl sei unerreichbar: die Journaltabelle "
        + "darüber druckt jeden Betrag und ihre Kassensummen, und wer nachrechnet, kommt heran. "
        + "Verlassen Sie sich auf keine so gewonnene Zahl — sie ist genau die, die dieses Blatt "
        + "aus den genannten Gründen verweigert.";

    public const string Vorbehalt =
        "Lesehilfe für die Zuordnung — KEINE ausgefüllte Anlage EÜR. Die Anlage EÜR ändert ihre Zeilen "
        + "von Jahr zu Jahr; Zeilennummern und amtliche Kennzahlen stehen deshalb bewusst nicht dabei, "
        + "eine geratene sähe geprüft aus. Die Beträge stehen in Kassenrichtung (+ Zufluss, − Abfluss) "
        + "und sind aus denselben Komponenten gerechnet wie der Gewinn oben, nirgends gespeichert. "
        + "Ein Feld, das hier nicht steht, wurde in diesem Zeitraum nicht berührt — das ist etwas "
        + "anderes als null.";

    /// <summary>
    /// A null row gives an empty label instead of throwing.
    /// </summary>
    public static string Bezeichnung(EuerFeldsumme zeile) => zeile?.Name ?? string.Empty;

    /// <summary>
    /// Only rows that do not affect profit get the marker; null rows and profit-effective rows get
    /// an empty string.
    /// </summary>
    public static string Merkmal(EuerFeldsumme zeile)
        => zeile != null && !zeile.Gewinnwirksam ? NichtGewinnwirksam : string.Empty;

    // Zwei Nachkommastellen mit Euro und fester deutscher Kultur.
    public static string Betrag(decimal wert)
        => wert.ToString("N2", De) + " €";

    /// <summary>
    /// The fixed de-DE culture keeps the output the same on every machine, e.g. 1234.5 is printed
    /// as "1.234,50 €".
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = new("de-DE");
}
