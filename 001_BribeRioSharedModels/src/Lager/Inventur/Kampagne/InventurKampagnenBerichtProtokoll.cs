/*
 * Immutable record for one report log entry, compared by value across all five fields.
 */
namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

public sealed record InventurKampagnenBerichtProtokoll(
    DateTime Zeitpunkt,
    string Aktion,
    string BenutzerName,
    string Begruendung,
    string Detail);
