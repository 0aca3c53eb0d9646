using System.Text.Json;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Eine einzelne, primitive Bearbeitung der offenen Rechnung. Die KI darf nie einen ganzen
/// Beleg zurückgeben, nur Operationen wie „füge Position x hinzu", „ändere Feld",
/// „entferne Position".
/// </summary>
public sealed record EditorOperation
{
    /// <summary>Art der Operation, siehe <see cref="EditorOperationsArt"/>.</summary>
    public required string Art { get; init; }

    /// <summary>
    /// 1-basierte Zielposition der Operation nach der Sortierreihenfolge des Belegs, oder
    /// <c>null</c> bei einer Einfügung am Ende.
    /// </summary>
    public int? Position { get; init; }

    /// <summary>
    /// Stabiler Positions-Schlüssel aus dem Beleg, über den
    /// die Operation auf eine Bestandsposition zielt.
    /// </summary>
    public string? Schluessel { get; init; }

    /// <summary>Bezug auf einen validierten Katalog-Eintrag.</summary>
    public int? ProduktId { get; init; }

    /// <summary>Frei eingetragene Artikelnummer, ohne Katalog-Bezug.</summary>
    public string? ArtikelNr { get; init; }

    /// <summary>Bezeichnung der Position.</summary>
    public string? Bezeichnung { get; init; }

    /// <summary>Freitext-Beschreibung, nur Anzeige.</summary>
    public string? Beschreibung { get; init; }

    /// <summary>Hersteller, nur Anzeige.</summary>
    public string? Hersteller { get; init; }

    /// <summary>Zustand der Ware (neu, refurbished und so weiter).</summary>
    public string? Zustand { get; init; }

    /// <summary>Seriennummer.</summary>
    public string? Seriennummer { get; init; }

    /// <summary>Menge in Einheit.</summary>
    public decimal? Menge { get; init; }

    /// <summary>Mengeneinheit.</summary>
    public string? Einheit { get; init; }

    /// <summary>Einzelpreis netto.</summary>
    public decimal? PreisNetto { get; init; }

    /// <summary>Einzelpreis brutto.</summary>
    public decimal? PreisBrutto { get; init; }

    /// <summary>Mehrwertsteuersatz in Prozent.</summary>
    public decimal? UstProzent { get; init; }

    /// <summary>Rabatt der Position in Prozent.</summary>
    public decimal? RabattProzent { get; init; }

    /// <summary>Zeilenart der Position.</summary>
    public string? Zeilenart { get; init; }

    /// <summary>
    /// Einfügen nach dieser 1-basierten Position (0 bedeutet vorne), nur bei
    /// <see cref="EditorOperationsArt.PositionVerschieben"/>.
    /// </summary>
    public int? Nach { get; init; }

    /// <summary>Kunde, auf den gewechselt wird.</summary>
    public int? KundeId { get; init; }

    /// <summary>Feldname aus <see cref="EditorKopfFeld"/>, nur bei Kopfoperationen.</summary>
    public string? Feld { get; init; }

    /// <summary>
    /// Wert als rohes JSON, interpretiert nach der Feldart (Zahl, Datum im Format YYYY-MM-DD
    /// oder Text).
    /// </summary>
    public JsonElement? Wert { get; init; }

    /// <summary>1-basierte Positionen bei <see cref="EditorOperationsArt.Auswahl"/>.</summary>
    public IReadOnlyList<int>? Positionen { get; init; }
}

/// <summary>Die Operationsarten.</summary>
public static class EditorOperationsArt
{
    /// <summary>Neue Position, entweder frei (<c>ArtikelNr</c>) oder aus dem Katalog.</summary>
    public const string PositionHinzufuegen = "position_hinzufuegen";

    /// <summary>Felder einer bestehenden Position ändern.</summary>
    public const string PositionAendern = "position_aendern";

    /// <summary>Position entfernen.</summary>
    public const string PositionEntfernen = "position_entfernen";

    /// <summary>Position an andere Stelle verschieben.</summary>
    public const string PositionVerschieben = "position_verschieben";

    /// <summary>Kunden setzen.</summary>
    public const string KundeSetzen = "kunde_setzen";

    /// <summary>Einzelnes Kopf-Feld ändern.</summary>
    public const string KopfSetzen = "kopf_setzen";

    /// <summary>Auswahl von Positionen.</summary>
    public const string Auswahl = "auswahl";

    /// <summary>Alle gültigen Operationsarten.</summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        PositionHinzufuegen,
        PositionAendern,
        PositionEntfernen,
        PositionVerschieben,
        KundeSetzen,
        KopfSetzen,
        Auswahl,
    ];
}

/// <summary>
/// Feldnamen für die Kopf-Operation <see cref="EditorOperationsArt.KopfSetzen"/>.
/// Die Rechnungsnummer und der Status stehen bewusst nicht darunter.
/// </summary>
public static class EditorKopfFeld
{
    /// <summary>Rechnungsdatum (Datum).</summary>
    public const string Belegdatum = "belegdatum";

    /// <summary>Leistungszeitraum von (Datum).</summary>
    public const string LeistungVon = "leistung_von";

    /// <summary>Leistungszeitraum bis (Datum).</summary>
    public const string LeistungBis = "leistung_bis";

    /// <summary>Lieferdatum (Datum).</summary>
    public const string Lieferdatum = "lieferdatum";

    /// <summary>Zahlungsziel in Tagen (Ganzzahl).</summary>
    public const string ZahlungszielTage = "zahlungsziel_tage";

    /// <summary>Fälligkeitsdatum (Datum).</summary>
    public const string FaelligAm = "faellig_am";

    /// <summary>Skonto in Prozent.</summary>
    public const string SkontoProzent = "skonto_prozent";

    /// <summary>Skontofrist in Tagen (Ganzzahl).</summary>
    public const string SkontoTage = "skonto_tage";

    /// <summary>Gesamtrabatt in Prozent.</summary>
    public const string GesamtrabattProzent = "gesamtrabatt_prozent";

    /// <summary>Versandkosten.</summary>
    public const string Versandkosten = "versandkosten";

    /// <summary>Kundenbestellnummer.</summary>
    public const string Bestellnummer = "bestellnummer";

    /// <summary>Projekt.</summary>
    public const string Projekt = "projekt";

    /// <summary>Bemerkung.</summary>
    public const string Bemerkung = "bemerkung";

    /// <summary>Kopftext vor den Positionen.</summary>
    public const string Kopftext = "kopftext";

    /// <summary>Schlusstext nach den Positionen.</summary>
    public const string Schlusstext = "schlusstext";

    /// <summary>Sprache.</summary>
    public const string Sprache = "sprache";

    /// <summary>Preisangaben-Modus.</summary>
    public const string PreisModus = "preismodus";

    /// <summary>Alle gültigen Kopf-Feldnamen.</summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Belegdatum, LeistungVon, LeistungBis, Lieferdatum, ZahlungszielTage, FaelligAm,
        SkontoProzent, SkontoTage, GesamtrabattProzent, Versandkosten, Bestellnummer,
        Projekt, Bemerkung, Kopftext, Schlusstext, Sprache, PreisModus,
    ];

    /// <summary>Datumsfelder (Format YYYY-MM-DD).</summary>
    public static IReadOnlyList<string> Datumsfelder { get; } =
    [
        Belegdatum, LeistungVon, LeistungBis, Lieferdatum, FaelligAm,
    ];

    /// <summary>Ganzzahlfelder.</summary>
    public static IReadOnlyList<string> Ganzzahlfelder { get; } = [ZahlungszielTage, SkontoTage];

    /// <summary>Prozentfelder.</summary>
    public static IReadOnlyList<string> Prozentfelder { get; } = [SkontoProzent, GesamtrabattProzent];

    /// <summary>Betragsfelder.</summary>
    public static IReadOnlyList<string> Betragsfelder { get; } = [Versandkosten];

    /// <summary>Textfelder.</summary>
    public static IReadOnlyList<string> Textfelder { get; } =
    [
        Bestellnummer, Projekt, Bemerkung, Kopftext, Schlusstext, Sprache, PreisModus,
    ];
}

/// <summary>
/// Anfrage an die Rechnungserstellung: Ausgangszustand, Schrittkennung
/// und die Bearbeitung.
/// </summary>
public sealed record EditorAendernAuftrag
{
    /// <summary>Zustand vor dem Schritt.</summary>
    public required string Stand { get; init; }

    /// <summary>
    /// Frische Kennung dieses Bearbeitungsschritts (UUID).
    /// </summary>
    public required string SchrittId { get; init; }

    /// <summary>Anlass des Auftrags.</summary>
    public string? Anlass { get; init; }

    /// <summary>Die Operationen dieses Schritts.</summary>
    public IReadOnlyList<EditorOperation> Operationen { get; init; } = [];
}

/// <summary>
/// Antwort auf einen <see cref="EditorAendernAuftrag"/>: der Folgeschritt und
/// der Folgezustand.
/// </summary>
public sealed record EditorAendernAntwort
{
    /// <summary>Der ausgeführte Schritt.</summary>
    public required EditorKiSchritt Schritt { get; init; }

    /// <summary>Der Folgezustand.</summary>
    public required EditorZustand Zustand { get; init; }

    /// <summary>
    /// Die Antwort ist eine Wiederholung einer früheren Bearbeitung
    /// und wurde nicht neu ausgeführt.
    /// </summary>
    public bool Wiederholung { get; init; }
}

/// <summary>
/// Anfrage auf Rückgängig eines Bearbeitungsschrittes.
/// </summary>
public sealed record EditorRueckgaengigAuftrag
{
    /// <summary>
    /// Frische Kennung dieses Schritts (UUID).
    /// </summary>
    public required string SchrittId { get; init; }
}
