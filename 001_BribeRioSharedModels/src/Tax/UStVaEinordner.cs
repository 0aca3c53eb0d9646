using System.Globalization;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Result of classifying one receipt. Hinweis and HinweisCode stay empty unless a notice applies.
/// </summary>
public sealed class UStVaEinordnung
{
    public UStVaPosition Position { get; init; }
    public bool ErzeugtDeutscheAusgangsUst { get; init; }
    public string Hinweis { get; init; } = string.Empty;
    public string HinweisCode { get; init; } = string.Empty;
    public string Grundlage { get; init; } = string.Empty;
    public bool IstInnergemeinschaftlich { get; init; }
    public bool IstAusfuhr { get; init; }
}

public static class UStVaEinordner
{
    private static readonly decimal Regelsatz = 19m;
    private static readonly decimal ErmaessigterSatz = 7m;

    /// <summary>
    /// Einordnung einer Einnahme. Mit einem Steuer-Snapshot entscheidet dessen <c>ReportingRoute</c>, nur ohne Snapshot gilt die frühere
    /// Sammelposition nach Steuersatz (die alle Nullsatz- und Befreiungsfälle noch zusammenfasst).
    /// </summary>
    public static UStVaEinordnung OrdneEinnahme(decimal steuersatzProzent, DocumentTaxSnapshot? snapshot,
        bool istInnergemeinschaftlichLegacy = false, bool istAusfuhrLegacy = false)
    {
        // Außerhalb Deutschlands steuerbare Umsätze gehören nicht in die deutsche UStVA, unabhängig vom am Beleg stehenden Steuersatz:
        // Die Steuer- und Rechnungspflicht liegt im Zielland (Verkauf aus Lager/Unternehmen in ein anderes EU-Land), Kennzahl 45.
        if (AusserhalbDeutschlands(snapshot) is { } ausland)
            return new UStVaEinordnung
            {
                Position = UStVaPosition.NichtSteuerbarLeistungsortAusland,
                ErzeugtDeutscheAusgangsUst = false,
                IstInnergemeinschaftlich = false,
                IstAusfuhr = false,
                HinweisCode = ausland.Code,
                Hinweis = ausland.Hinweis,
                Grundlage = ausland.Quelle,
            };

        // Either the legacy flag or the snapshot route sets the flag. Neither changes Position,
        // which comes from the rate only.
        var innergemeinschaftlich = istInnergemeinschaftlichLegacy
            || snapshot?.ReportingRoute == ReportingRoute.IntraCommunitySupply;
        var ausfuhr = istAusfuhrLegacy || snapshot?.ReportingRoute == ReportingRoute.Export;

        // A rate of 19 or more gives 1, 7 up to below 19 gives 2, and anything lower, including 0
        // or a negative rate, gives 3. For example, 16 gives 2. The result depends on the numeric
        // values of UStVaPosition.
        var position = (UStVaPosition)(steuersatzProzent >= 19m ? 1 : steuersatzProzent >= 7m ? 2 : 3);

        // Only the two taxable-rate positions produce German output VAT. A 0 % intra-community
        // supply lands in position 3 with IstInnergemeinschaftlich set.
        return new UStVaEinordnung
        {
            Position = position,
            ErzeugtDeutscheAusgangsUst = position == UStVaPosition.SteuerpflichtigRegelsatz
                                       || position == UStVaPosition.SteuerpflichtigErmaessigt,
            IstInnergemeinschaftlich = innergemeinschaftlich,
            IstAusfuhr = ausfuhr,
            Grundlage = snapshot == null
        ? "Steuersatz am Beleg (kein Steuer-Snapshot vorhanden)."
        : $"Steuer-Snapshot: ReportingRoute={snapshot.ReportingRoute}, deutscher Umsatz.",
        };
    }

    /// <summary>
    /// Einordnung einer Ausgabe: Beleg des Lieferanten mit ausgewiesener Umsatzsteuer = Vorsteuerabzug (Kennzahl 66).
    /// </summary>
    public static UStVaEinordnung OrdneAusgabe() => new()
    {
        Position = UStVaPosition.Vorsteuer,
        Grundlage = "Ausgabebeleg.",
    };

    /// <summary>
    /// Ergebnisneutrale, finanzamtliche oder einordnungslose Buchung: Diese Beträge gehören nicht in die UStVA.
    /// Der Hinweis macht die Zurückhaltung nach außen sichtbar.
    /// </summary>
    public static UStVaEinordnung OrdneOhneUmsatzsteuerwirkung(UStVaNeutralGrund grund, decimal ustAmBeleg)
    {
        // Every reason other than Finanzamt and EinordnungUnbekannt falls into the neutral
        // wording.
        var grundlage = grund switch
        {
            UStVaNeutralGrund.Finanzamt =>
                "Der Beleg ist eine Zahlung an das oder eine Erstattung vom Finanzamt",
            UStVaNeutralGrund.EinordnungUnbekannt =>
                "Der Belegtyp fehlt oder ist unbekannt; die Einordnung dieses Belegs ist damit nicht festgestellt (die EUER verweigert dafuer den Gewinn)",
            _ =>
                "Der Beleg ist ergebnisneutral (Privatentnahme, Privateinlage, Umbuchung oder Abschreibung)",
        };

        // A notice is produced only when the receipt carries VAT. A zero amount leaves code and
        // text empty, but any non-zero amount, negative too, gets one. The amount is shown in
        // German format, so 1234.5 becomes "1.234,50".
        return new UStVaEinordnung
        {
            Position = UStVaPosition.Ignorieren,
            ErzeugtDeutscheAusgangsUst = false,
            IstInnergemeinschaftlich = false,
            IstAusfuhr = false,
            HinweisCode = ustAmBeleg == 0m ? string.Empty : "USTVA_KEINE_VORSTEUER",
            Hinweis = ustAmBeleg == 0m
                ? string.Empty
                : $"{grundlage} und liefert keinen Vorsteuerabzug nach § 15 Abs. 1 UStG. Die am "
                    + $"Beleg geführte Umsatzsteuer von {ustAmBeleg.ToString("N2", DeAnzeige)} € "
                    + "wird nicht angemeldet.",
            Grundlage = grund switch
            {
                UStVaNeutralGrund.Finanzamt => "Steuerbeleg (EuerVorgangMapper.BestimmeArt = Steuer).",
                UStVaNeutralGrund.EinordnungUnbekannt => "Einordnung unbekannt (EuerVorgangMapper.EinordnungIstUnbekannt = true).",
                _ => "Ergebnisneutraler Beleg (EuerVorgangMapper.BestimmeArt = Neutral).",
            },
        };
    }

    /// <summary>
    /// Liegt der Leistungsort nach der Regelungssystematik im übrigen Unionsgebiet (bzw. außerhalb), reicht ein einheitliches deutsches
    /// Verfahren nicht: der Umsatz gehört entweder in die Zielland-UStVA oder wird über den OSS erklärt. Der Code benennt den Grund, der Hinweis ist für Anwender-UI.
    /// </summary>
    private static (string Code, string Hinweis, string Quelle)? AusserhalbDeutschlands(DocumentTaxSnapshot? s)
    {
        // Without a snapshot the caller falls back to the rate-based position.
        if (s == null)
            return null;
        // A missing country is worded as "im Ausland" in the notice.
        var land = s.PlaceOfSupplyCountry ?? "im Ausland";
        // ReverseCharge returns a non-null tuple with empty code and text, so such receipts are
        // also excluded without a notice. Routes not listed here, including IntraCommunitySupply
        // and Export, return null and are classified by rate.
        return s.ReportingRoute switch
        {
            ReportingRoute.OssUnion => ("USTVA_OSS_EXCLUDED",
                $"Umsatz mit Leistungsort {land} wird ueber Union-OSS gemeldet und ist in Deutschland nicht steuerbar.",
                $"Steuer-Snapshot: ReportingRoute=OssUnion, Regelversion {s.RuleVersion}."),
            ReportingRoute.DestinationCountryNationalVat => ("USTVA_FOREIGN_NATIONAL_VAT",
                $"Leistungsort {land}: der Umsatz ist im Bestimmungsland zu erklaeren, nicht in der deutschen UStVA.",
                "Steuer-Snapshot: ReportingRoute=DestinationCountryNationalVat."),
            ReportingRoute.ReverseCharge => (string.Empty, string.Empty,
                "Steuer-Snapshot: Steuerschuldnerschaft des Leistungsempfaengers."),
            ReportingRoute.MarketplaceDeemedSupplier => ("USTVA_MARKETPLACE_DEEMED_SUPPLIER",
                "Der Marktplatz gilt als fiktiver Lieferer. Die Zuordnung in der UStVA muss fachlich bestaetigt werden.",
                "Steuer-Snapshot: ReportingRoute=MarketplaceDeemedSupplier."),
            ReportingRoute.ManualReview => ("USTVA_TAX_REVIEW_REQUIRED",
                $"Die Steuerentscheidung dieses Belegs ist nicht abgeschlossen{(string.IsNullOrWhiteSpace(s.ReviewReason) ? "." : $": {s.ReviewReason}")} Der Umsatz wird nicht automatisch als deutscher steuerpflichtiger Umsatz gemeldet.",
                "Steuer-Snapshot: TaxReviewRequired."),
            _ => null,
        };
    }

    /// <summary>
    /// German formatting is used for amounts in notices regardless of the current culture.
    /// </summary>
    private static readonly CultureInfo DeAnzeige = CultureInfo.GetCultureInfo("de-DE");
}
