namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Mehrspaltige Fußzeile für Belege: Spalten mit Zeilen sowie Schalter für
/// Symbole und Linie.
/// </summary>
public sealed class BelegFusszeile
{
    /// <summary>
    /// Starts empty, so a new footer never has null columns.
    /// </summary>
    public List<BelegFusszeilenSpalte> Spalten { get; set; } = new();

    /// <summary>Soll die Darstellung der Fußzeile Symbole tragen?</summary>
    public bool Symbole { get; set; } = true;

    /// <summary>Soll die Darstellung der Fußzeile eine Linie tragen?</summary>
    public bool Linie { get; set; } = true;
}

public sealed class BelegFusszeilenSpalte
{
    public List<BelegFusszeilenZeile> Zeilen { get; set; } = new();
    /// <summary>
    /// A free string with no check here; any value other than the default is kept as given.
    /// </summary>
    public string Ausrichtung { get; set; } = "links";
}

public sealed class BelegFusszeilenZeile
{
    /// <summary>Quelle der Zeile.</summary>
    public string Quelle { get; set; } = string.Empty;

    public string? Beschriftung { get; set; }

    public bool Hervorgehoben { get; set; }

    public string? Text { get; set; }
}

/// <summary>
/// Ein versionierter Bereich der Belegvorgaben mit seinen Daten als JSON und der
/// Angabe, wann und von wem er zuletzt geändert wurde.
/// </summary>
public sealed record BelegGestaltungZeile(
    string Bereich,
    string DatenJson,
    int Version,
    DateTime GeaendertAm,
    string GeaendertVon);

/// <summary>
/// Die festgelegten Bereiche der Belegvorgaben und die Prüfregeln für Bereichs-
/// Kennung, Daten und Bearbeiter-Angabe.
/// </summary>
public static class BelegGestaltungBereiche
{
    /// <summary>
    /// Every fixed area key must itself pass IstGueltigerBereich.
    /// </summary>
    public const string Belegoptionen = "belegoptionen";
    public const string Gestaltung = "gestaltung";
    public const string EigeneFusszeile = "eigene_fusszeile";
    public const string Kopfangaben = "kopfangaben";
    public const string Designs = "designs";

    /// <summary>
    /// The limits count UTF-16 characters, not bytes.
    /// </summary>
    public const int BereichHoechstLaenge = 40;
    public const int DatenHoechstLaenge = 1_000_000;
    public const int WerHoechstLaenge = 120;

    // Bereichs-Kennung = `^[a-z][a-z0-9_]*$`, ohne Regex geprüft.
    public static bool IstGueltigerBereich(string? bereich)
    {
        // Null, empty and keys over 40 characters fail before the character scan.
        if (string.IsNullOrEmpty(bereich) || bereich.Length > BereichHoechstLaenge) return false;
        // The first character must be a lowercase letter, so a key starting with a digit or
        // underscore fails.
        if (bereich[0] is < 'a' or > 'z') return false;
        foreach (var zeichen in bereich)
        {
            var istGueltig = zeichen is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_';
            if (!istGueltig) return false;
        }

        return true;
    }

    /// <summary>
    /// Rohform-Prüfung eines Bereichs: gültige Kennung UND ein JSON-Objekt oder
    /// -Array innerhalb der Höchstlänge.
    /// </summary>
    public static bool IstGueltig(string? bereich, string? datenJson)
        => IstGueltigerBereich(bereich)
           && !string.IsNullOrEmpty(datenJson)
           && datenJson.Length <= DatenHoechstLaenge
           && (datenJson[0] is '{' or '[');

    /// <summary>
    /// Trimmt und begrenzt eine Bearbeiter-Angabe auf <see cref="WerHoechstLaenge"/>;
    /// null/leer/Leerzeichen → null.
    /// </summary>
    public static string? Kurz(string? wer)
    {
        if (string.IsNullOrWhiteSpace(wer)) return null;
        var sauber = wer.Trim();
        // Trims first and then cuts, so 130 characters after trimming keep the first 120.
        return sauber.Length <= WerHoechstLaenge ? sauber : sauber[..WerHoechstLaenge];
    }

    /// <summary>
    /// The order here is the listing order of the areas.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
        new[] { Belegoptionen, Gestaltung, EigeneFusszeile, Kopfangaben, Designs };
}

/// <summary>
/// Stand der Belegvorgaben: ob sie verfügbar sind, und die bekannten Bereiche.
/// </summary>
public sealed record BelegGestaltungStand(
    bool Verfuegbar,
    IReadOnlyList<BelegGestaltungZeile> Zeilen)
{
    /// <summary>
    /// A single shared instance with an empty row list.
    /// </summary>
    public static BelegGestaltungStand NichtVerfuegbar { get; } =
        new(false, Array.Empty<BelegGestaltungZeile>());
}

/// <summary>
/// Ergebnis eines versionierten Speicherns eines Bereichs.
/// </summary>
public sealed record BelegGestaltungSpeicherErgebnis(
    BelegGestaltungSpeicherArt Art,
    BelegGestaltungZeile Stand);
