using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System.Collections.ObjectModel;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Licensing;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.Dokumente;

namespace BribeRio.Database
{
    public interface IDokumenteRepository : IVersandDokumentZugriff
    {
        #region Methods

        // Dokumente - CRUD Operations
        Task<ObservableCollection<Dokument>> GetDokumenteAsync();
        Task<List<Dokument>> GetKundenExportDokumenteAsync();
        Task<List<Dokument>> GetProduktExportVerkaeufeAsync();
        Task<Dokument> AddDokumentAsync(Dokument dokument);
        Task<bool> UpdateDokumentAsync(Dokument dokument);
        Task<Dokument> UpdateDokument1Async(Dokument dokument);

        /// <summary>
        /// Markiert ein Dokument als storniert und setzt seinen Status. Der aktuelle Stand wird geladen,
        /// nur Storno-Flag und Status werden geändert und der Beleg anschließend gespeichert.
        /// </summary>
        public async Task<bool> MarkiereStorniertAsync(int dokumentId, string dokumentStatus)
        {
            if (dokumentId <= 0)
                return false;

            // Reloads the current state so that only the storno flag and status change and other
            // stored fields stay as they are.
            var dokument = await GetDokumentByIdAsync(dokumentId);
            if (dokument == null)
                return false;

            dokument.Storniert = true;
            dokument.DokumentStatus = dokumentStatus;
            // Success means only that UpdateDokument1Async returned a document; a null result
            // gives false.
            return await UpdateDokument1Async(dokument) != null;
        }
        Task<bool> DeleteDokumentAsync(Dokument dokument);
        Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(IReadOnlyCollection<int> ids);
        Task<Dokument> GetLastDokumentNr(DokumentArt dokumentArt, int? maxNrExklusiv = null);

        /// <summary>
        /// Aktualisiert einen Belegentwurf — nur wenn der gespeicherte Beleg ein Entwurf
        /// derselben Belegart wie das übergebene Dokument ist.
        /// Null = ungültige ID/Belegart oder kein Entwurf dieser Belegart (Sicherheitsnetz).
        /// </summary>
        public async Task<Dokument> AktualisiereBelegentwurfAsync(Dokument dokument)
        {
            // Rejects a missing object, a non-positive ID or a type without a Belegart before
            // anything is loaded.
            if (dokument == null || dokument.ID <= 0 || !BelegentwurfRegel.Belegart(dokument.DokumentTyp).HasValue)
                return null;

            var gespeichert = await GetDokumentByIdAsync(dokument.ID);
            // The stored document must still be a draft and have the same Belegart as the incoming
            // one, so a draft can never overwrite a finished document or change its type.
            if (!BelegentwurfRegel.Ist(gespeichert)
                || BelegentwurfRegel.Belegart(gespeichert.DokumentTyp) != BelegentwurfRegel.Belegart(dokument.DokumentTyp))
                return null;

            // Saves the caller's object as given, so every field it carries replaces the stored
            // values, not only the draft fields.
            return await UpdateDokument1Async(dokument);
        }

        /// <summary>
        /// Löscht einen Belegentwurf. true = gelöscht ODER ohnehin weg (unbekannte ID);
        /// false = ungültige ID/Belegart, oder existiert noch, ist aber kein Entwurf (Sicherheitsnetz).
        /// </summary>
        public async Task<bool> LoescheBelegentwurfAsync(int id, string dokumentTyp)
        {
            if (id <= 0 || !BelegentwurfRegel.Belegart(dokumentTyp).HasValue)
                return false;

            var dokument = await GetDokumentByIdAsync(id);
            // An unknown ID counts as success, so deleting the same draft twice returns true both
            // times.
            if (dokument == null)
                return true;

            // A stored document that is not a draft is never deleted, even if the caller passed a
            // draft type.
            if (!BelegentwurfRegel.Ist(dokument))
                return false;

            return await DeleteDokumentAsync(dokument);
        }

        /// <summary>
        /// Die Eltern-RE/ER zum Abruf einer eBay-Bestellung, gesucht über die Bestellungs-ID oder die Bestellnummer.
        /// Null = kein Eltern-Beleg, oder weder ID noch Bestellnummer angegeben.
        /// </summary>
        public async Task<Dokument> GetRechnungZuBestellungAsync(int ebayBestellungId, string bestellNr)
        {
            // Either key is enough. Only when both are missing is null returned, without loading
            // anything.
            if (ebayBestellungId <= 0 && string.IsNullOrWhiteSpace(bestellNr))
                return null;

            // Loads every document and lets RechnungZurBestellung.Waehle pick the match in memory.
            var dokumente = await GetDokumenteAsync();
            return RechnungZurBestellung.Waehle(dokumente, ebayBestellungId, bestellNr);
        }
        Task<Dokument> GetRechnungByNrAsync(int nr);
        Task<bool> DokumentExistsAlready(DokumentArt dokumentArt, int dokumentNr);
        Task<bool> DokumentExistsExaktAsync(DokumentArt dokumentArt, int dokumentNr);
        Task<int> GetHoechsteVergebeneNrAsync(DokumentArt dokumentArt);
        Task<int> GetHoechsteNrExaktAsync(DokumentArt dokumentArt);
        Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp, DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0);

        Task UpdateEmailAbgeschicktAsync(int iD, bool status);

        // Lookup-Methoden für Import (ID-basiert bevorzugt vor TYP+Nr)
        Task<Dokument?> FindByNrAsync(int firma_id, int nr);
        Task<Dokument?> FindByIdAsync(int firma_id, int id);
        Task<Dokument?> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr);
        
        // Statistische Methoden
        Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync();
        Task<int> GetDokumentenCountAsync();
        Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize);
        
        // Filterung nach Zeitraum und Produkt
        Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis);
        Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis);
        Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId);
        public async Task<List<Dokument>> GetDokumenteByIdsAsync(IReadOnlyCollection<int> ids)
        {
            // A null or empty list returns an empty result without loading documents.
            if (ids == null || ids.Count == 0)
                return new List<Dokument>();

            // The set removes duplicate IDs, so each document is returned once. The result follows
            // the order of GetDokumenteAsync, not the order of ids.
            var gesucht = new HashSet<int>(ids);
            var dokumente = await GetDokumenteAsync();
            return dokumente.Where(d => d != null && gesucht.Contains(d.ID)).ToList();
        }
        Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr);

        Task<List<DokumentPositionSnapshot>> GetDokumentPositionenByDokumentIdAsync(int iD);
        Task<List<ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(int produktId, string artikelNr, DateTime von, DateTime bis, int max);

        // F08-05 Kontingent/Nachweis: Belegzahl innerhalb [von, bis) — Filterung client-seitig auf
        // geladenen Dokument-Daten (keine Änderung an GetDokumenteAsync/Repo-spezifischer Lademethode).
        public async Task<int> ZaehleKontingentBelegeAsync(DateTime von, DateTime bis)
        {
            var dokumente = await GetDokumenteAsync();
            // Counts the half-open range: a document dated exactly at von counts, one dated
            // exactly at bis does not. Null entries and documents without a positive number are
            // skipped, and only types accepted by BelegKontingent.Zaehlt count. All documents are
            // loaded and filtered in memory.
            return dokumente.Count(d => d != null && d.Nr > 0 && BelegKontingent.Zaehlt(d.DokumentTyp) && d.Datum >= von && d.Datum < bis);
        }

        // Zahlungseingänge - CRUD Operations
        Task<ZahlungseingangModel> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung);
        Task<ZahlungseingangModel> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung);
        Task DeleteDokumentZahlungseingangAsync(int id);
        Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId);
        Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId);
        Task<ZahlungseingangModel?> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey);
        Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungseingaengeZuBankUmsatzAsync(int bankTransaktionId);
        Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(List<int> dokumentIds);
        Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(List<int> dokumentIds);

        /// <summary>
        /// Volle Zahlungseingang-Zeilen je Beleg (ein Batch-Aufruf für N Belege, statt N×
        /// <see cref="GetDokumentZahlungseingaengeByDokumentIdAsync"/>); fehlende Belege ⇒ leere Liste.
        /// </summary>
        Task<Dictionary<int, List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(List<int> dokumentIds);

        /// <summary>Nicht stornierte Zahlungseingänge eines Zeitraums für Belegarten (BZE-Wiederversand-Sondierung).</summary>
        Task<List<ZahlungseingangModel>> GetZahlungseingaengeZuBelegartImZeitraumAsync(string dokumentTyp, DateTime von, DateTime bisExklusiv);
        #endregion
    }
}
