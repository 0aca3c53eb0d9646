/*
 * Static limits and fixed name lists for product-list settings, kept in one shared place. Integer
 * constants bound counts and text lengths, one constant is a regex pattern, and the read-only
 * lists hold the accepted names for conditions, columns, sort orders, rhythms, salutations,
 * languages, weekdays, removable fields and placeholders. Nothing here enforces them; any check
 * happens in the callers that compare input against these values.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

public static class ProduktlistenKi
{
    /// <summary>
    /// The preview upper bound; StandardVorschau, at 20, lies below this 100.
    /// </summary>
    public const int HoechstVorschau = 100;

    /// <summary>Nimmt sie nichts mit, wird soviel angezeigt.</summary>
    public const int StandardVorschau = 20;

    public const int HoechstWahlen = 60;

    public const int HoechstVerlauf = 10;

    public const int HoechstName = 120;

    public const int HoechstBetreff = 300;

    public const int HoechstText = 200_000;

    /// <summary>
    /// Anchored only at the start: "feld:" plus at least one character, so "feld:farbe" matches
    /// while "feld:" alone does not.
    /// </summary>
    public const string EigenesFeldMuster = "^feld:.+";

    public static IReadOnlyList<string> Zustaende { get; } =
        [ "Neu", "Gebraucht", "Defekt", "NeuLagerspuren", "NeuOhneOvp", "#ohne" ];

    public static IReadOnlyList<string> Spalten { get; } =
        [ "bild", "artikelnr", "bezeichnung", "hersteller", "hersteller_nr",
          "zustand", "kategorie", "variante", "ean", "beschreibung",
          "preis_brutto", "preis_netto", "mwst", "bestand",
          "verfuegbarkeit", "einheit", "gewicht", "masse",
          "material", "zolltarif", "link", "im_shop_seit" ];

    public static IReadOnlyList<string> Sortierungen { get; } =
        [ "Bezeichnung", "ArtikelNr", "Hersteller", "PreisAufsteigend",
          "PreisAbsteigend", "NeuesteZuerst", "BestandAbsteigend" ];

    public static IReadOnlyList<string> Rhythmen { get; } =
        [ "Taeglich", "Woechentlich", "Monatlich" ];

    public static IReadOnlyList<string> Anreden { get; } =
        [ "Foermlich", "Herzlich", "Vorname" ];

    public static IReadOnlyList<string> Sprachen { get; } = [ "de", "en" ];

    /// <summary>
    /// The names match System.DayOfWeek members, but this list starts at Monday while DayOfWeek
    /// starts at Sunday = 0, so a list index is not (int)DayOfWeek.
    /// </summary>
    public static IReadOnlyList<string> Wochentage { get; } =
        [ "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" ];

    public static IReadOnlyList<string> Entfernbar { get; } =
        [ "PreisVon", "PreisBis", "Suche", "Hoechstens", "Dateiname",
          "Html" ];

    /// <summary>
    /// Each entry includes its angle brackets as part of the string.
    /// </summary>
    public static IReadOnlyList<string> Platzhalter { get; } =
        [ "<Empfaenger.Briefanrede>", "<Produktliste.Name>",
          "<Produktliste.Anzahl>", "<Produktliste.Stand>" ];
}
