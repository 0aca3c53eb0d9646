/*
 * Classifies one receipt into a UStVA reporting position and returns the position, whether German
 * output VAT arises, two flags, and a hint code, hint text and basis for review. For income,
 * OrdneEinnahme first asks AusserhalbDeutschlands whether the snapshot's reporting route takes the
 * sale out of domestic reporting, and only otherwise picks a position from the tax rate. Expenses
 * map straight to input tax. Receipts without VAT effect map to the ignored position and get a
 * hint only when VAT is shown on them.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ergebnis der fachlichen Einordnung eines Belegs in die UStVA.
/// </summary>
public sealed class UStVaEinordnung
{
    /// <summary>
    /// Die ermittelte Position, unabhängig davon, ob fachlich eine deutsche
    /// Umsatzsteuer entsteht.
    /// </summary>
    public UStVaPosition Position { get; init; }

    /// <summary>
    /// Erzeugt der Beleg eine deutsche Ausgangsumsatzsteuer, die in der UStVA zu
    /// melden ist. Eine innergemeinschaftliche Lieferung ist in Deutschland nach
    /// §§ 4 Nr. 1 Buchst. b, 6a UStG steuerfrei und erzeugt daher keine deutsche
    /// Ausgangsumsatzsteuer.
    /// </summary>
    public bool ErzeugtDeutscheAusgangsUst { get; init; }

    /// <summary>
    /// Nutzerverständlicher Hinweis zur Einordnung. Leer, wenn die Einnahme
    /// regulär zu besteuern ist.
    /// </summary>
    public string Hinweis { get; init; } = string.Empty;

    /// <summary>Stabiler technischer Hinweis-Code (Prüfung, Report). Leer, wenn kein Hinweis.</summary>
    public string HinweisCode { get; init; } = string.Empty;

    /// <summary>Expliziter Grund der Einordnung fuer Review und Nachvollziehbarkeit.</summary>
    public string Grundlage { get; init; } = string.Empty;

    /// <summary>
    /// Set only on the domestic income path, from the legacy flag or the snapshot's route; every
    /// other path leaves both false.
    /// </summary>
    public bool IstInnergemeinschaftlich { get; init; }
    public bool IstAusfuhr { get; init; }
}

/// <summary>
/// Reine fachliche Einordnung ohne Persistenz.
/// </summary>
public static class UStVaEinordner
{
    /// <summary>
    /// Thresholds in percent compared with &gt;=, so a rate counts by the band it reaches rather
    /// than by exact match.
    /// </summary>
    private const decimal Regelsatz = 19m;
    private const decimal ErmaessigterSatz = 7m;

    public static UStVaEinordnung OrdneEinnahme(
        decimal steuersatzProzent,
        DocumentTaxSnapshot? snapshot,
        bool istInnergemeinschaftlichLegacy = false,
        bool istAusfuhrLegacy = false)
    {
        // A non-null tuple means the snapshot's route removes the sale from rate-based
        // classification, and the method returns at once.
        var ausserhalb = AusserhalbDeutschlands(snapshot);
        if (ausserhalb is not null)
        {
            return new UStVaEinordnung
            {
                Position = UStVaPosition.NichtSteuerbarLeistungsortAusland,
                ErzeugtDeutscheAusgangsUst = false,
                IstInnergemeinschaftlich = false,
                IstAusfuhr = false,
                HinweisCode = ausserhalb.Value.Code,
                Hinweis = ausserhalb.Value.Hinweis,
                Grundlage = ausserhalb.Value.Grundlage,
            };
        }

        // Die Legacy-Flags bleiben als weitere Prüfstufe erhalten, falls ein Beleg
        // ohne vollständigen Snapshot erfasst wurde.
        var istInnergemeinschaftlich = istInnergemeinschaftlichLegacy || snapshot?.ReportingRoute == ReportingRoute.IntraCommunitySupply;
        var istAusfuhr = istAusfuhrLegacy || snapshot?.ReportingRoute == ReportingRoute.Export;

        // The position depends on the rate alone: 19 or more gives the standard position, and 7 up
        // to below 19 gives the reduced one (16, for example, lands in the reduced band). Anything
        // below 7, including 0, gives the other tax-free position; the two flags above do not
        // change it.
        var position = steuersatzProzent >= Regelsatz ? UStVaPosition.SteuerpflichtigRegelsatz
            : steuersatzProzent >= ErmaessigterSatz ? UStVaPosition.SteuerpflichtigErmaessigt
            : UStVaPosition.SteuerfreiUebrige;
        // Output VAT is flagged only for the two taxable positions; the basis text records either
        // the missing snapshot or the snapshot's route.
        return new UStVaEinordnung
        {
            Position = position,
            ErzeugtDeutscheAusgangsUst = position is UStVaPosition.SteuerpflichtigRegelsatz or UStVaPosition.SteuerpflichtigErmaessigt,
            IstInnergemeinschaftlich = istInnergemeinschaftlich,
            IstAusfuhr = istAusfuhr,
            Grundlage = snapshot is null ? "Steuersatz am Beleg (kein Steuer-Snapshot vorhanden)." : $"Steuer-Snapshot: ReportingRoute={snapshot.ReportingRoute}, deutscher Umsatz.",
        };
    }

    /// <summary>
    /// Expenses always map to input tax, with no hint and both flags false.
    /// </summary>
    public static UStVaEinordnung OrdneAusgabe() => new()
    {
        Position = UStVaPosition.Vorsteuer,
        Grundlage = "Ausgabebeleg.",
    };

    public static UStVaEinordnung OrdneOhneUmsatzsteuerwirkung(UStVaNeutralGrund grund,
        decimal ustAmBeleg)
    {
        // Both switches fall back to the neutral-receipt wording for any reason other than
        // Finanzamt or EinordnungUnbekannt.
        var grundtext = grund switch
        {
            UStVaNeutralGrund.Finanzamt => "Der Beleg ist eine Zahlung an das oder eine Erstattung vom Finanzamt",
            UStVaNeutralGrund.EinordnungUnbekannt => "Der Belegtyp fehlt oder ist unbekannt; die Einordnung dieses Belegs ist damit nicht festgestellt (die EUER verweigert dafuer den Gewinn)",
            _ => "Der Beleg ist ergebnisneutral (Privatentnahme, Privateinlage, Umbuchung oder Abschreibung)",
        };
        var artMeldung = grund switch
        {
            UStVaNeutralGrund.Finanzamt => "Steuerbeleg (EuerVorgangMapper.BestimmeArt = Steuer).",
            UStVaNeutralGrund.EinordnungUnbekannt => "Einordnung unbekannt (EuerVorgangMapper.EinordnungIstUnbekannt = true).",
            _ => "Ergebnisneutraler Beleg (EuerVorgangMapper.BestimmeArt = Neutral).",
        };
        // Hint and code stay empty when no VAT is shown. Otherwise the amount is formatted with
        // de-DE grouping (1234.5 becomes 1.234,50) and the text states that it is not declared.
        return new UStVaEinordnung
        {
            Position = UStVaPosition.Ignorieren,
            ErzeugtDeutscheAusgangsUst = false,
            IstInnergemeinschaftlich = false,
            IstAusfuhr = false,
            HinweisCode = ustAmBeleg == 0m ? string.Empty : "USTVA_KEINE_VORSTEUER",
            Hinweis = ustAmBeleg == 0m ? string.Empty :
                $"{grundtext} und liefert keinen Vorsteuerabzug nach § 15 Abs. 1 UStG. Die am " +
                $"Beleg geführte Umsatzsteuer von {ustAmBeleg.ToString("N2", DeAnzeige)} € " +
                "wird nicht angemeldet.",
            Grundlage = artMeldung,
        };
    }

    private static readonly CultureInfo DeAnzeige = CultureInfo.GetCultureInfo("de-DE");


    /// <summary>
    /// Returns null when there is no snapshot or the route is none of the five listed, which sends
    /// the receipt to rate-based classification. Reverse charge also returns a tuple, with empty
    /// code and hint, so it lands on the foreign position as well.
    /// </summary>
    private static (string Code, string Hinweis, string Grundlage)? AusserhalbDeutschlands(DocumentTaxSnapshot? s)
    {
        if (s is null) return null;
        var land = s.PlaceOfSupplyCountry ?? "im Ausland";
        // A missing place-of-supply country is worded as abroad. For manual review, a non-blank
        // ReviewReason is appended after a colon; otherwise the sentence ends with a period.
        return s.ReportingRoute switch
        {
            ReportingRoute.OssUnion => (
                "USTVA_OSS_EXCLUDED",
                $"Umsatz mit Leistungsort {land} wird ueber Union-OSS gemeldet und ist in Deutschland nicht steuerbar.",
                $"Steuer-Snapshot: ReportingRoute=OssUnion, Regelversion {s.RuleVersion}."),
            ReportingRoute.DestinationCountryNationalVat => (
                "USTVA_FOREIGN_NATIONAL_VAT",
                $"Leistungsort {land}: der Umsatz ist im Bestimmungsland zu erklaeren, nicht in der deutschen UStVA.",
                "Steuer-Snapshot: ReportingRoute=DestinationCountryNationalVat."),
            ReportingRoute.ReverseCharge => (
                string.Empty, string.Empty,
                "Steuer-Snapshot: Steuerschuldnerschaft des Leistungsempfaengers."),
            ReportingRoute.MarketplaceDeemedSupplier => (
                "USTVA_MARKETPLACE_DEEMED_SUPPLIER",
                "Der Marktplatz gilt als fiktiver Lieferer. Die Zuordnung in der UStVA muss fachlich bestaetigt werden.",
                "Steuer-Snapshot: ReportingRoute=MarketplaceDeemedSupplier."),
            ReportingRoute.ManualReview => (
                "USTVA_TAX_REVIEW_REQUIRED",
                "Die Steuerentscheidung dieses Belegs ist nicht abgeschlossen"
                + (string.IsNullOrWhiteSpace(s.ReviewReason) ? "." : $": {s.ReviewReason}")
                + " Der Umsatz wird nicht automatisch als deutscher steuerpflichtiger Umsatz gemeldet.",
                "Steuer-Snapshot: TaxReviewRequired."),
            _ => null,
        };
    }
}
