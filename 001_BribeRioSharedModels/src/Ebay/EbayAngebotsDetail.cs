using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Einzelsicht eines Angebotes mit Preis, Zustand, Kennungen und Merkmalen.
/// </summary>
public sealed class EbayAngebotsDetail
{
    public string ItemId { get; set; }
    public string? Titel { get; set; }
    public string? Gtin { get; set; }
    public string? Mpn { get; set; }
    public string? Marke { get; set; }
    public string? Modell { get; set; }
    public string? Epid { get; set; }
    public string? LegacyItemId { get; set; }
    public string? Kurzbeschreibung { get; set; }
    public string? ConditionId { get; set; }
    public decimal? Preis { get; set; }
    public decimal? Versandkosten { get; set; }
    public string? Waehrung { get; set; }
    public string? Zustand { get; set; }
    public string? Zustandsbeschreibung { get; set; }
    public string? Beschreibung { get; set; }
    public string? ArtikelUrl { get; set; }
    public string? Verkaeufer { get; set; }
    public bool? Einzelteil { get; set; }
    public bool? VersandNachDeutschland { get; set; }
    public DateTimeOffset? AbgerufenAm { get; set; }

    /// <summary>
    /// Wann das Angebot ausläuft.
    /// </summary>
    public DateTimeOffset? AngebotsEnde { get; set; }

    /// <summary>INSTOCK / SELLABLE / SOLD / ENDED / NOTAVAILABLE … — ob es überhaupt kaufbar ist</summary>
    public string? VerfuegbarkeitsStatus { get; set; }

    /// <summary>Steuerangaben von eBay unklar.</summary>
    public bool? SteuerUnklar { get; set; }

    /// <summary>Mehrstück-Angebot: so viele Artikel auf einmal</summary>
    public int? LotSize { get; set; }

    /// <summary>Wie viele vom Angebot noch vorrätig sind. NULL = eBay nennt keine Zahl</summary>
    public int? VerfuegbareMenge { get; set; }

    /// <summary>Kaufoptionen des Angebots, z. B. FIXED_PRICE</summary>
    public List<string> Kaufoptionen { get; set; } = new();

    public List<string> BildUrls { get; set; } = new();
    /// <summary>
    /// Feature keys are looked up case-insensitively, so "Marke" and "marke" are the same entry.
    /// </summary>
    public Dictionary<string, string> Merkmale { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Genug Kennung für einen Produktkatalog: EPID, GTIN oder Marke+MPN</summary>
    public bool HatKennung =>
        !string.IsNullOrWhiteSpace(Gtin) || !string.IsNullOrWhiteSpace(Epid) ||
        (!string.IsNullOrWhiteSpace(Marke) && !string.IsNullOrWhiteSpace(Mpn));
}
