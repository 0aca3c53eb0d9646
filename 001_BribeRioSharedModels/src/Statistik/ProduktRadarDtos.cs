/*
 * Plain data carriers for a product statistics view: one object of counts and decimal totals, one
 * detail object grouping weekly and monthly sales rows with customer and recent-sale lists, and
 * one row type for a single sale. They hold no logic, and each list and string property starts
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Statistik;

public sealed class ProduktRadarKpiDto
{
    public int AnzahlArtikel { get; set; }
    public int AnzahlProdukteMitVerkauf { get; set; }

    public int AnzahlAusverkauft { get; set; }
    public decimal EntgangenerUmsatz { get; set; }
    public int AnzahlBaldAusverkauft { get; set; }

    public int AnzahlNachbestellen { get; set; }
    public decimal BestellwertNachbestellen { get; set; }
    public decimal BestellwertGesamt { get; set; }
    public int AnzahlMitBestellVorschlag { get; set; }

    public int AnzahlTopSeller { get; set; }
    public decimal TopSellerUmsatzAnteil { get; set; }

    public int AnzahlLadenhueter { get; set; }
    public decimal GebundenesKapital { get; set; }

    public int AnzahlHoheMarge { get; set; }
    public int AnzahlNiedrigeMarge { get; set; }
    public int AnzahlMargeKritisch { get; set; }
    public int AnzahlOhneEk { get; set; }

    public int AnzahlTrendSteigend { get; set; }
    public int AnzahlTrendFallend { get; set; }

    public decimal GesamtUmsatzNetto { get; set; }

    // Vergleichs-Umsatz fuer den Trend-Pfeil ("stabil" im Tooltip).
    public decimal GesamtUmsatzVorzeitraum { get; set; }

    // Netto-Marge ueber die ganze Auswahl (Umsatz minus Wareneinsatz). Null
    // wenn kein Verkauf vorliegt, GesamtMargeGeschaetzt wenn die Basis nicht
    // reicht.
    public decimal? GesamtMargeProzent { get; set; }

    /// <summary>
    /// Flag paired with GesamtMargeProzent; nothing in this class ties the two together, so the
    /// setter decides both.
    /// </summary>
    public bool GesamtMargeGeschaetzt { get; set; }
    public decimal GesamtLagerwert { get; set; }
}

public sealed class ProduktRadarDetailDto
{
    /// <summary>
    /// All four lists default to empty, so a detail object with no sales can be iterated or
    /// serialized without null checks.
    /// </summary>
    public List<ProduktVerkaufsDetailDto> Wochen { get; set; } = new();
    public List<ProduktVerkaufsDetailDto> Monate { get; set; } = new();

    public List<ProduktRadarKundeDto> TopKunden { get; set; } = new();
    public List<ProduktRadarVerkaufDto> LetzteVerkaeufe { get; set; } = new();
}

public sealed class ProduktRadarVerkaufDto
{
    public DateTime Datum { get; set; }
    public string DokumentArt { get; set; } = "";
    public int DokumentId { get; set; }
    public int DokumentNr { get; set; }

    // Kunde fuer den Sprung in Kunden-360 — null bei reinen Barum-Belegen.
    public int? KundeId { get; set; }
    public string KundeName { get; set; } = "";
    public decimal Menge { get; set; }
    public decimal UmsatzNetto { get; set; }
}
