/*
 * Declares the storage contract for a calendar: appointments by time range or id, categories,
 * per-user settings, participants, recurring series and per-user reminders. Two default methods
 * are built on the abstract ones; they load every series or series appointment and filter in
 * memory, so their cost grows with all stored series.
 */
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database
{
    public interface IKalenderRepository
    {
        Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis);
        Task<KalenderTermin?> GetTerminByIdAsync(int id);
        Task<KalenderTermin> AddTerminAsync(KalenderTermin termin);
        Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin);
        Task SoftDeleteTerminAsync(int id);

        Task<List<KalenderKategorie>> GetKategorienAsync();
        Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie);

        Task<KalenderBenutzerEinstellung?> GetEinstellungAsync(Guid userId);
        Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung);

        Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId);
        /// <summary>
        /// Takes several appointment ids, so participants for many appointments come from one call
        /// instead of one GetTeilnehmerAsync call per id.
        /// </summary>
        Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(List<int> terminIds);
        Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer);
        Task RemoveTeilnehmerAsync(int id);

        Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds);

        // Wiederholungen
        Task<List<KalenderSerie>> GetSerienAsync();
        /// <summary>
        /// Alle Termine, die zu Serien gehoeren (Alt-Methode, laedt alles).
        /// </summary>
        Task<List<KalenderTermin>> GetSerienTermineAsync();
        Task<KalenderSerie> AddSerieAsync(KalenderSerie serie);
        Task<KalenderSerie> UpdateSerieAsync(KalenderSerie serie);

        // Erinnerungen
        Task<List<KalenderErinnerung>> GetErinnerungenAsync(Guid userId);
        Task<KalenderErinnerung?> GetErinnerungAsync(int terminId, Guid userId);
        Task SetErinnerungAsync(int terminId, Guid userId, int? minutenVorher);
        Task ErinnerungGemeldetAsync(int erinnerungId, DateTime terminBeginn);

        // Alias-Methoden (fuer bestehende Aufrufer)
        Task<List<KalenderTermin>> GetSerienTermineAsync(DateTime von, DateTime bis) => GetSerienTermineAsync();
        /// <summary>
        /// Returns a series' exceptions: appointments from the full GetSerienTermineAsync list
        /// whose SerieId matches and whose SerieAusnahme flag is set; an unknown serieId yields an
        /// empty list.
        /// </summary>
        async Task<List<KalenderTermin>> GetAusnahmenAsync(int serieId) => (await GetSerienTermineAsync()).Where(t => t.SerieId == serieId && t.SerieAusnahme).ToList();
        Task<List<KalenderSerie>> GetSerienAsync(IReadOnlyCollection<int> serieIds) => GetSerienAsync();
        /// <summary>
        /// Scans every series GetSerienAsync returns and takes the first with a matching Id, or
        /// null when none matches.
        /// </summary>
        async Task<KalenderSerie?> GetSerieAsync(int id) => (await GetSerienAsync()).FirstOrDefault(s => s.Id == id);
    }
}
