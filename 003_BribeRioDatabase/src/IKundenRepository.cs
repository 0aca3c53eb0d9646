/*
 * Declares the asynchronous customer contract: lookups by id, by a batch of ids, by number, name
 * or similarity, paged and counted reads, and upkeep of each customer's contact persons and
 * delivery addresses. The number, name and similarity lookups all take a firma_id, so these
 * searches are made within one firma.
 */
using BribeRio.SharedModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository-Schnittstelle für Kunden.
    /// </summary>
    public interface IKundenRepository
    {
        Task<ObservableCollection<Kunde>> GetKundenAsync();
        Task<Kunde> AddKundeAsync(Kunde kunde);
        /// <summary>
        /// Update and the Kunde-based delete return a bool instead of the entity, while DeleteAsync
        /// removes by kundeId alone.
        /// </summary>
        Task<bool> UpdateKundeASync(Kunde kunde);
        Task<bool> DeleteKundeAsync(Kunde kunde);
        Task<Kunde> GetKundeByIdAsync(int id);
        Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(IReadOnlyCollection<int> ids);
        Task <IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync(); 
        /// <summary>
        /// A two-argument call such as (2, 25) binds to this overload, because C# prefers a
        /// candidate that needs no default filled in. The search filter below is reached only when
        /// a third argument is passed.
        /// </summary>
        Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize);
        Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string search = null);
        Task<List<Kunde>> GetNeuesteKundenAsync(int max);
        Task<int> GetKundenCountAsync();
        Task<Kunde> GetKundenByNameAsync(string vorname, string nachname, string anrede, int firma_id);
        Task<Kunde> GetKundeByKundenNrAsync(string kundenNr, int firma_id);
        Task<string> GetNextKundenNrAsync(int firma_id);
        Task<ObservableCollection<Kunde>> FindSimilarKundenAsync(int firma_id, string name, string strasse, string plz, string stadt);
        Task InsertOrUpdateAsync(Kunde kunde);
        Task DeleteAsync(int kundeId);

        Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId);
        /// <summary>Lädt die Ansprechpartner aller Kunden in einer Anfrage.</summary>
        Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync();
        Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt);
        Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt);
        Task DeleteAnsprechpartnerAsync(int id);

        Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId);
        Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse);
        Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse);
        Task DeleteLieferadresseAsync(int id);
    }
}
