/*
 * Decides which revenue account a single document is booked to, or flags it for review because no
 * account can be chosen. Ermittle checks a tax snapshot first through AusSnapshot, and a route
 * result found there wins. Otherwise it falls back to the tax rate: 0 % splits on whether the
 * delivery country is in the given EU code list, all-7 % revenue lines go to the reduced account,
 * and everything else goes to the 19 % account. ErmittleAusRegelcode turns a stored rule code into
 * a route and builds a minimal snapshot, so both entry points share the same precedence.
 * BelegSteuerentscheidung merges a detailed and a legacy decision into one value. In the shown
 * results, Sachkonto stays null whenever PruefungErforderlich is true.
 */
namespace BribeRio.SharedModels.Tax;

using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Helper;

/// <summary>
/// Sachkonto-Zuordnung fuer Einzelbelege (innergemeinschaftliche Lieferung, Ausfuhr, 7 % oder 19 %).
/// Liegt ein <see cref="DocumentTaxSnapshot"/> mit einer eindeutigen Meldestrecke vor, entscheidet dieser;
/// sonst gilt die Einstufung nach Steuersatz und Lieferland.
/// </summary>
public static class BelegSteuerZuordnung
{
    /// <summary>Sachkonto-Platzhalter, solange Union-OSS und Bestimmungsland-Versteuerung keinen eigenen
    /// Kontenplan-Schluessel haben. Kein geratenes SKR04-Konto.</summary>
    public const string UnresolvedOssKonto = "UNRESOLVED_SKR04_OSS_ACCOUNT";

    public const string KontoErloese19 = "4400"; // Erlöse 19 % USt
    public const string KontoErloese7 = "4300";  // Erlöse 7 % USt
    public const string KontoInnergemeinschaftlich = "4125";
    public const string KontoAusfuhr = "4120";

    /// <summary>Ermittelt die Zuordnung. Reihenfolge: Snapshot → 0 % mit EU-Lieferland (IGL) bzw.
    /// ohne (Ausfuhr) → alle Erloessaetze 7 % → 19 %.</summary>
    public static BelegSteuerZuordnungErgebnis Ermittle(
        DocumentTaxSnapshot? snapshot,
        decimal ustProzent,
        string? lieferlandIso,
        IReadOnlyCollection<string> euCodes,
        IEnumerable<decimal>? erloesSaetze = null)
    {
        // A snapshot whose route AusSnapshot does not handle returns null here, so the rate rules
        // below still decide; a snapshot does not win every time.
        if (snapshot is not null)
        {
            var auswertung = AusSnapshot(snapshot);
            if (auswertung is not null) return auswertung;
        }

        // This is an exact decimal comparison, so 0.0m matches but 0.001m does not; such a rate
        // falls through to the 7 % or 19 % path.
        if (ustProzent == 0m)
        {
            // IGL nur bei EU-Lieferland, sonst Ausfuhr (Altverhalten, ohne Snapshot)
            var lieferland = (lieferlandIso ?? string.Empty).Trim();
            // Example: " at " trims to "at" and matches "AT" ignoring case, giving IGL. A null
            // euCodes or a missing country leads to Ausfuhr.
            var istEuLand = euCodes != null && euCodes.Any(c => c.Equals(lieferland, StringComparison.OrdinalIgnoreCase));
            return istEuLand
                ? new BelegSteuerZuordnungErgebnis { IstInnergemeinschaftlich = true, Sachkonto = KontoInnergemeinschaftlich, Grundlage = "Altverhalten: 0 % und EU-Lieferland." }
                : new BelegSteuerZuordnungErgebnis { IstAusfuhr = true, Sachkonto = KontoAusfuhr, Grundlage = "Altverhalten: 0 % und Nicht-EU-Lieferland." };
        }

        // Only reached for non-zero rates, and ustProzent itself is not compared here. With
        // ustProzent 19 and erloesSaetze {7, 7}, the 7 % account is chosen.
        if (AlleSaetzeErmaessigt(erloesSaetze))
        {
            return new BelegSteuerZuordnungErgebnis { Sachkonto = KontoErloese7, Grundlage = "Alle Erloespositionen mit 7 % USt." };
        }

        // Also covers a null or empty erloesSaetze and mixed lists such as {7, 19}.
        return new BelegSteuerZuordnungErgebnis { Sachkonto = KontoErloese19, Grundlage = "Altverhalten: Steuersatz > 0 %." };
    }

    /// <summary>Ermittelt die Zuordnung aus einem RuleCode aus <see cref="VatDecision"/>. Ein bekannter
    /// Code wird als <see cref="DocumentTaxSnapshot"/> ausgewertet; ein unbekannter faellt auf die
    /// Einstufung nach Steuersatz zurueck.</summary>
    public static BelegSteuerZuordnungErgebnis ErmittleAusRegelcode(
        string? vatRuleCode,
        decimal ustProzent,
        string? lieferlandIso,
        IReadOnlyCollection<string> euCodes,
        string? leistungsortIso = null,
        IEnumerable<decimal>? erloesSaetze = null)
    {
        // A blank or unrecognised code gives null, so no snapshot is built.
        var route = RouteAusRegelcode(vatRuleCode);
        if (route is null)
        {
            // Passing a null snapshot makes this identical to calling Ermittle directly with the
            // same values.
            return Ermittle(null, ustProzent, lieferlandIso, euCodes, erloesSaetze);
        }

        // Only route, place of supply and rate are set here; RuleVersion and ReviewReason are not.
        // The place of supply prefers leistungsortIso and falls back to the delivery country.
        var snapshot = new DocumentTaxSnapshot
        {
            ReportingRoute = route.Value,
            PlaceOfSupplyCountry = leistungsortIso ?? lieferlandIso,
            MwStSatz = (double)ustProzent
        };
        // Every route RouteAusRegelcode can return is handled by AusSnapshot, so for known codes
        // the result comes from the snapshot and the rate arguments go unused.
        return Ermittle(snapshot, ustProzent, lieferlandIso, euCodes, erloesSaetze);
    }

    /// <summary>Uebersetzt einen DB-RuleCode aus <see cref="VatDecision"/> in den
    /// fachlichen <see cref="ReportingRoute"/>. Unbekannte Codes liefern null.</summary>
    public static ReportingRoute? RouteAusRegelcode(string? vatRuleCode)
    {
        if (string.IsNullOrWhiteSpace(vatRuleCode)) return null;
        // Matching trims and upper-cases first, so " eu_igl " maps to IntraCommunitySupply. EU_IGL
        // and EU_RC share one route, as do EXPORT and EXPORT_MANUAL.
        return vatRuleCode.Trim().ToUpperInvariant() switch
        {
            "EU_OSS" => ReportingRoute.OssUnion,
            "EU_DEST_NATIONAL" => ReportingRoute.DestinationCountryNationalVat,
            "EU_IGL" => ReportingRoute.IntraCommunitySupply,
            // Reverse-Charge-Umsatz in einem EU-Mitgliedstaat ist fachlich
            // eine innergemeinschaftliche Lieferung und nicht das nationale
            // §13b-UStG-Feld der USTVA.
            "EU_RC" => ReportingRoute.IntraCommunitySupply,
            "RC_SERVICE" => ReportingRoute.ReverseCharge,
            "EXPORT" or "EXPORT_MANUAL" => ReportingRoute.Export,
            "MANUAL_CHECK" => ReportingRoute.ManualReview,
            _ => null
        };
    }

    /// <summary>Zuordnung laut <see cref="ReportingRoute"/> des Snapshots; null fuer Routen,
    /// die nach Steuersatz eingestuft werden.</summary>
    private static BelegSteuerZuordnungErgebnis? AusSnapshot(DocumentTaxSnapshot s)
    {
        // Only IntraCommunitySupply and Export yield an account; the other handled routes set
        // PruefungErforderlich with a null Sachkonto, and unhandled ones return null for the rate
        // fallback.
        switch (s.ReportingRoute)
        {
            // When PlaceOfSupplyCountry is null, the note reads "im Ausland" in place of a
            // country.
            case ReportingRoute.OssUnion:
                return new BelegSteuerZuordnungErgebnis
                {
                    IstInnergemeinschaftlich = false,
                    IstAusfuhr = false,
                    Sachkonto = null,
                    PruefungErforderlich = true,
                    HinweisCode = UnresolvedOssKonto,
                    Hinweis = "Umsatz mit Leistungsort " + (s.PlaceOfSupplyCountry ?? "im Ausland") +
                              " (Union-OSS). Fuer OSS-Erloese ist in BribeRio kein SKR04-Konto hinterlegt; bitte fachlich zuordnen. Das Konto wird nicht geraten.",
                    Grundlage = "Steuer-Snapshot: ReportingRoute=OssUnion, Regel " + s.RuleVersion + "."
                };
            // Uses the same HinweisCode as the OSS route, so consumers see both as an unresolved
            // account.
            case ReportingRoute.DestinationCountryNationalVat:
                return new BelegSteuerZuordnungErgebnis
                {
                    Sachkonto = null,
                    PruefungErforderlich = true,
                    HinweisCode = UnresolvedOssKonto,
                    Hinweis = "Leistungsort " + (s.PlaceOfSupplyCountry ?? "im Ausland") +
                              ": im Bestimmungsland zu erklaeren. Erloeskonto bitte fachlich zuordnen.",
                    Grundlage = "Steuer-Snapshot: ReportingRoute=DestinationCountryNationalVat."
                };
            case ReportingRoute.IntraCommunitySupply:
                return new BelegSteuerZuordnungErgebnis
                {
                    IstInnergemeinschaftlich = true,
                    Sachkonto = KontoInnergemeinschaftlich,
                    Grundlage = "Steuer-Snapshot: steuerfreie innergemeinschaftliche Lieferung."
                };
            case ReportingRoute.Export:
                return new BelegSteuerZuordnungErgebnis
                {
                    IstAusfuhr = true,
                    Sachkonto = KontoAusfuhr,
                    Grundlage = "Steuer-Snapshot: Ausfuhrlieferung."
                };
            case ReportingRoute.ReverseCharge:
                return new BelegSteuerZuordnungErgebnis
                {
                    Sachkonto = null,
                    PruefungErforderlich = true,
                    HinweisCode = "USTVA_REVERSE_CHARGE_ACCOUNT",
                    Hinweis = "Steuerschuldnerschaft des Leistungsempfaengers. Erloeskonto bitte fachlich zuordnen.",
                    Grundlage = "Steuer-Snapshot: ReverseCharge."
                };
            case ReportingRoute.MarketplaceDeemedSupplier:
                return new BelegSteuerZuordnungErgebnis
                {
                    Sachkonto = null,
                    PruefungErforderlich = true,
                    HinweisCode = "USTVA_MARKETPLACE_DEEMED_SUPPLIER",
                    Hinweis = "Der Marktplatz gilt als fiktiver Lieferer. Buchung und Meldung sind fachlich zu klaeren.",
                    Grundlage = "Steuer-Snapshot: MarketplaceDeemedSupplier."
                };
            // ReviewReason is appended after a colon only when it is not blank; otherwise the note
            // ends with a full stop.
            case ReportingRoute.ManualReview:
                return new BelegSteuerZuordnungErgebnis
                {
                    Sachkonto = null,
                    PruefungErforderlich = true,
                    HinweisCode = "USTVA_TAX_REVIEW_REQUIRED",
                    Hinweis = "Die Steuerentscheidung dieses Belegs ist nicht abgeschlossen" +
                              (string.IsNullOrWhiteSpace(s.ReviewReason) ? "." : ": " + s.ReviewReason),
                    Grundlage = "Steuer-Snapshot: TaxReviewRequired."
                };
            default:
                // Uebrige Routen: Einstufung nach Steuersatz.
                return null;
        }
    }

    private const decimal ErmaessigterSatz = 7m;

    /// <summary>
    /// True only for a non-empty sequence in which every rate rounds to 7 at two decimals. Example:
    /// {6.999, 7.004} rounds to 7.00 and 7.00, giving true. {7, 7.01} returns false at the second
    /// rate. An empty sequence returns false because ergebnis is never set.
    /// </summary>
    private static bool AlleSaetzeErmaessigt(IEnumerable<decimal>? saetze)
    {
        if (saetze is null) return false;

        var ergebnis = false;
        foreach (var satz in saetze)
        {
            // AwayFromZero makes 6.995 round to 7.00, so it counts as reduced, while 6.994 rounds
            // to 6.99 and does not.
            if (Math.Round(satz, 2, MidpointRounding.AwayFromZero) != ErmaessigterSatz) return false;
            ergebnis = true;
        }

        return ergebnis;
    }
}

/// <summary>Die Steuerentscheidung eines Belegs: Satz, Regelcode, Ausfuhr-/IGL-Kennzeichen und Steuerhinweis.</summary>
public readonly record struct BelegSteuerentscheidung(
    decimal UstProzent,
    string RuleCode,
    bool IstAusfuhrlieferung,
    bool IstInnergemeinschaftlich,
    string SteuerHinweis)
{
    /// <summary>Steuerentscheidung eines Belegs. Ein <paramref name="detailed"/>-Ergebnis hat Vorrang;
    /// fehlt dessen RuleCode, gilt der aus <paramref name="legacy"/>.</summary>
    public static BelegSteuerentscheidung Aus(VatDecision? legacy, TaxDecisionResult? detailed)
    {
        if (detailed is not null)
        {
            var satz = DezimalWandlung.AusDouble(detailed.MwStSatz);
            // A blank detailed code takes the legacy code; if legacy is null as well, the code is
            // an empty string.
            var code = string.IsNullOrWhiteSpace(detailed.RuleCode)
                ? legacy?.RuleCode ?? string.Empty
                : detailed.RuleCode;
            // The IGL flag is set either by the EU B2B tax case or by the need for intra-community
            // proof, so another tax case can still be flagged.
            return new BelegSteuerentscheidung(
                satz,
                code,
                detailed.TaxCase == TaxCase.ThirdCountryExport,
                detailed.TaxCase == TaxCase.EuB2BIntraCommunitySupply || detailed.RequiresIntraCommunityProof,
                detailed.PdfTaxNote ?? string.Empty);
        }

        // With both inputs null, this yields a 0 rate, empty strings and false flags. The legacy
        // exemption reason serves as the tax note.
        return new BelegSteuerentscheidung(
            DezimalWandlung.AusDouble(legacy?.UstProzent ?? 0d),
            legacy?.RuleCode ?? string.Empty,
            legacy?.IstAusfuhrlieferung ?? false,
            legacy?.IstInnergemeinschaftlich ?? false,
            legacy?.SteuerbefreiungGrund ?? string.Empty);
    }
}

/// <summary>Buchungshinweis; das Sachkonto bleibt null, wenn eine Pruefung erforderlich ist.</summary>
public sealed class BelegSteuerZuordnungErgebnis
{
    public bool IstInnergemeinschaftlich { get; init; }
    public bool IstAusfuhr { get; init; }
    /// <summary>
    /// Null means no account was chosen; PruefungErforderlich and HinweisCode then say why.
    /// </summary>
    public string? Sachkonto { get; init; }
    public bool PruefungErforderlich { get; init; }
    /// <summary>
    /// Stays empty for the IGL and export routes and for the rate-based fallback.
    /// </summary>
    public string HinweisCode { get; init; } = string.Empty;
    public string Hinweis { get; init; } = string.Empty;
    public string Grundlage { get; init; } = string.Empty;

    public BelegSteuerZuordnungErgebnis() { }
}
