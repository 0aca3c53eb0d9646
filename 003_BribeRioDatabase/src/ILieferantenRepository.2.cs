/*
 * Declares the asynchronous data-access contract for suppliers and the data attached to them:
 * contacts, bank details, product links, documents, ratings, positions, procurement profiles and
 * category assignments. Most child lists are loaded by the supplier's integer id and changed item
 * by item through Add, Update or Save methods and Delete methods keyed by the child's own id.
 * Lookups that may find nothing return nullable results, so callers must check for null before
 * use. Matching, position and procurement search methods also take a firmaId.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database;

public interface ILieferantenRepository
{
    // === Basis-CRUD ===
    Task<ObservableCollection<Lieferant>> GetLieferantenAsync();
    Task<Lieferant?> GetLieferantByIdAsync(int id);
    Task<Lieferant> AddLieferantAsync(Lieferant lieferant);
    Task<Lieferant> UpdateLieferantAsync(Lieferant lieferant);
    Task DeleteLieferantAsync(int id);

    // === Counts & Pagination ===
    Task<int> GetLieferantenCountAsync();
    /// <summary>
    /// Page and pageSize pick the slice, and search and isAktiv default to null.
    /// GetLieferantenCountAsync takes no filter, so its count cannot reflect a filtered page set.
    /// </summary>
    Task<List<Lieferant>> GetPagedLieferantenAsync(int page, int pageSize, string? search = null, bool? isAktiv = null);

    // === Suche ===
    Task<List<Lieferant>> SearchLieferantenAsync(string suchbegriff, int limit = 50);
    /// <summary>
    /// Returns null when no supplier carries the given number.
    /// </summary>
    Task<Lieferant?> GetByLieferantenNrAsync(string lieferantenNr);

    // === Nummernkreis ===
    /// <summary>Generiert die nächste freie Lieferantennummer.</summary>
    Task<string> GenerateLieferantenNrAsync();

    // === Kontakte ===
    Task<List<LieferantKontakt>> GetKontakteAsync(int lieferantId);
    Task<LieferantKontakt> AddKontaktAsync(LieferantKontakt kontakt);
    Task<LieferantKontakt> UpdateKontaktAsync(LieferantKontakt kontakt);
    Task DeleteKontaktAsync(int id);

    // === Bankverbindungen ===
    Task<List<LieferantBankverbindung>> GetBankverbindungenAsync(int lieferantId);
    Task<LieferantBankverbindung> AddBankverbindungAsync(LieferantBankverbindung item);
    Task<LieferantBankverbindung> UpdateBankverbindungAsync(LieferantBankverbindung item);
    Task DeleteBankverbindungAsync(int id);

    // === Produktzuordnung (Lieferant → Artikel) ===
    Task<List<LieferantProdukt>> GetProdukteByLieferantAsync(int lieferantId);
    Task<List<LieferantProdukt>> GetLieferantenByProduktAsync(int produktId);
    Task<LieferantProdukt> AddLieferantProduktAsync(LieferantProdukt item);
    Task<LieferantProdukt> UpdateLieferantProduktAsync(LieferantProdukt item);
    Task DeleteLieferantProduktAsync(int id);
    /// <summary>
    /// Nullable because a product may have no standard supplier, so callers must handle null.
    /// </summary>
    Task<LieferantProdukt?> GetStandardLieferantForProduktAsync(int produktId);

    // === Dokumente ===
    Task<List<LieferantenDokument>> GetDokumenteAsync(int lieferantId);
    Task<LieferantenDokument> AddDokumentAsync(LieferantenDokument item);
    Task DeleteDokumentAsync(int id);

    // === Vendor scorecard ===
    Task<LieferantenBewertung?> GetBewertungAsync(int lieferantId);
    /// <summary>
    /// GetBewertungAsync yields at most one rating or null, while this returns the full list for
    /// the supplier. GetBewertungFuerBestellungAsync narrows it to one order.
    /// </summary>
    Task<List<LieferantenBewertung>> GetBewertungenAsync(int lieferantId);
    Task<LieferantenBewertung?> GetBewertungFuerBestellungAsync(int lieferantId, int bestellungId);
    /// <summary>
    /// One save method covers both creating and changing a rating, unlike the Add and Update pairs
    /// elsewhere.
    /// </summary>
    Task<LieferantenBewertung> SaveBewertungAsync(LieferantenBewertung item);
    Task DeleteBewertungAsync(int id);

    // === Matching & Duplikate ===
    Task<Lieferant?> FindByVatOrEmailAsync(string vat, string email, int firmaId);
    /// <summary>
    /// Both matching lookups take a firmaId and return null when nothing matches, so duplicate
    /// checks are limited to one firm.
    /// </summary>
    Task<Lieferant?> FindByCompanyNameAsync(string companyName, int firmaId);

    // === Lieferant-Positionen ===
    Task<List<LieferantPosition>> GetLieferantPositionenAsync(int firmaId, Guid userId);
    /// <summary>
    /// Positions are listed per firm and user, but added, updated and deleted one at a time, the
    /// delete by the position's own id.
    /// </summary>
    Task<LieferantPosition> AddLieferantPositionAsync(LieferantPosition position);
    Task<LieferantPosition> UpdateLieferantPositionAsync(LieferantPosition position);
    Task DeleteLieferantPositionAsync(int id);

    // === Beschaffung ===
    Task<LieferantBeschaffungsprofil?> GetBeschaffungsprofilAsync(int lieferantId);
    /// <summary>
    /// Like SaveBewertungAsync, one call covers creating and changing a profile.
    /// GetBeschaffungsprofilAsync returns null when a supplier has none.
    /// </summary>
    Task<LieferantBeschaffungsprofil> SaveBeschaffungsprofilAsync(LieferantBeschaffungsprofil profil);
    Task<List<LieferantBeschaffungsKategorie>> GetBeschaffungsKategorienAsync(int lieferantId);
    Task<List<LieferantBeschaffungsKategorie>> GetAllBeschaffungsKategorienAsync();
    Task<LieferantBeschaffungsKategorie> AddBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie);
    Task<LieferantBeschaffungsKategorie> UpdateBeschaffungsKategorieAsync(LieferantBeschaffungsKategorie kategorie);
    Task DeleteBeschaffungsKategorieAsync(int id);
    /// <summary>
    /// Removes all categories of one procurement profile at once, keyed by the profile id rather
    /// than the supplier id.
    /// </summary>
    Task DeleteBeschaffungsKategorienByProfilAsync(int profilId);
    /// <summary>
    /// Searches suppliers by procurement data for one firm and returns at most limit results, 20 by
    /// default.
    /// </summary>
    Task<List<LieferantSuchergebnis>> SucheLieferantenNachBeschaffungAsync(string suchbegriff, int firmaId, int limit = 20);

    // === Kategorien (Warengruppen) ===

    Task<List<LieferantenKategorie>> GetAllLieferantenKategorienAsync();

    Task<LieferantenKategorie> AddLieferantenKategorieAsync(LieferantenKategorie kategorie);

    Task<LieferantenKategorie> UpdateLieferantenKategorieAsync(LieferantenKategorie kategorie);

    Task DeleteLieferantenKategorieAsync(int id);

    Task<List<LieferantKategorieZuordnung>> GetKategorieZuordnungenAsync(int lieferantId);

    Task<List<LieferantKategorieZuordnung>> GetAllKategorieZuordnungenAsync();

    /// <summary>
    /// Assignments have no update method, so changing one means deleting it and adding a new one.
    /// </summary>
    Task<LieferantKategorieZuordnung> AddKategorieZuordnungAsync(LieferantKategorieZuordnung zuordnung);

    Task DeleteKategorieZuordnungAsync(int id);
}
