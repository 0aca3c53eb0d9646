namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Gemeinsame, vollständig aufgelöste Bewertungsbasis für eine einzelne Forderung.
/// Sie enthält ausschließlich vorbereitete Eingaben. Diese Klasse enthält keine
/// Geschäftslogik, keinen Scoring-Algorithmus und keine Anbindung an Präsentation,
/// Datenbank oder Dateisystem.
/// </summary>
public sealed record ForderungsBewertungsEingabe(
    ForderungsFall Fall,
    ForderungsFallDaten Daten,
    IReadOnlyList<ForderungVermerk> Vermerke,
    DateTime Stichtag,
    IReadOnlyList<decimal> Betragsviertel);

/// <summary>
/// Gemeinsamer Bewertungsstandard für eine einzelne Forderung.
/// </summary>
public sealed record ForderungsBewertungsErgebnis(
    string Bearbeitungsstand,
    string Fallgruppe,
    string Quellenstand,
    int Prioritaet,
    IReadOnlyList<ForderungsPrioritaetsteil> PrioritaetTeile,
    IReadOnlyList<ForderungsQuelle> Quellen,
    IReadOnlyList<ForderungsBefund> Befunde,
    string NaechsterSchritt,
    bool Datenluecke);
