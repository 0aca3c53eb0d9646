/*
 * Defines the fixed catalogue of areas that an outside client may read from, and in some cases
 * create in or change. Each area pairs an object name with an ordered list of fields, and each
 * field carries switches for create, change and purchase-price protection. Alle is built once in
 * the static initializer, with the helpers K and L filling most of the field lists. Finde searches
 * Alle by object name with an ordinal comparison that ignores case, so "Kunden" finds the kunden
 * area. It returns the first match in list order, or null when nothing matches. Only the customer
 * area has fields that can be created or changed, and only the article area marks purchase-price
 * fields.
 */
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Ein freigabefähiges Feld – mit Schaltern für "anlegbar" und "änderbar"
/// sowie der Kennzeichnung als geschützter Einkaufspreis.
/// </summary>
public sealed record SchnittstelleBereichFeld(
    string Name,
    bool Anlegbar = false,
    bool Aenderbar = false,
    bool Einkaufspreis = false);

/// <summary>
/// Ein freigabefähiger Bereich = Objektname + freigegebene Felder.
/// </summary>
public sealed record SchnittstelleBereich(
    string Objekt,
    IReadOnlyList<SchnittstelleBereichFeld> Felder);

/// <summary>
/// Die Freigabe-Bereiche. Ein Bereich listet genau die Felder, die ein
/// außenstehendes Abrufprogramm lesen und (wo markiert) anlegen oder
/// ändern darf.
/// </summary>
public static class SchnittstelleBereiche
{
    /// <summary>Objektname des Freigabe-Bereichs für Kunden.</summary>
    public const string Kunden = "kunden";
    /// <summary>Objektname des Freigabe-Bereichs für Artikel.</summary>
    public const string Artikel = "artikel";
    /// <summary>Objektname des Freigabe-Bereichs für Bestände.</summary>
    public const string Bestaende = "bestaende";
    /// <summary>Objektname des Freigabe-Bereichs für Lagerorte.</summary>
    public const string Lagerorte = "lagerorte";
    /// <summary>Objektname des Freigabe-Bereichs für Lagerbewegungen.</summary>
    public const string Lagerbewegungen = "lagerbewegungen";
    /// <summary>Objektname des Freigabe-Bereichs für Artikel-Kategorien.</summary>
    public const string Kategorien = "kategorien";
    /// <summary>Objektname des Freigabe-Bereichs für Belege.</summary>
    public const string Belege = "belege";
    /// <summary>Objektname des Freigabe-Bereichs für Lieferanten.</summary>
    public const string Lieferanten = "lieferanten";

    /// <summary>
    /// Shorthand for a customer field that an outside client may both create and change, with the
    /// purchase-price mark left false. The customer area uses it for its address, terms, bank and
    /// status fields. Its id, kundennummer and trailing read-only fields are built directly
    /// instead: kundennummer may be set on create but never changed, and the others may be neither
    /// created nor changed. Changing the two flags here changes every customer field built through
    /// K at once.
    /// </summary>
    private static SchnittstelleBereichFeld K(string name) =>
        new(name, Anlegbar: true, Aenderbar: true);

    /// <summary>
    /// Turns each name into a field with all three switches false and keeps the given order, so an
    /// area built this way is read-only throughout. For example, L("id", "name") yields two
    /// read-only fields, id then name, and a call with no names yields an empty list. The article
    /// area cannot use it, because two of its fields need the purchase-price mark and this helper
    /// cannot set it.
    /// </summary>
    private static IReadOnlyList<SchnittstelleBereichFeld> L(params string[] namen) =>
        namen.Select(n => new SchnittstelleBereichFeld(n)).ToList();

    /// <summary>Sucht einen Bereich nach seinem Objektnamen.</summary>
    public static SchnittstelleBereich? Finde(string objekt) =>
        Alle.FirstOrDefault(b => string.Equals(b.Objekt, objekt, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Alle Freigabe-Bereiche. Anlegbare und änderbare Felder gibt es nur
    /// bei den Kunden.
    /// </summary>
    public static IReadOnlyList<SchnittstelleBereich> Alle { get; } = new[]
    {
        new SchnittstelleBereich(Kunden, new[]
        {
            new SchnittstelleBereichFeld("id"),
            new SchnittstelleBereichFeld("kundennummer", Anlegbar: true),
            // Adresse
            K("anrede"), K("titel"), K("vorname"), K("nachname"), K("firmaNameZusatz"),
            K("strasse"), K("plz"), K("ort"), K("bundesland"), K("land"),
            K("telefon"), K("telefon2"), K("fax"),
            K("email"), K("emailRechnung"), K("emailZusatz"), K("emailERechnung"),
            K("eRechnungEmail"), K("eRechnungLeitwegId"),
            K("internet"), K("sprache"), K("waehrung"),
            K("ustIdNr"), K("steuernummer"), K("istUnternehmer"),
            // Konditionen
            K("rabatt"), K("skonto"), K("zahlungszielTage"), K("zahlungsart"),
            K("zahlungsbedingung"), K("lieferbedingung"),
            // Bankverbindung
            K("kontoinhaber"), K("bank"), K("iban"), K("bic"),
            // Klassifizierung/Status
            K("kundengruppe"), K("kundenTyp"), K("tags"), K("interneNr"),
            K("notiz"), K("statusHinweis"), K("gesperrt"), K("mahnstopp"),
            // Nur lesbar
            new SchnittstelleBereichFeld("erstellt"),
            new SchnittstelleBereichFeld("geaendert"),
            new SchnittstelleBereichFeld("ansprechpartner"),
            new SchnittstelleBereichFeld("lieferadressen")
        }),
        new SchnittstelleBereich(Artikel, new[]
        {
            new SchnittstelleBereichFeld("id"),
            new SchnittstelleBereichFeld("artikelnummer"),
            new SchnittstelleBereichFeld("bezeichnung"),
            new SchnittstelleBereichFeld("beschreibung"),
            new SchnittstelleBereichFeld("ean"),
            new SchnittstelleBereichFeld("barcode"),
            new SchnittstelleBereichFeld("hersteller"),
            new SchnittstelleBereichFeld("herstellerNummer"),
            new SchnittstelleBereichFeld("einheit"),
            new SchnittstelleBereichFeld("artikelTyp"),
            new SchnittstelleBereichFeld("aktiv"),
            new SchnittstelleBereichFeld("zustand"),
            new SchnittstelleBereichFeld("kategorieId"),
            new SchnittstelleBereichFeld("vaterProduktId"),
            new SchnittstelleBereichFeld("verkaufspreisNetto"),
            new SchnittstelleBereichFeld("verkaufspreisBrutto"),
            new SchnittstelleBereichFeld("umsatzsteuerProzent"),
            // Geschützte Einkaufspreise
            new SchnittstelleBereichFeld("einkaufspreisNetto", Einkaufspreis: true),
            new SchnittstelleBereichFeld("einkaufspreisBrutto", Einkaufspreis: true),
            new SchnittstelleBereichFeld("gewichtKg"),
            new SchnittstelleBereichFeld("geaendert")
        }),
        // Bestände je Lagerort
        new SchnittstelleBereich(Bestaende, new[]
        {
            new SchnittstelleBereichFeld("artikelId"),
            new SchnittstelleBereichFeld("artikelnummer"),
            new SchnittstelleBereichFeld("lagerortId"),
            new SchnittstelleBereichFeld("lagerort"),
            new SchnittstelleBereichFeld("bestand"),
            new SchnittstelleBereichFeld("reserviert"),
            new SchnittstelleBereichFeld("verfuegbar")
        }),
        new SchnittstelleBereich(Lagerorte, L(
            "id", "name", "anzeigename", "kurzcode", "beschreibung",
            "lagerart", "status", "aktiv", "standardlager", "elternId",
            "bereich", "gebaeude", "regal", "platz", "bemerkung")),
        // Lagerbewegungen — Zugang/Abgang/Korrektur mit Vorher/Nachher.
        new SchnittstelleBereich(Lagerbewegungen, L(
            "id", "artikelId", "artikelnummer", "art", "menge",
            "vonLagerortId", "nachLagerortId",
            "bestandVorher", "bestandNachher",
            "datum", "referenz", "notiz",
            "charge", "seriennummer", "mhd")),
        // Artikel-Kategorien
        new SchnittstelleBereich(Kategorien, L(
            "id", "name", "elternId", "reihenfolge", "aktiv")),
        // Belege — Kopfdaten mit Positionen
        new SchnittstelleBereich(Belege, L(
            "id", "belegart", "nummer", "datum", "titel", "status", "storniert",
            "kundeId", "kundeName", "referenzBelegId", "bestellnummer", "projektNr",
            "netto", "umsatzsteuer", "brutto", "versandkosten", "rabattProzent",
            "zahlungszielTage", "zahlungsart", "lieferdatum", "leistungVon",
            "leistungBis", "sendungsnummer",
            "lieferName", "lieferZusatz", "lieferStrasse", "lieferPlz",
            "lieferOrt", "lieferLand",
            "herkunft", "erstellt", "geaendert", "positionen")),
        new SchnittstelleBereich(Lieferanten, L(
            "id", "lieferantennummer", "name", "firmenname", "firmennameZusatz",
            "ansprechpartner", "email", "telefon", "mobil", "internet",
            "strasse", "hausnummer", "plz", "ort", "land",
            "steuernummer", "ustIdNr", "kreditorNr", "externeNr",
            "zahlungszielTage", "skontoProzent", "skontoTage", "rabattProzent",
            "lieferzeitTage", "mindestbestellwert", "versandkostenfreiAb",
            "aktiv", "bevorzugt", "notiz", "erstellt", "geaendert"))
    };
}
