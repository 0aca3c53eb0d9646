/*
 * Declares the async contract for consumables: articles, stock per article and storage location,
 * movements, categories, cost centres and departments. Cost centres and departments offer list,
 * insert and update calls, but no delete.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IVerbrauchsRepository
    {
        Task<ObservableCollection<VerbrauchsArtikel>> GetArtikelAsync();
        Task<VerbrauchsArtikel> InsertArtikelAsync(VerbrauchsArtikel artikel);
        Task<VerbrauchsArtikel> UpdateArtikelAsync(VerbrauchsArtikel artikel);
        Task DeleteArtikelAsync(int id);

        // Bestand
        Task<ObservableCollection<VerbrauchsBestand>> GetBestaendeAsync();
        /// <summary>
        /// Takes both the article id and the location id, so one stock record is addressed by that
        /// pair; AddOrUpdateBestandAsync exists alongside the separate insert and update calls.
        /// </summary>
        Task<VerbrauchsBestand> TryGetBestandAsync(int artikelId, int lagerortId);
        Task<VerbrauchsBestand> InsertBestandAsync(VerbrauchsBestand bestand);
        Task<VerbrauchsBestand> UpdateBestandAsync(VerbrauchsBestand bestand);
        Task<VerbrauchsBestand> AddOrUpdateBestandAsync(VerbrauchsBestand bestand);

        // Bewegung
        Task<VerbrauchsBewegung> AddBewegungAsync(VerbrauchsBewegung bewegung);
        /// <summary>
        /// Overloaded: this version takes only a count limit, the other takes a date range.
        /// </summary>
        Task<List<VerbrauchsBewegung>> GetBewegungenAsync(int limit);

        /// <summary>Bewegungen im Zeitraum [von, bis].</summary>
        Task<List<VerbrauchsBewegung>> GetBewegungenAsync(DateTime von, DateTime bis);

        // Kategorien
        Task<ObservableCollection<VerbrauchsKategorie>> GetKategorienAsync();
        Task<VerbrauchsKategorie> InsertKategorieAsync(VerbrauchsKategorie kategorie);
        Task<VerbrauchsKategorie> UpdateKategorieAsync(VerbrauchsKategorie kategorie);
        Task DeleteKategorieAsync(int id);

        // Kostenstelle
        Task<ObservableCollection<Kostenstelle>> GetKostenstellenAsync();
        Task<Kostenstelle> InsertKostenstelleAsync(Kostenstelle ks);
        Task<Kostenstelle> UpdateKostenstelleAsync(Kostenstelle ks);

        // Abteilung
        Task<ObservableCollection<Abteilung>> GetAbteilungenAsync();
        Task<Abteilung> InsertAbteilungAsync(Abteilung abt);
        Task<Abteilung> UpdateAbteilungAsync(Abteilung abt);
    }
}
