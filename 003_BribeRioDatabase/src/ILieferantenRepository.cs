/*
 * Declares the data-access contract for suppliers and the records that hang off them: contacts,
 * bank details, product assignments, documents, ratings, positions, procurement profiles and
 * categories. Child-record lookups take the parent supplier id, while add and update methods hand
 * back an entity of the same type. The interface has one default method with a body, which builds
 * a name list from the full supplier list, so implementers get it without writing it. A small
 * result class carries hits from the procurement-based search.
 */
using System.Collections.ObjectModel;
using Supabase.Postgrest.Interfaces;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface ILieferantenRepository
    {
        /// <summary>
        /// Returns an ObservableCollection, unlike the List-returning queries. The default name
        /// method below builds on this call.
        /// </summary>
        Task<ObservableCollection<Lieferant>> GetLieferantenAsync();
        Task<Lieferant> GetLieferantByIdAsync(int id);
        Task<Lieferant> AddLieferantAsync(Lieferant lieferant);
        Task<Lieferant> UpdateLieferantAsync(Lieferant lieferant);
        Task DeleteLieferantAsync(int id);
        Task<int> GetLieferantenCountAsync();
        /// <summary>
        /// The search and isAktiv filters are nullable and default to null, so callers may page
        /// without passing either filter.
        /// </summary>
        Task<List<Lieferant>> GetPagedLieferantenAsync(int page, int pageSize, string? search = null, bool? isAktiv = null);
        Task<List<Lieferant>> SearchLieferantenAsync(string suchbegriff, int limit = 50);
        /// <summary>
        /// The nullable return type means callers must handle a supplier number with no match.
        /// </summary>
        Task<Lieferant?> GetByLieferantenNrAsync(string lieferantenNr);
        Task<string> GenerateLieferantenNrAsync();

        // Kontakte
        Task<List<LieferantKontakt>> GetKontakteAsync(int lieferantId);
        Task<LieferantKontakt> AddKontaktAsync(LieferantKontakt kontakt);
        Task<LieferantKontakt> UpdateKontaktAsync(LieferantKontakt kontakt);
        Task DeleteKontaktAsync(int id);

        // Bankverbindungen
        Task<List<LieferantBankverbindung>> GetBankverbindungenAsync(int lieferantId);
        Task<LieferantBankverbindung> AddBankverbindungAsync(LieferantBankverbindung item);
        Task<LieferantBankverbindung> UpdateBankverbindungAsync(LieferantBankverbindung item);
        Task DeleteBankverbindungAsync(int id);

        // Produktzuordnung
        Task<List<LieferantProdukt>> GetProdukteByLieferantAsync(int lieferantId);
        Task<List<LieferantProdukt>> GetLieferantenByProduktAsync(int produktId);
        Task<LieferantProdukt> AddLieferantProduktAsync(LieferantProdukt item);
        Task<LieferantProdukt> UpdateLieferantProduktAsync(LieferantProdukt item);
        Task DeleteLieferantProduktAsync(int id);
        /// <summary>
        /// The nullable return means a product may have no standard supplier, and callers must
        /// check for null.
        /// </summary>
        Task<LieferantProdukt?> GetStandardLieferantForProduktAsync(int produktId);

        // Dokumente
        Task<List<LieferantenDokument>> GetDokumenteAsync(int lieferantId);
        Task<LieferantenDokument> AddDokumentAsync(LieferantenDokument item);
        Task DeleteDokumentAsync(int id);

        // Bewertung
        Task<LieferantenBewertung?> GetBewertungAsync(int lieferantId);
        Task<List<LieferantenBewertung>> GetBewertungenAsync(int lieferantId);
        /// <summary>
        /// Narrows the rating lookup to one supplier and one order, and the result may be null.
        /// </summary>
        Task<LieferantenBewertung?> GetBewertungFuerBestellungAsync(int lieferantId, int bestellungId);
        Task<LieferantenBewertung> SaveBewertungAsync(LieferantenBewertung item);
        Task DeleteBewertungAsync(int id);

        // Duplikat-Prüfung & Findung
        Task<Lieferant?> FindByVatOrEmailAsync(string vat, string email, int firmaId);
        Task<Lieferant?> FindByCompanyNameAsync(string companyName, int firmaId);

        // Lieferanten_Positionen CRUD
        Task<List<LieferantPosition>> GetLieferantPositionenAsync(int firmaId, Guid userId);
        Task<LieferantPosition> AddLieferantPositionAsync(LieferantPosition position);
        Task<LieferantPosition> UpdateLieferantPositionAsync(LieferantPosition position);
        Task DeleteLieferantPositionAsync(int id);

        // Beschaffungsprofil
        Task<LieferantBeschaffungsprofil?> GetBeschaffungsprofilAsync(int lieferantId);
        Task<LieferantBeschaffungsprofil> SaveBeschaffungsprofilAsync(LieferantBeschaffungsprofil profil);
        Task<List<LieferantBeschaffungsKategorie>> GetBeschaffungsKategorienAsync(int lieferantId);
        Task<List<LieferantBeschaffungsKategorie>> GetAllBeschaffungsKategorienAsync();
        Task<LieferantBeschaffungsKategorie> AddBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie);
        Task<LieferantBeschaffungsKategorie> UpdateBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie);
        Task DeleteBeschaffungsKategorieAsync(int id);
        /// <summary>
        /// Removes categories by their profile id, unlike the method above, which deletes a single
        /// category by its own id.
        /// </summary>
        Task DeleteBeschaffungsKategorienByProfilAsync(int profilId);

        // Smart-Suche
        Task<List<LieferantSuchergebnis>> SucheLieferantenNachBeschaffungAsync(string suchbegriff, int firmaId, int limit = 20);

        // Lieferanten-Kategorien
        Task<List<LieferantenKategorie>> GetAllLieferantenKategorienAsync();
        Task<LieferantenKategorie> AddLieferantenKategorieAsync(LieferantenKategorie kategorie);
        Task<LieferantenKategorie> UpdateLieferantenKategorieAsync(LieferantenKategorie kategorie);
        Task DeleteLieferantenKategorieAsync(int id);
        Task<List<LieferantKategorieZuordnung>> GetKategorieZuordnungenAsync(int lieferantId);
        Task<List<LieferantKategorieZuordnung>> GetAllKategorieZuordnungenAsync();
        Task<LieferantKategorieZuordnung> AddKategorieZuordnungAsync(LieferantKategorieZuordnung zuordnung);
        Task DeleteKategorieZuordnungAsync(int id);

        /// <summary>
        /// This default method is reachable only through the interface type. It loads every
        /// supplier on each call and flattens four name fields per supplier. Example: Name "A",
        /// Firmaname "A GmbH", Zusatz null and Ansprechpartner " " yield ["A", "A GmbH"].
        /// Duplicates are kept, and the order follows the suppliers and then the field order.
        /// </summary>
        async Task<List<string>> GetLieferantenNamenAsync()
        {
            var liste = await GetLieferantenAsync();
            return [.. liste.SelectMany(l => new[] { l.Name, l.Firmaname, l.FirmanameZusatz, l.Ansprechpartner })
                           .Where(s => !string.IsNullOrWhiteSpace(s))];
        }
    }

    public class LieferantSuchergebnis
    {
        public int LieferantId { get; set; }
        public string LieferantName { get; set; } = "";
        public string Firmaname { get; set; } = "";
        /// <summary>
        /// A double with no range enforced in this class. What scale it uses depends on whoever
        /// fills it.
        /// </summary>
        public double RelevanzScore { get; set; }
        public string TrefferInfo { get; set; } = "";
        /// <summary>
        /// A flag on each hit, set by whoever builds the result. This class does not compute it.
        /// </summary>
        public bool HatNegativTreffer { get; set; }
    }
}
