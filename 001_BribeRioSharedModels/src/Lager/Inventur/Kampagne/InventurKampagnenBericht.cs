/*
 * Immutable positional records holding report rows: per-shelf area totals, per-article count
 * differences and per-session state, with no logic.
 */
namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Nullable counts, GebuchtAm and Differenzwert may stay unset; Differenzwert defaults to null when
/// omitted.
/// </summary>
public sealed record InventurKampagnenBerichtBereich(
    string Regal,
    string Phase,
    bool VollstaendigGeprueft,
    int Plaetze,
    int PlaetzeAbgeschlossen,
    int PositionenGesamt,
    int Gezaehlt,
    int Geprueft,
    int? Abweichungen,
    int? OffeneNachzaehlungen,
    DateTime? GebuchtAm,
    string Zustaendig,
    decimal? Differenzwert = null);

/// <summary>
/// Differenz is stored as given, never computed from Soll and Ist.
/// </summary>
public sealed record InventurKampagnenBerichtAbweichung(
    string Platz,
    string Sitzung,
    string ArtikelNr,
    string Bezeichnung,
    int Soll,
    int Ist,
    int Differenz,
    decimal? Differenzwert = null);

public sealed record InventurKampagnenBerichtSitzung(
    string Nummer,
    string Platz,
    string Zustand,
    DateTime? AbgeschlossenAm,
    bool Aktuell,
    bool ErneutGezaehlt,
    bool Ersetzt);
