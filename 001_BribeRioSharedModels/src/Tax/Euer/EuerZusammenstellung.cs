/*
 * Builds the block of totals per tax field. EuerFeldsummen.Aus flattens the components of all
 * events, groups them by field and profit effect, and sums each group into one EuerFeldsumme,
 * whose label comes from EuerFeldbezeichnung. EuerFeldsummenText supplies the heading, the caveat
 * and the text shown while locked, and formats labels, markers and amounts in de-DE. The closing
 * line is SummeGewinnwirksam, which adds only the profit-effective rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Die deutsche Bezeichnung je steuerlichem Feld.</summary>
public static class EuerFeldbezeichnung
{
    /// <summary>
    /// An enum value without a mapping falls back to its member name, so a new field appears under
    /// its code name instead of failing.
    /// </summary>
    public static string Text(EuerFieldKey feld) => feld switch
    {
        EuerFieldKey.OperatingRevenueTaxable => "Umsatzerlöse",
        EuerFieldKey.OperatingRevenueTaxFree => "Umsatzerlöse ohne Umsatzsteuer",
        EuerFieldKey.ReceivedVat => "Vereinnahmte Umsatzsteuer",
        EuerFieldKey.VatRefund => "Erstattung vom Finanzamt",
        EuerFieldKey.OtherOperatingIncome => "Sonstige Betriebseinnahmen",
        EuerFieldKey.AssetDisposalProceeds => "Anlagenabgang, Veräußerungserlös",
        EuerFieldKey.GoodsAndMaterials => "Waren, Roh- und Hilfsstoffe",
        EuerFieldKey.PurchasedServices => "Fremdleistungen",
        EuerFieldKey.DeductibleInputVat => "Abziehbare Vorsteuer",
        EuerFieldKey.VatPayments => "Umsatzsteuer-Zahlung ans Finanzamt",
        EuerFieldKey.OtherOperatingExpense => "Sonstige Betriebsausgaben",
        EuerFieldKey.Depreciation => "Abschreibung (AfA)",
        EuerFieldKey.AssetDisposalBookValue => "Anlagenabgang, Restbuchwert",
        EuerFieldKey.PrivateContribution => "Privateinlage",
        EuerFieldKey.PrivateWithdrawal => "Privatentnahme",
        EuerFieldKey.NeutralTransfer => "Umbuchung",
        EuerFieldKey.AssetAcquisition => "Anschaffung Anlagegut (über die AfA verteilt)",
        EuerFieldKey.Unclassified => "Nicht eingeordnet",
        _ => feld.ToString(),
    };

    /// <summary>Felder, die nur die Umsatzsteuerseite eines Vorgangs tragen.</summary>
    public static bool IstReineSteuerseite(EuerFieldKey feld) =>
        feld == EuerFieldKey.ReceivedVat || feld == EuerFieldKey.DeductibleInputVat;
}

/// <summary>Eine Zeile der Feldsummen.</summary>
public sealed class EuerFeldsumme
{
    public EuerFieldKey Feld { get; init; }

    public bool Gewinnwirksam { get; init; }

    public decimal Betrag { get; init; }

    public string Name => EuerFeldbezeichnung.Text(Feld);
}

/// <summary>Die Summen je Feld und Gewinnwirksamkeit, gerechnet aus den Komponenten der Ereignisse.</summary>
public sealed class EuerFeldsummen
{
    /// <summary>
    /// Recomputed from Zeilen on each access. For example, rows +1000 and −200 that affect profit
    /// plus +190 that does not give 800.
    /// </summary>
    public decimal SummeGewinnwirksam => Zeilen.Where(z => z.Gewinnwirksam).Sum(z => z.Betrag);

    /// <summary>
    /// False when no event carried any component. Per Vorbehalt, a missing field means untouched,
    /// not zero.
    /// </summary>
    public bool HatInhalt => Zeilen.Count > 0;

    public static EuerFeldsummen Aus(IEnumerable<EuerTaxEvent> ereignisse)
    {
        // Null events, null component lists and null components are skipped. A field that occurs
        // both with and without profit effect yields two rows, ordered by the enum's numeric
        // order, with the profit-effective row first.
        var zeilen = (ereignisse ?? Enumerable.Empty<EuerTaxEvent>())
            .Where(e => e != null)
            .SelectMany(e => e.Komponenten ?? Array.Empty<EuerTaxComponent>())
            .Where(k => k != null)
            .GroupBy(k => (k.Feld, k.Gewinnwirksam))
            .Select(g => new EuerFeldsumme
            {
                Feld = g.Key.Feld,
                Gewinnwirksam = g.Key.Gewinnwirksam,
                Betrag = g.Sum(k => k.Betrag),
            })
            .OrderBy(z => z.Feld)
            .ThenByDescending(z => z.Gewinnwirksam)
            .ToList();

        return new EuerFeldsummen { Zeilen = zeilen };
    }

    /// <summary>
    /// Defaults to an empty list, so SummeGewinnwirksam on a new instance is 0 and HatInhalt is
    /// false.
    /// </summary>
    public IReadOnlyList<EuerFeldsumme> Zeilen { get; init; } = Array.Empty<EuerFeldsumme>();
}

/// <summary>
/// Summen je steuerlichem Feld — Präsentation, kein Bericht.
/// </summary>
public static class EuerFeldsummenText
{
    /// <summary>Die Überschrift des Blocks. Sie sagt, wozu die Zahlen NICHT gut sind.</summary>
    public const string Ueberschrift = "Summen je steuerlichem Feld — Lesehilfe, keine amtliche Gliederung";

    /// <summary>Die Bezeichnung der Abschlusszeile.</summary>
    public const string AbschlussBezeichnung = "Summe der gewinnwirksamen Felder = steuerlicher Gewinn (§ 4 Abs. 3 EStG)";

    /// <summary>
    /// Merkmal returns this for rows that do not affect profit and returns an empty string for all
    /// other rows.
    /// </summary>
    public const string NichtGewinnwirksam = "nicht gewinnwirksam";

    /// <summary>
    /// Was an die Stelle der Summen tritt, solange der Gewinn nicht geliefert wird.
    /// </summary>
    public const string Gesperrt =
        "Keine Summen je Feld, solange der Gewinn nicht ermittelt ist — siehe Prüfhinweise. Die "
        + "Abschlusszeile dieses Blocks IST der steuerliche Gewinn; sie hier zu drucken hieße, die "
        + "oben verweigerte Zahl unter einer Bezeichnung auszuweisen, die genau das behauptet. Das Blatt "
        + "sagt damit NICHT, die Zahl sei unerreichbar: die Journaltabelle darüber druckt jeden "
        + "Betrag und ihre Kassensummen, und wer nachrechnet, kommt heran. "
        + "Verlassen Sie sich auf keine so gewonnene Zahl — sie ist genau die, die dieses Blatt "
        + "aus den genannten Gründen verweigert.";

    /// <summary>
    /// The amounts are signed in cash direction, the same sign convention as the components they
    /// are summed from.
    /// </summary>
    public const string Vorbehalt =
        "Lesehilfe für die Zuordnung — KEINE ausgefüllte Anlage EÜR. Die Anlage EÜR ändert ihre "
        + "Zeilen von Jahr zu Jahr; Zeilennummern und amtliche Kennzahlen stehen deshalb bewusst nicht "
        + "dabei, eine geratene sähe geprüft aus. Die Beträge stehen in Kassenrichtung "
        + "(+ Zufluss, − Abfluss) und sind aus denselben Komponenten gerechnet wie der Gewinn oben, "
        + "nirgends gespeichert. Ein Feld, das hier nicht steht, wurde in diesem Zeitraum nicht "
        + "berührt — das ist etwas anderes als null.";

    /// <summary>Die Bezeichnung einer Zeile.</summary>
    public static string Bezeichnung(EuerFeldsumme zeile) => zeile?.Name ?? string.Empty;

    /// <summary>Das Merkmal einer nicht gewinnwirksamen Zeile; sonst leer.</summary>
    public static string Merkmal(EuerFeldsumme zeile) =>
        zeile is null || zeile.Gewinnwirksam ? string.Empty : NichtGewinnwirksam;

    /// <summary>Deutsche Zahl mit Währung.</summary>
    public static string Betrag(decimal wert) => wert.ToString("N2", De) + " €";

    /// <summary>
    /// A fixed de-DE culture uses "." for thousands and "," for decimals, so Betrag(1234.5m) gives
    /// "1.234,50 €" whatever the machine culture.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
}
