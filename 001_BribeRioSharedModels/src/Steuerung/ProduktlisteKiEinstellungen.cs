using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Interpretierte Absicht für eine Produktliste mit Ausgaben, Filtern und optionaler Zeitplanung.
/// </summary>
public sealed record ProduktlisteKiEinstellungen
{
    /// <summary>Zielshop, für den die Produktliste erstellt oder geplant wird.</summary>
    [JsonPropertyName("shop_id")]
    public string? ShopId { get; init; }

    /// <summary>Optionale Artikelstatus-Zeichen.</summary>
    [JsonPropertyName("zustaende")]
    public IReadOnlyList<string>? Zustaende { get; init; }

    /// <summary>Optionale Hersteller-/Marken-Suchwerte.</summary>
    [JsonPropertyName("hersteller")]
    public IReadOnlyList<string>? Hersteller { get; init; }

    /// <summary>Optionale Kategorie-IDs.</summary>
    [JsonPropertyName("kategorien")]
    public IReadOnlyList<Guid>? Kategorien { get; init; }

    /// <summary>Wenn wahr, nur aktive Artikel einschließen.</summary>
    [JsonPropertyName("nur_aktive")]
    public bool? NurAktive { get; init; }

    /// <summary>Wenn wahr, nur Artikel mit Bestand einschließen.</summary>
    [JsonPropertyName("nur_mit_bestand")]
    public bool? NurMitBestand { get; init; }

    /// <summary>Wenn wahr, nur Lagerartikel einschließen.</summary>
    [JsonPropertyName("nur_lagerartikel")]
    public bool? NurLagerartikel { get; init; }

    /// <summary>
    /// Wenn wahr, auch eBay-Artikel ohne Zuordnung zum Zielshop einschließen.
    /// </summary>
    [JsonPropertyName("mit_ebay_artikeln_ohne_shop")]
    public bool? MitEbayArtikelnOhneShop { get; init; }

    /// <summary>Niedrigster akzeptierter Preiswert.</summary>
    [JsonPropertyName("preis_von")]
    public decimal? PreisVon { get; init; }

    /// <summary>Höchster akzeptierter Preiswert.</summary>
    [JsonPropertyName("preis_bis")]
    public decimal? PreisBis { get; init; }

    /// <summary>Optionale Freitextsuche.</summary>
    [JsonPropertyName("suche")]
    public string? Suche { get; init; }

    /// <summary>
    /// Wenn wahr, nur Artikel einschließen, die seit dem letzten Versand neu angelegt wurden.
    /// </summary>
    [JsonPropertyName("nur_neue_seit_letztem_versand")]
    public bool? NurNeueSeitLetztemVersand { get; init; }

    /// <summary>Optionale Sortierung.</summary>
    [JsonPropertyName("sortierung")]
    public string? Sortierung { get; init; }

    /// <summary>Optionale Höchstzahl anzuzeigender Produktdatensätze.</summary>
    [JsonPropertyName("hoechstens")]
    public int? Hoechstens { get; init; }

    /// <summary>Optionale Spaltenauswahl für Produkttabellenausgaben.</summary>
    [JsonPropertyName("spalten")]
    public IReadOnlyList<string>? Spalten { get; init; }

    /// <summary>
    /// Optionale prozentuale Preisanpassung.
    /// </summary>
    [JsonPropertyName("preis_anpassung_prozent")]
    public decimal? PreisAnpassungProzent { get; init; }

    /// <summary>Wenn wahr, wird eine Excel-Anlage erzeugt.</summary>
    [JsonPropertyName("excel")]
    public bool? Excel { get; init; }

    /// <summary>Wenn wahr, wird eine PDF-Anlage erzeugt.</summary>
    [JsonPropertyName("pdf")]
    public bool? Pdf { get; init; }

    /// <summary>Wenn wahr, enthält die PDF-Anlage Produktbilder.</summary>
    [JsonPropertyName("pdf_bilder")]
    public bool? PdfBilder { get; init; }

    /// <summary>Optionaler Anlagedateiname-Stamm ohne Dateinamenerweiterung.</summary>
    [JsonPropertyName("dateiname")]
    public string? Dateiname { get; init; }

    /// <summary>
    /// Optionale Sprache der Produktliste.
    /// </summary>
    [JsonPropertyName("sprache")]
    public string? Sprache { get; init; }

    /// <summary>Optionaler Klartext-Betreff für die begleitende Nachricht.</summary>
    [JsonPropertyName("betreff")]
    public string? Betreff { get; init; }

    /// <summary>Optionaler Klartext-Nachrichtentext.</summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }

    /// <summary>Optionaler HTML-Nachrichtentext.</summary>
    [JsonPropertyName("html")]
    public string? Html { get; init; }

    /// <summary>
    /// Wenn wahr, wird der begleitenden Nachricht ein Abmeldehinweis beigefügt.
    /// </summary>
    [JsonPropertyName("abmeldehinweis")]
    public bool? Abmeldehinweis { get; init; }

    /// <summary>Optionale Empfängeranrede.</summary>
    [JsonPropertyName("anrede")]
    public string? Anrede { get; init; }

    /// <summary>Optionaler wiederkehrender Zeitplan.</summary>
    [JsonPropertyName("zeitplan")]
    public ProduktlisteKiZeitplan? Zeitplan { get; init; }
}
