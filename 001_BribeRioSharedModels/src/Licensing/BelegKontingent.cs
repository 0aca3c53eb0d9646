using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;


namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Reine Fachregeln zum monatlichen Belegkontingent.
///
/// Bewusst ohne Datenbank-, Dienst- und Oberflächen-Aufrufe: welche Belegarten zählen,
/// wie viele Belege je Monat erlaubt sind und welchem Monat ein Beleg zuzurechnen ist.
/// </summary>
public static class BelegKontingent
{
    /// <summary>Anzahl der je Monat erlaubten Belege im Basis-Umfang.</summary>
    public const int Basis = 100;

    /// <summary>Anzahl der je Monat erlaubten Belege für den Starter-Umfang.</summary>
    public const int Starter = 1000;

    /// <summary>Anzahl der je Monat erlaubten Belege für den Professional-Umfang.</summary>
    public const int Professional = 10000;

    /// <summary>Ab diesem Verbrauch in Prozent wird gewarnt.</summary>
    public const int WarnungAbProzent = 80;

    /// <summary>Die Belegarten, die je Monat begrenzt werden.</summary>
    public static IReadOnlyList<DokumentArt> Belegarten { get; } = Array.AsReadOnly(new[]
    {
        DokumentArt.Angebot,
        DokumentArt.Auftrag,
        DokumentArt.Auftragsbestaetigung,
        DokumentArt.Lieferschein,
        DokumentArt.Rechnung,
        DokumentArt.Abschlagsrechnung,
        DokumentArt.Schlussrechnung
    });

    /// <summary>Wie die gezählten Belegarten im Feld <c>DokumentTyp</c> stehen können: Beschreibung und Name.</summary>
    public static IReadOnlyList<string> Typwerte { get; } = Array.AsReadOnly(
        Belegarten.SelectMany(art => new[]
        {
            art.GetDescription(),
            art.ToString()
        }).Distinct(StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below Typwerte; declared above
    /// it, Typwerte would still be null here. Keys are normalised, so "Auftrags-Bestätigung" and
    /// "Auftragsbestaetigung" both become "auftragsbestaetigung".
    /// </summary>
    private static readonly HashSet<string> Schluessel = new HashSet<string>(
        Typwerte.Select(Normalisiert), StringComparer.Ordinal);

    // Deutsche Ansicht, unabhängig von der Kultur der Anwendung.
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Ob die übergebene Art eine gezählte Belegart ist.</summary>
    public static bool Zaehlt(DokumentArt art) => Belegarten.Contains(art);

    /// <summary>
    /// Ob ein aus der Tabelle gelesener Typwert zu einer der gezählten Arten gehört.
    /// Unterschiedliche Schreibweisen werden vorher vereinheitlicht.
    /// </summary>
    public static bool Zaehlt(string? dokumentTyp) => Schluessel.Contains(Normalisiert(dokumentTyp));

    /// <summary>
    /// Ob der neue Beleg beim Anlegen auf die Decke zählt: eine gezählte Belegart, kein Entwurf
    /// (Entwürfe bleiben speicherbar) und ein Datum im Monat von <paramref name="jetzt"/> oder später.
    /// </summary>
    public static bool ZaehltBeimAnlegen(Dokument beleg, DateTime jetzt) =>
        beleg != null
        && Zaehlt(beleg.DokumentTyp)
        && !Services.BelegentwurfRegel.Ist(beleg)
        && PruefMonat(beleg.Datum, jetzt) != null;

    /// <summary>Klein, ohne Zwischenraum und von Umlauten befreit, damit unterschiedliche Schreibweisen dieselbe Art ergeben.</summary>
    private static string Normalisiert(string? typ) => (typ ?? string.Empty).Trim().ToLowerInvariant()
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
        .Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);

    /// <summary>
    /// Beschränkung je Monat als reine Anzahl für den angegebenen Lizenztyp.
    ///
    /// Leere oder unbekannte Texte liefern null (keine Monatsgrenze).
    /// </summary>
    public static int? JeMonat(string? lizenztyp)
    {
        // Surrounding spaces are ignored, so " Professional " still matches.
        var typ = lizenztyp?.Trim();
        if (string.IsNullOrEmpty(typ)) return null;

        // Checked before the name comparisons, so a value IstRechnung accepts gets Basis even if
        // it would also match below.
        if (PaketFunktionsRegeln.IstRechnung(typ)) return Basis;
        // "Standard" maps to the Starter limit. Both comparisons ignore case.
        if (string.Equals(typ, "Standard", StringComparison.OrdinalIgnoreCase)) return Starter;
        if (string.Equals(typ, "Professional", StringComparison.OrdinalIgnoreCase)) return Professional;

        return null;
    }

    /// <summary>
    /// Beschränkung je Monat aus der Liste der freigeschalteten Funktionen.
    ///
    /// Ohne Funktionen oder mit der Einkauf-Funktion gibt es keine Grenze (null),
    /// sonst gilt <see cref="Basis"/>.
    /// </summary>
    public static int? JeMonatAusFunktionen(IReadOnlyCollection<string>? funktionen)
    {
        if (funktionen == null || funktionen.Count == 0) return null;
        // Einkauf removes the limit even when other functions are present too.
        if (funktionen.Contains("Einkauf")) return null;
        return Basis;
    }

    /// <summary>Begrenzung in deutscher Tausendertrennung, etwa <c>1.000</c>.</summary>
    public static string Zahl(int anzahl) => anzahl.ToString("N0", Deutsch);

    /// <summary>Text für die Kaufkarte, mit oder ohne Monatsgrenze.</summary>
    public static string KartenText(int? jeMonat) => jeMonat.HasValue
        ? "Bis zu " + Zahl(jeMonat.Value) + " Belege pro Monat"
        : "Belege ohne Monatsgrenze";

    /// <summary>
    /// Der Monat, dem ein Beleg mit dem angegebenen Datum zuzurechnen ist.
    /// </summary>
    public static (DateTime Anfang, DateTime Ende) Monat(DateTime datum)
    {
        // Time of day is dropped and Kind is kept, so comparisons with dates of the same Kind stay
        // consistent. The end is exclusive: it is the first of the next month, and AddMonths rolls
        // December into January of the next year.
        var anfang = new DateTime(datum.Year, datum.Month, 1, 0, 0, 0, datum.Kind);
        return (anfang, anfang.AddMonths(1));
    }

    /// <summary>
    /// Der Monat, für den ein Beleg zählt.
    ///
    /// Ein Beleg ohne Datum zählt in den Monat des Prüfzeitpunkts. Ein Beleg mit Datum im Monat
    /// von <paramref name="jetzt"/> oder später zählt in seinen eigenen Monat; frühere Daten
    /// liefern null.
    /// </summary>
    public static (DateTime Anfang, DateTime Ende)? PruefMonat(DateTime belegdatum, DateTime jetzt)
    {
        // default(DateTime) stands for "no date" and falls into the month of jetzt.
        if (belegdatum == default) return Monat(jetzt);

        var aktuell = Monat(jetzt).Anfang;
        // Compared with the first day of the current month, so any date later in the current
        // month, or in a future month, counts in its own month. Dates in earlier months fall
        // through to null.
        if (belegdatum >= aktuell) return Monat(belegdatum);

        return null;
    }

    /// <summary>Eine deutsche Monatsanzeige wie <c>Juli 2026</c>.</summary>
    public static string MonatsName(DateTime monat) => monat.ToString("MMMM yyyy", Deutsch);
}
