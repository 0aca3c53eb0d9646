/*
 * Holds one proposed partial change to an eBay template as an immutable record, where each
 * nullable property and each opt-in flag stands for one requested change. The computed IstLeer
 * property checks every field at once and reports whether the proposal still matches a freshly
 * constructed instance. IstLeer carries JsonIgnore, so it is left out of JSON and only derived
 * from the other fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Aenderungsvorschlag fuer eine eBay-Vorlage. Teilaenderung: Nur gesetzte
/// Felder werden uebernommen (Nullable/null = nicht aendern).
/// </summary>
public sealed record EbayAenderung
{
    /// <summary>
    /// IstLeer tests string fields only for null, so an empty string such as "" counts as a
    /// requested change.
    /// </summary>
    public string? Titel { get; init; }
    public string? Untertitel { get; init; }
    public string? Sku { get; init; }
    public EbayKategorieWahl? Kategorie { get; init; }
    public EbayKategorieWahl? Kategorie2 { get; init; }
    public long? ShopKategorieId { get; init; }
    public long? ShopKategorie2Id { get; init; }
    public int? ZustandId { get; init; }
    public string? Zustandsbeschreibung { get; init; }

    /// <summary>Merkmals-Aenderungen (Additiv, sofern MerkmaleErsetzen false ist).</summary>
    public IReadOnlyList<EbayMerkmalWahl>? Merkmale { get; init; }

    /// <summary>
    /// Bei <c>true</c> ersetzt das Merkmal-Set der Vorlage die bisherigen vollstaendig.
    /// Bei <c>false</c> wird additiv gemischt (Setzen/Ändern/Entfernen).
    /// </summary>
    public bool MerkmaleErsetzen { get; init; }

    public string? Ean { get; init; }
    public string? Marke { get; init; }
    public string? Mpn { get; init; }
    public string? Epid { get; init; }
    /// <summary>
    /// A non-null but empty list still makes IstLeer false, because only null is treated as unset.
    /// </summary>
    public IReadOnlyList<string>? Bilder { get; init; }
    /// <summary>
    /// Plain bool flags count as set only when true; false is their default and leaves IstLeer
    /// unaffected.
    /// </summary>
    public bool BilderAusArtikel { get; init; }
    public string? BeschreibungHtml { get; init; }
    public string? BeschreibungText { get; init; }
    public bool BeschreibungAusVorlage { get; init; }
    public int? Design { get; init; }
    public bool DesignAutomatisch { get; init; }
    public string? Format { get; init; }
    /// <summary>
    /// Decimal fields are checked only for null, so a value of 0 counts as a requested price.
    /// </summary>
    public decimal? Preis { get; init; }
    public decimal? SofortKaufenPreis { get; init; }
    public decimal? Mindestpreis { get; init; }
    public int? Menge { get; init; }
    public bool MengeAusBestand { get; init; }
    public string? Laufzeit { get; init; }
    public EbayPreisvorschlagWahl? Preisvorschlag { get; init; }
    public decimal? MwStProzent { get; init; }
    /// <summary>
    /// Unlike the other flags this one is nullable, so false is a real change and only null means
    /// unset.
    /// </summary>
    public bool? NurGewerblicheKaeufer { get; init; }
    public EbayRichtlinienWahl? Richtlinien { get; init; }
    public EbayVersandWahl? Versand { get; init; }
    public EbayRuecknahmeWahl? Ruecknahme { get; init; }
    public string? Postleitzahl { get; init; }
    public string? Ort { get; init; }
    public string? Land { get; init; }
    public EbayPaketWahl? Paket { get; init; }
    public EbayGpsrWahl? Gpsr { get; init; }
    public DateTime? GeplanterStartUtc { get; init; }
    public int? ProduktId { get; init; }
    public bool ArtikelUebernehmen { get; init; }
    public bool ArtikelNurLeere { get; init; }
    /// <summary>
    /// Defaults to an empty array, but an init assignment can still set null; IstLeer treats null
    /// and an empty list alike as having no entries.
    /// </summary>
    public IReadOnlyList<string> Leeren { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Liefert <c>true</c>, wenn dieser Vorschlag <strong>keine einzige</strong> Aenderung
    /// enthaelt - also wortgleich einem <c>new EbayAenderung()</c> entspricht.
    /// </summary>
    [JsonIgnore]
    public bool IstLeer =>
        Titel is null && Untertitel is null && Sku is null && Kategorie is null && Kategorie2 is null
        && ShopKategorieId is null && ShopKategorie2Id is null && ZustandId is null
        && Zustandsbeschreibung is null && Merkmale is null && !MerkmaleErsetzen
        && Ean is null && Marke is null && Mpn is null && Epid is null
        && Bilder is null && !BilderAusArtikel && BeschreibungHtml is null
        && BeschreibungText is null && !BeschreibungAusVorlage && Design is null
        && !DesignAutomatisch && Format is null && Preis is null && SofortKaufenPreis is null
        && Mindestpreis is null && Menge is null && !MengeAusBestand && Laufzeit is null
        && Preisvorschlag is null && MwStProzent is null && NurGewerblicheKaeufer is null
        && Richtlinien is null && Versand is null && Ruecknahme is null
        && Postleitzahl is null && Ort is null && Land is null && Paket is null && Gpsr is null
        && GeplanterStartUtc is null && ProduktId is null && !ArtikelUebernehmen
        && !ArtikelNurLeere && (Leeren is null || !Leeren.Any());
}
