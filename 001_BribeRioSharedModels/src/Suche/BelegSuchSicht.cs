using System.Collections.Generic;

namespace BribeRio.SharedModels.Suche;

/// <summary>Eintrag einer Auswahlliste des Filterfensters: gespeicherter Filterwert und Anzeigetext.</summary>
public sealed record BelegSuchUebersetzung(string Gespeichert, string Anzeige);

/// <summary>
/// Welche Abschnitte des Filterfensters nutzbar sind, samt den Auswahllisten für Belegart und Status.
/// </summary>
public sealed record BelegSuchSicht
{
    /// <summary><c>Alles</c> — alle Abschnitte offen.</summary>
    public static BelegSuchSicht Alles { get; } = new();

    /// <summary>
    /// Every section defaults to open, so new() is equivalent to Alles.
    /// </summary>
    public bool Kunde { get; init; } = true;
    public bool Einkauf { get; init; } = true;
    public bool Zahlung { get; init; } = true;
    public bool Rechnungen { get; init; } = true;
    /// <summary>
    /// Empty lists by default.
    /// </summary>
    public IReadOnlyList<BelegSuchUebersetzung> Belegarten { get; init; } = [];
    public IReadOnlyList<BelegSuchUebersetzung> Status { get; init; } = [];

    /// <summary>
    /// Number subsections are locked with their parent section; any section not listed here is
    /// never locked.
    /// </summary>
    public bool Gesperrt(BelegSuchAbschnitt abschnitt) => abschnitt switch
    {
        BelegSuchAbschnitt.Kunde or BelegSuchAbschnitt.KundeNummern => !Kunde,
        BelegSuchAbschnitt.Einkauf => !Einkauf,
        BelegSuchAbschnitt.Zahlung => !Zahlung,
        BelegSuchAbschnitt.VerknuepfteRechnungen
            or BelegSuchAbschnitt.VerknuepfteRechnungenNummern => !Rechnungen,
        _ => false,
    };
}
