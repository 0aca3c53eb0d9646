// ============================================================================
// DateiInformation  : EbayWirtschaftlichkeit.cs
// ----------------------------------------------------------------------------
// Beschreibung      : Bündelt reine eBay-Kennzahlenlogik auf dem paketweit
//                     geteilten Modell. Gebühren, Versand und sonstige Kosten
//                     bleiben getrennt und fließen nur vollständig in den
//                     Deckungsbeitrag ein.
// ============================================================================
#nullable enable

using System;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Enthält eBay-fachliche Kennzahlen, die von mehreren Ansichten
/// gemeinsam verwendet werden.
/// </summary>
public sealed class EbayWirtschaftlichkeit
{
    /// <summary>
    /// Wert des eBay-Einkaufs, von dem die Auswertung ausgeht.
    /// </summary>
    public decimal Einkauf { get; init; }

    /// <summary>
    /// Gibt an, ob die Einkaufsversandkosten bekannt sind.
    /// </summary>
    public bool EinkaufsversandBekannt { get; init; }

    /// <summary>
    /// Marktwert gleichartiger Angebote. Null bedeutet: kein belastbarer Vergleich.
    /// </summary>
    public decimal? Marktwert { get; init; }

    /// <summary>
    /// Differenz zwischen Marktwert und Einkauf.
    /// </summary>
    public decimal? Preisvorteil
        => Marktwert.HasValue
            ? Math.Round(Marktwert.Value - Einkauf, 2)
            : (decimal?)null;

    /// <summary>
    /// Preisvorteil relativ zum Marktwert in Prozent.
    /// </summary>
    public decimal? PreisvorteilProzent
        => Marktwert is > 0
            ? Math.Round((Marktwert.Value - Einkauf) / Marktwert.Value * 100m, 1)
            : (decimal?)null;

    /// <summary>
    /// Erwarteter Brutto-Wiederverkauf.
    /// </summary>
    public decimal? ErwarteterWiederverkauf { get; init; }

    /// <summary>
    /// Name der verwendeten Wiederverkaufsquelle.
    /// </summary>
    public string WiederverkaufQuelle { get; init; } = "";

    /// <summary>
    /// Anzahl der für den Wiederverkaufswert herangezogenen Vergleiche.
    /// </summary>
    public int VergleichsAnzahl { get; init; }

    /// <summary>
    /// Erwartete Bruttomarge vor eBay-Gebühren, Verkaufsversand und sonstigen Kosten.
    /// </summary>
    public decimal? GeschaetzteBruttomarge
        => ErwarteterWiederverkauf.HasValue
            ? Math.Round(ErwarteterWiederverkauf.Value - Einkauf, 2)
            : (decimal?)null;

    /// <summary>
    /// Geschätzte eBay-Plattformgebühren.
    /// </summary>
    public decimal? GeschaetzteGebuehren { get; init; }

    /// <summary>
    /// Versand für einen neuen eBay-Verkauf.
    /// </summary>
    public decimal? Verkaufsversand { get; init; }

    /// <summary>
    /// Erwartete Marge nach vollständig bekannten Gebühren- und
    /// Versandkosten. Null bedeutet: Kostenbasis unvollständig.
    /// </summary>
    public decimal? GeschaetzterDeckungsbeitrag
    {
        get
        {
            // This check runs first, and DeckungsbeitragFehltGrund tests the same conditions in
            // the same order. Keep both in step so the reason names the first failing condition.
            if (FestbetraegeInFremderWaehrung)
                return null;

            // Every cost input must be present. A missing value yields null instead of counting as
            // zero, so the margin is never shown higher than the known costs allow.
            if (ErwarteterWiederverkauf is not decimal erwarteter)
                return null;
            if (GeschaetzteGebuehren is not decimal gebuehren)
                return null;
            if (Verkaufsversand is not decimal versand)
                return null;
            if (SonstigeKosten is not decimal sonstige)
                return null;
            // Only the flag is checked here. No purchase-shipping amount is subtracted in the
            // formula below.
            if (!EinkaufsversandBekannt)
                return null;

            // Example: resale 100.00, purchase 40.00, fees 12.00, shipping 5.00, other 3.00 gives
            // 40.00.
            return Math.Round(
                erwarteter - Einkauf - gebuehren - versand - sonstige,
                2);
        }
    }

    /// <summary>
    /// Weitere Kosten, etwa Verpackung.
    /// </summary>
    public decimal? SonstigeKosten { get; init; }

    /// <summary>
    /// Gibt an, ob die Kostenannahmen in einer anderen Währung gepflegt sind;
    /// dann bleibt der Deckungsbeitrag leer.
    /// </summary>
    public bool FestbetraegeInFremderWaehrung { get; init; }

    /// <summary>
    /// Modellneutraler Grund, warum die Netto-Schätzung leer ist.
    /// </summary>
    public string DeckungsbeitragFehltGrund
        => GeschaetzterDeckungsbeitrag.HasValue
            ? ""
            : FestbetraegeInFremderWaehrung
                ? $"Kostenannahmen in anderer Währung gepflegt als {Waehrung}"
                : ErwarteterWiederverkauf == null
                    ? "kein belastbarer Wiederverkaufswert"
                    : GeschaetzteGebuehren == null
                        ? "keine Gebührenannahme hinterlegt"
                        : Verkaufsversand == null
                            ? "Verkaufsversand nicht gepflegt"
                            : SonstigeKosten == null
                                ? "sonstige Kosten nicht gepflegt"
                                : !EinkaufsversandBekannt
                                    ? "Einkaufsversand unbekannt"
                                    : "unvollständige Kostenangaben";

    /// <summary>
    /// Währungskennung, die in der Begründung genannt wird.
    /// </summary>
    public string Waehrung { get; init; } = "";
}
