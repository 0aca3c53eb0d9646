/*
 * Declares the async contract for the incoming-invoice book: receipts (BelegModel) and their entry
 * lines, expense categories, EÜR accounts, payment receipts, approval history, overview KPIs and
 * per-bank-connection queries. Most calls address records by int id, while the light lookup and
 * the row-version sync use long ids and a byte array. Some methods accept a CancellationToken that
 * defaults to default and return read-only lists. Others return ObservableCollection, which raises
 * change notifications for bound UI lists.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IRechnungeingangsBuchRepository
    {
        Task<BelegModel> AddBelegAsync(BelegModel beleg);
        Task<BelegModel> UpdateBelegAsync(BelegModel beleg);
        /// <summary>
        /// Sammel-Update einzelner Felder für eine Menge Belege.
        /// </summary>
        Task<int> UpdateBelegFelderAsync(IReadOnlyCollection<int> ids, IReadOnlyDictionary<string, object?> felder);
        Task DeleteBelegAsync(int id);
        Task<ObservableCollection<BelegModel>> GetEingangRechnungsAsync();
        /// <summary>Alle Belege einer EK-Bestellung.</summary>
        Task<List<BelegModel>> GetBelegeByEinkaufBestellungAsync(int einkaufBestellungId);
        Task<IReadOnlyList<BelegZahlungsfrist>> GetBelegZahlungsfristenAsync(CancellationToken ct = default);
        Task<int> GetLastBelegNrAsync();
        Task<BelegModel> GetBelegByDokumentIdAsync(int dokumentId);
        Task<BelegModel> GetBelegByIdAsync(int id);
        /// <summary>
        /// Case-insensitive Match eines Belegs über den Dateinamen.
        /// </summary>
        Task<BelegModel?> GetByFileNameAsync(
            string fileName,
            int? firma_id = null,
            Guid? userId = null,
            CancellationToken ct = default);
        /// <summary>
        /// aiJson and supabaseIdHint both default to null, so a plain upsert needs only the model.
        /// </summary>
        Task<BelegModel> UpsertBelegAsync(BelegModel model, string? aiJson = null, string? supabaseIdHint = null);
        /// <summary>Lookup eines vorhandenen Belegs über die Schlüsselfelder.</summary>
        Task<BelegModel> FindExistingByKeysAsync(int firma_id, string name, string ort, string strasse, string land, string belegNr, Belegtyp belegTyp, CancellationToken ct = default);
        /// <summary>
        /// Ermittelt die Remote-Id eines Belegs, falls noch nicht gesetzt.
        /// </summary>
        Task<int> EnsureRemoteBelegIdAsync(BelegModel m, CancellationToken ct = default);
        Task<List<BelegModel>> GetBelegeByPartnerAsync(string partnerName, DateTime seit, int limit = 60, CancellationToken ct = default);

        // Kategorien
        Task<ObservableCollection<AusgabenKategorie>> GetKategorienAsync();
        Task<AusgabenKategorie> AddKategorieAsync(AusgabenKategorie item);
        Task<AusgabenKategorie> UpdateKategorieAsync(AusgabenKategorie item);
        Task DeleteKategorieAsync(int id);

        // EÜR-Konten
        Task<ObservableCollection<EurKonto>> GetEurKontenAsync();
        Task<EurKonto> AddEurKontoAsync(EurKonto konto);
        Task<EurKonto> UpdateEurKontoAsync(EurKonto konto);
        Task DeleteEurKontoAsync(int id);

        // Belegpositionen
        Task<BelegEntryLine> AddBelegEntryLineAsync(BelegEntryLine line);
        Task<BelegEntryLine> UpdateBelegEntryLineAsync(BelegEntryLine line);
        Task DeleteBelegEntryLineAsync(int id);
        Task<ObservableCollection<BelegEntryLine>> GetLinesRechnungsIDByIdAsync(int eingangbuchId);
        Task DeleteEntryBelegByEingangsbuchIdAsync(int eingangbuchId);
        Task<ObservableCollection<BelegEntryLine>> GetEntryLinesAsync();
        Task<IReadOnlyList<BelegEntryLine>> AddBelegEntryLinesBulkAsync(IEnumerable<BelegEntryLine> lines, CancellationToken ct = default);
        /// <summary>
        /// Ids here are long and the result is a Dictionary keyed by long, unlike the int ids used
        /// elsewhere in this contract.
        /// </summary>
        Task<Dictionary<long, BelegLight>> GetBelegLightByIdsAsync(IEnumerable<long> belegIds);
        /// <summary>
        /// The caller supplies the last row version it holds as a byte array, together with the
        /// firm id.
        /// </summary>
        Task<IReadOnlyList<BelegModel>> GetChangedSinceRowVerAsync(byte[] lastRowVer, int firmaId, CancellationToken ct = default);
        Task<IReadOnlyList<int>> GetIdsAsync(int firmaId, CancellationToken ct = default);

        // Zahlungseingänge
        Task<ZahlungseingangModel> AddZahlungseingangAsync(ZahlungseingangModel zahlung);
        Task<ZahlungseingangModel> UpdateZahlungseingangAsync(ZahlungseingangModel zahlung);
        Task DeleteZahlungseingangAsync(int id);
        Task<ObservableCollection<ZahlungseingangModel>> GetZahlungseingaengeByBelegIdAsync(int eingangbuchId);
        /// <summary>
        /// Returns a List rather than an ObservableCollection, with limit defaulting to 15.
        /// </summary>
        Task<List<ZahlungseingangModel>> GetLetzteZahlungseingaengeAsync(int limit = 15);
        Task<IReadOnlyList<ZahlungFuerAbgleich>> GetZahlungenFuerAbgleichAsync(DateTime von, DateTime bis);

        // Freigabe
        Task<FreigabeVerlaufModel> AddFreigabeVerlaufAsync(FreigabeVerlaufModel eintrag);
        Task<ObservableCollection<FreigabeVerlaufModel>> GetFreigabeVerlaufByBelegIdAsync(int eingangbuchId);

        // Übersicht
        Task<List<ZahlungseingangUebersichtItem>> GetZahlungseingaengeUebersichtAsync(DateTime? von = null, DateTime? bis = null, int? bankverbindungId = null, Guid? userId = null, string? suchtext = null, int top = 500, string? quelle = null, int skip = 0);
        /// <summary>
        /// Takes the same filters as the overview list minus top and skip, so the KPIs are
        /// requested for one filter set without paging.
        /// </summary>
        Task<ZahlungseingangUebersichtKpi> GetZahlungseingaengeUebersichtKpiAsync(DateTime? von = null, DateTime? bis = null, int? bankverbindungId = null, Guid? userId = null, string? suchtext = null, string? quelle = null);

        // Bankverbindung
        Task<IReadOnlyList<BelegModel>> GetBelegeByBankverbindungAsync(int bankverbindungId);
        /// <summary>
        /// The date range is optional at both ends, while the receipt query for a bank connection
        /// takes only the id.
        /// </summary>
        Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungenByBankverbindungAsync(int bankverbindungId, DateTime? von = null, DateTime? bis = null);
        Task<BankkontoUebersichtKpi> GetBankverbindungKpisAsync(int bankverbindungId);
    }
}
