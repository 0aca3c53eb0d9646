/*
 * Immutable record with value equality for one report row; Soll, Ist, Differenz and Gebucht are
 * nullable, and callers may omit Differenzwert, which then stays null.
 */
namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

public sealed record InventurKampagnenBerichtPosition(
    string Platz,
    string Sitzung,
    bool SitzungAktuell,
    string ArtikelNr,
    string Bezeichnung,
    int? Soll,
    int? Ist,
    int? Differenz,
    bool? Gebucht,
    string Grund,
    string Kommentar,
    decimal? Differenzwert = null);
