using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database;

/// <summary>
/// Repository für den Kalender (Termine, Teilnehmer, Kategorien, Benutzer-Einstellung).
/// </summary>
public interface IKalenderRepository
{
    /// <summary>Termine im angegebenen Zeitraum.</summary>
    Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis);

    /// <summary>
    /// Loads one appointment by id. The range query above is for listing.
    /// </summary>
    Task<KalenderTermin> GetTerminByIdAsync(int id);

    Task<KalenderTermin> AddTerminAsync(KalenderTermin termin);

    /// <summary>
    /// Returns the stored appointment so callers can continue with the saved state.
    /// </summary>
    Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin);

    /// <summary>Markiert den Termin als gelöscht, ohne den Datensatz zu entfernen.</summary>
    Task SoftDeleteTerminAsync(int id);

    Task<List<KalenderKategorie>> GetKategorienAsync();

    Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie);

    /// <summary>Kalender-Einstellung des Benutzers.</summary>
    Task<KalenderBenutzerEinstellung> GetEinstellungAsync(Guid userId);

    /// <summary>
    /// Settings are keyed by user id, matching GetEinstellungAsync.
    /// </summary>
    Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung);

    /// <summary>Teilnehmer eines Termins.</summary>
    Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId);

    /// <summary>Teilnehmer mehrerer Termine gesammelt.</summary>
    Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(List<int> terminIds);

    /// <summary>
    /// Adds a single participant. SetTeilnehmerAsync takes the whole list for one appointment
    /// instead.
    /// </summary>
    Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer);

    /// <summary>
    /// Takes the participant record id, not a user Guid.
    /// </summary>
    Task RemoveTeilnehmerAsync(int id);

    /// <summary>
    /// Takes the full list of user ids for one appointment in one call, as opposed to adding or
    /// removing single entries.
    /// </summary>
    Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds);
}
