using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Statistik;
using System.Collections.ObjectModel;

namespace BribeRio.Database;

/// <summary>
/// Document repository. GetDokumenteByIdsAsync and GetRechnungZuBestellungAsync have default bodies
/// built on GetDokumenteAsync; an implementing class may supply its own versions instead.
/// </summary>
public interface IDokumenteRepository
{
    #region Load Dokumente
    public Task<ObservableCollection<Dokument>> GetDokumenteAsync();
    Task<List<Dokument>> GetKundenExportDokumenteAsync();
    Task<List<Dokument>> GetProduktExportVerkaeufeAsync();
    public Task<Dokument> AddDokumentAsync(Dokument dokument);
    public Task<bool> UpdateDokumentAsync(Dokument dokument);
    public Task<Dokument> UpdateDokument1Async(Dokument dokument);
    public Task<bool> DeleteDokumentAsync(Dokument dokument);

    /// <summary>
    /// Liefert ein Dokument mit der gegebenen Id oder <c>null</c>, falls es
    /// nicht existiert. Im Gegensatz zu <see cref="GetDokumenteAsync"/> lädt
    /// diese Methode nur den einen Datensatz – wichtig für Aufrufer, die per
    /// Id gezielt einen einzelnen Dokument-Eintrag brauchen.
    /// </summary>
    public Task<Dokument> GetDokumentByIdAsync(int id);

    /// <summary>
    /// Liefert kleine Lookup-Sicht (Nr, Typ, Datum) zu mehreren Dokument-Ids in
    /// einem batched Query. Ids, die nicht existieren, fehlen in der Map.
    /// </summary>
    public Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(IReadOnlyCollection<int> ids);

    public Task<Dokument> GetLastDokumentNr(DokumentArt dokumentArt, int? maxNrExklusiv = null);
    public Task<bool> DokumentExistsAlready(DokumentArt dokumentArt, int dokumentNr);

    /// <summary>
    /// Sucht ähnliche Dokumente zur Duplikat-Prüfung.
    /// </summary>
    public Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp,
        DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0);

    public Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync();

    public Task<int> GetDokumentenCountAsync();
    public Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize);

    /// <summary>
    /// Lädt Dokumente über einen Datumsbereich.
    /// </summary>
    public Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis);

    /// <summary>
    /// Lädt alle bezahlten Dokumente mit Zahlungsdatum im Zeitraum.
    /// </summary>
    public Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis);

    /// <summary>
    /// Lädt Dokumente für einen bestimmten Kunden (für CRM-Ansicht).
    /// </summary>
    public Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId);

    /// <summary>
    /// The default body loads every document and filters in memory, so its cost grows with the
    /// total number of documents, not with the number of ids. Result order follows
    /// GetDokumenteAsync, not the order of ids.
    /// </summary>
    public async Task<List<Dokument>> GetDokumenteByIdsAsync(IReadOnlyCollection<int> ids)
    {
        // Null or empty input returns a fresh empty list without loading anything.
        if (ids == null || ids.Count == 0)
            return new List<Dokument>();

        // The set removes duplicate ids: passing {5, 5, 7} yields at most two documents. Ids with
        // no matching document are simply absent from the result.
        var gesucht = new HashSet<int>(ids);
        var alle = await GetDokumenteAsync();
        // Null entries in the loaded collection are skipped instead of throwing on d.ID.
        return alle.Where(d => d != null && gesucht.Contains(d.ID)).ToList();
    }

    public Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr);

    public Task<Dokument> GetRechnungByNrAsync(int nr);
    public Task<Dokument> FindByNrAsync(int firma_id, int nr);
    public Task<Dokument> FindByIdAsync(int firma_id, int id);
    public Task<Dokument> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr);

    public Task UpdateEmailAbgeschicktAsync(int iD, bool status);
    public Task<List<DokumentPositionSnapshot>> GetDokumentPositionenByDokumentIdAsync(int iD);
    public Task<List<ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(int produktId, string artikelNr, DateTime von, DateTime bis, int max);

    public Task<ZahlungseingangModel> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung);
    public Task<ZahlungseingangModel> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung);
    public Task DeleteDokumentZahlungseingangAsync(int id);
    public Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId);
    public Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId);
    public Task<ZahlungseingangModel> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey);
    public Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(List<int> dokumentIds);
    public Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(List<int> dokumentIds);
    public Task<Dictionary<int, List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(List<int> dokumentIds);

    public Task UpdateTrackingNummerAsync(int dokumentId, string trackingNummer);
    public Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus);

    public async Task<Dokument> GetRechnungZuBestellungAsync(int ebayBestellungId, string bestellNr)
    {
        // Returns null only when neither key is usable. For example, (0, " ") gives null, while
        // (0, "123") or (42, null) still loads and searches.
        if (ebayBestellungId <= 0 && string.IsNullOrWhiteSpace(bestellNr))
            return null;

        var alle = await GetDokumenteAsync();
        // Waehle decides which document counts as the invoice and how the two keys are weighed;
        // this method only supplies the full list.
        return BribeRio.SharedModels.Dokumente.RechnungZurBestellung.Waehle(alle, ebayBestellungId, bestellNr);
    }
    #endregion
}
