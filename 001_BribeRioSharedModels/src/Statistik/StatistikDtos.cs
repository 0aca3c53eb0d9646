using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Eine Zeile der Verkaufsstatistik (Umsatz / Menge / Rohertrag) für einen Monat oder einen Tag.
/// </summary>
public sealed class RevenuePeriodDto
{
    /// <summary>
    /// Still set for daily rows, but Bezeichnung ignores them when Tag has a value.
    /// </summary>
    public int Jahr { get; set; }
    public int Monat { get; set; }

    /// <summary>
    /// Tag-Wert wenn die Gruppierung der Abfrage tagesbasiert ist (Charts mit laufender Monatssumme).
    /// <c>null</c> wenn monatliche Gruppierung.
    /// </summary>
    public DateTime? Tag { get; set; }

    public int AnzahlBelege { get; set; }
    public decimal UmsatzNetto { get; set; }
    public decimal UmsatzBrutto { get; set; }

    /// <summary>
    /// Handels-Rohertrag im Zeitraum (Netto − EK), gleiche Konventionen wie <see cref="TopProductDto.MargeNetto"/>.
    /// Bleibt NULL, wenn in der betrachteten Verkaufszeilenmenge mindestens eine <c>EK_NETTO_SNAPSHOT</c>
    /// fehlt oder identisch 0 ist (kein ehrlicher EK-Bezug).
    /// </summary>
    public decimal? MargeNetto { get; set; }

    /// <summary>Achsenbeschriftung für Charts: z. B. „06/2024“ oder „14.06.2024“ bei tagesbasierter Aufbereitung.</summary>
    public string Bezeichnung
    {
        get
        {
            if (Tag.HasValue)
                return Tag.Value.ToString("dd.MM.yyyy");
            // Month is padded to two digits, e.g. Jahr 2024, Monat 6 gives "06/2024".
            return $"{Monat:00}/{Jahr}";
        }
    }
}

/// <summary>Monatswerte mit getrennter UmsatzAchse besser lesbar machen — gleiche Quelle wie Umsatz.</summary>
public sealed class MarginPeriodDto
{
    public int Jahr { get; set; }
    public int Monat { get; set; }
    public decimal UmsatzNetto { get; set; }
    public decimal? MargeNetto { get; set; }

    public decimal? MargeProzent { get; set; }

    /// <summary>
    /// Always the month format; this type has no daily variant.
    /// </summary>
    public string Bezeichnung => $"{Monat:00}/{Jahr}";
}

/// <summary>
/// Kennzahlen des Statistik-Dashboards (Heute / Woche / Monat / Jahr).
/// Alle Werte sind <b>Netto-Umsätze</b> (Brutto wird nur dort gezeigt, wo es ausdrücklich als
/// Brutto-Wert vermerkt ist) des gewählten Dokumenttyp-Sets, ohne stornierte Belege.
/// </summary>
public sealed class StatisticsDashboardDto
{
    /// <summary>
    /// Revenue values are not nullable while margins are, so zero revenue and unknown margin stay
    /// distinguishable.
    /// </summary>
    public decimal UmsatzHeute { get; set; }
    public decimal UmsatzWoche { get; set; }
    public decimal UmsatzMonat { get; set; }
    public decimal UmsatzJahr { get; set; }

    /// <summary>
    /// Netto-Handelsmarge im Zeitraum (Netto − EK). NULL wenn im Zeitraum auch nur eine
    /// belegte Verkaufszeile ohne EK-Snapshot vorhanden ist (Vertrag <see cref="TopProductDto"/>).
    /// </summary>
    public decimal? MargeHeute { get; set; }

    public decimal? MargeWoche { get; set; }
    public decimal? MargeMonat { get; set; }
    public decimal? MargeJahr { get; set; }

    /// <summary>Anzahl der als offen markierten Rechnungen <b>jemals</b> (kein Zeitraumfilter — das Dashboard
    /// zeigt den aktuellen Gesamtbestand der noch nicht bezahlten Rechnungen).</summary>
    public int OffeneRechnungen { get; set; }

    /// <summary>Anzahl der als bezahlt markierten Rechnungen <b>im gewählten Zeitraum</b>
    /// (Heute / Woche / Monat / Jahr / Letzte 30 Tage) — bucht sauber auf das Erledigungsdatum
    /// (<c>Dokumente.BezahltAm</c>). Alte, bereits erledigte Rechnungen erscheinen NICHT in
    /// größeren Zeitraumfiltern.</summary>
    public int BezahlteRechnungen { get; set; }

    /// <summary>Nicht-bezahlter Rest auf Rechnungen <b>jemals</b> (Brutto minus Bezahlt).</summary>
    public decimal OffeneRechnungenBetrag { get; set; }
}

/// <summary>Top-Verkaufsprodukte.</summary>
public sealed class TopProductDto
{
    /// <summary>
    /// Null when only an ArtikelNr is known; ArtikelNr then identifies the row.
    /// </summary>
    public int? ProduktId { get; set; }

    /// <summary>Artikelnummer (String). ProduktId kann fehlen, wenn nur der ArtikelNr-Schlüssel im DokumentLine existiert.</summary>
    public string ArtikelNr { get; set; } = "";

    public string Bezeichnung { get; set; } = "";
    public decimal VerkaufteMenge { get; set; }
    public decimal UmsatzNetto { get; set; }

    /// <summary>
    /// Handels-Nettomarge = Netto-Umsatz − Netto-EK (snapshotbasiert aus <c>DocLine.EK_NETTO_SNAPSHOT</c>).
    /// <b>NULL</b> wenn für mindestens eine Verkaufszeile <c>EK_NETTO_SNAPSHOT</c> fehlt oder 0 ist
    /// (alter Beleg / kein EK-Stand damals geführt) — kein irreführenden totalen Rohertrag, der beim Umsatz
    /// weggelassen wird (kein <c>COALESCE</c>).
    /// </summary>
    public decimal? MargeNetto { get; set; }

    public decimal? MargeProzent { get; set; }
}

/// <summary>Eine Zeile der Top-Kunden-Rangliste.</summary>
public sealed class TopCustomerDto
{
    /// <summary>
    /// Nullable so documents without a customer id can still be ranked.
    /// </summary>
    public int? KundeId { get; set; }
    public string KundeName { get; set; } = "";
    public int AnzahlBelege { get; set; }
    public decimal UmsatzNetto { get; set; }

    /// <summary>
    /// Handels-Nettomarge = sum(Netto − EK) nur auf belegten EK-Zeilen.
    /// NULL bei Vollabdeckung-Versagen wie <see cref="TopProductDto.MargeNetto"/>.
    /// </summary>
    public decimal? MargeNetto { get; set; }
}

/// <summary>Detaillierte Kundenanalyse.</summary>
public sealed class CustomerAnalyticsDto
{
    public int KundeId { get; set; }
    public string KundeName { get; set; } = "";
    public int AnzahlBelege { get; set; }
    public decimal UmsatzNetto { get; set; }

    /// <summary>
    /// Netto-Handelsmarge kumuliert über alle Verkaufszeilen des Kunden (EK-Vollabdeckung wie oben).
    /// </summary>
    public decimal? MargeNetto { get; set; }
    public DateTime? ErsterKauf { get; set; }
    public DateTime? LetzterKauf { get; set; }
    public decimal DurchschnittsWarenkorbNetto { get; set; }
    public decimal Rabattquote { get; set; }
    public decimal KorrekturStornoQuote { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers need no null check.
    /// </summary>
    public List<TopProductDto> MeistgekaufteProdukte { get; set; } = new();
}
