/*
 * Implements IBankabgleichDaten as a thin adapter that forwards each call to a repository of the
 * injected IBribeRioDatabase. Besides that database reference it holds no state and caches
 * nothing. Every read and write goes straight to the repository, and the results come back
 * unchanged. Members written as async with await let the repository result be returned as the
 * declared list type, since Task<T> is not covariant. The extension method AlsBankabgleichDaten at
 * the end builds a new instance from a database.
 */
using BribeRio.Services.Banking;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Bankabgleich-Daten aus der Datenbank: die Umsätze, Konten, Belege und Buchungen,
/// die der Abgleich braucht. Nur Zugriffe über <see cref="IBribeRioDatabase"/> —
/// die Ziel-Datenbank liefert der Aufrufer.
/// </summary>
public sealed class BankabgleichDatenAusDatenbank : IBankabgleichDaten
{
    /// <summary>
    /// Assigned once in the constructor and never null afterwards.
    /// </summary>
    private readonly IBribeRioDatabase _db;

    /// <summary>
    /// The null check up front lets every member dereference _db without further checks.
    /// </summary>
    public BankabgleichDatenAusDatenbank(IBribeRioDatabase db)
        => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>
    /// Gives callers the same database instance this adapter reads from and writes to.
    /// </summary>
    public IBribeRioDatabase Datenbank => _db;

    /// <summary>
    /// Yields 0 when no company model is loaded on the database.
    /// </summary>
    public int AktuelleFirmaId => _db.FirmenModel?.Id ?? 0;

    /// <summary>
    /// Re-evaluated on every access; the result is not stored.
    /// </summary>
    public IDokumentZahlungsAtomik ZahlungsAtomik => DokumentZahlungsAtomikWahl.Fuer(_db);

    // ── Bankumsätze ─────────────────────────────────────────────────────

    public Task<BankTransaktionModel> BankUmsatzAsync(int transaktionId)
        => _db.Bankabstimmung.GetTransaktionAsync(transaktionId);

    /// <summary>
    /// The range is passed on unchanged, so whether the bounds are inclusive is decided by the
    /// repository.
    /// </summary>
    public Task<IReadOnlyList<BankTransaktionModel>> BankUmsaetzeImZeitraumAsync(DateTime von, DateTime bis)
        => _db.Bankabstimmung.GetTransaktionenImZeitraumAsync(von, bis);

    /// <summary>
    /// Awaiting converts the repository result to the interface's read-only list type.
    /// </summary>
    public async Task<IReadOnlyList<BankAbstimmungModel>> KontoauszuegeAsync()
        => await _db.Bankabstimmung.GetAbstimmungenAsync();

    /// <summary>
    /// The result is a list, so more than one bank transaction can carry the same receipt.
    /// </summary>
    public Task<IReadOnlyList<int>> BankUmsatzIdsMitBelegAsync(int belegId)
        => _db.Bankabstimmung.GetTransaktionIdsMitBelegAsync(belegId);

    /// <summary>
    /// This unconditional variant reports nothing back, unlike the WennOffen method below, which
    /// returns the repository's bool.
    /// </summary>
    public Task BankUmsatzAbgleichenAsync(int transaktionId, int belegId)
        => _db.Bankabstimmung.AbgleichenAsync(transaktionId, belegId);

    /// <summary>
    /// Passes on the repository's bool, so the caller learns whether the match was actually made.
    /// </summary>
    public Task<bool> BankUmsatzAbgleichenWennOffenAsync(int transaktionId, int belegId)
        => _db.Bankabstimmung.AbgleichenWennOffenAsync(transaktionId, belegId);

    /// <summary>
    /// Like the method above, but closes the transaction without any receipt.
    /// </summary>
    public Task<bool> BankUmsatzOhneBelegWennOffenAsync(int transaktionId)
        => _db.Bankabstimmung.AbgleichenOhneBelegWennOffenAsync(transaktionId);

    /// <summary>
    /// Removes the match for this transaction, which undoes either of the matching calls above.
    /// </summary>
    public Task BankUmsatzAbgleichLoesenAsync(int transaktionId)
        => _db.Bankabstimmung.LoescheAbgleichAsync(transaktionId);

    /// <summary>
    /// Unconditional counterpart to BankUmsatzOhneBelegWennOffenAsync and returns no result.
    /// </summary>
    public Task BankUmsatzOhneBelegErledigenAsync(int transaktionId)
        => _db.Bankabstimmung.ErledigenOhneBelegAsync(transaktionId);

    // ── Firmenkonten ────────────────────────────────────────────────────

    public async Task<IReadOnlyList<FirmaBankverbindung>> FirmenBankverbindungenAsync()
        => await _db.FirmaBankverbindungen.GetAllAsync();

    // ── Eingangsbuch: Belege ────────────────────────────────────────────

    public Task<BelegModel?> EingangsbelegAsync(int id)
        => _db.RechnungeingangsBuch.GetBelegByIdAsync(id);

    /// <summary>
    /// Looks the receipt up through its document id instead of its own id and may return null.
    /// </summary>
    public Task<BelegModel?> EingangsbelegZuDokumentAsync(int dokumentId)
        => _db.RechnungeingangsBuch.GetBelegByDokumentIdAsync(dokumentId);

    /// <summary>
    /// Returns the repository's possibly null result rather than the argument that was passed in.
    /// </summary>
    public Task<BelegModel?> EingangsbelegSpeichernAsync(BelegModel beleg)
        => _db.RechnungeingangsBuch.UpdateBelegAsync(beleg);

    /// <summary>
    /// The eingangbuchId parameter is passed on as the receipt id.
    /// </summary>
    public async Task<IReadOnlyList<ZahlungseingangModel>> EingangsbelegZahlungenAsync(int eingangbuchId)
        => await _db.RechnungeingangsBuch.GetZahlungseingaengeByBelegIdAsync(eingangbuchId);

    public Task<ZahlungseingangModel> EingangsbelegZahlungAnlegenAsync(ZahlungseingangModel zahlung)
        => _db.RechnungeingangsBuch.AddZahlungseingangAsync(zahlung);

    public Task EingangsbelegZahlungLoeschenAsync(int id)
        => _db.RechnungeingangsBuch.DeleteZahlungseingangAsync(id);

    // ── Eingangsbuch: Zahlungen für den Abgleich ────────────────────────

    public Task<IReadOnlyList<ZahlungFuerAbgleich>> ZahlungenFuerAbgleichAsync(DateTime von, DateTime bis)
        => _db.RechnungeingangsBuch.GetZahlungenFuerAbgleichAsync(von, bis);

    // ── Ausgangsbelege ──────────────────────────────────────────────────

    public Task<Dokument?> AusgangsbelegAsync(int id)
        => _db.Dokumente.GetDokumentByIdAsync(id);

    /// <summary>
    /// Awaited for the same list conversion as the other async members.
    /// </summary>
    public async Task<IReadOnlyList<Dokument>> AusgangsbelegeImZeitraumAsync(DateTime von, DateTime bis)
        => await _db.Dokumente.GetDokumenteByDatumRangeAsync(von, bis);

    // ── Zahlungseingänge ────────────────────────────────────────────────

    public Task<IReadOnlyList<ZahlungseingangModel>> ZahlungenZuBankUmsatzAsync(int bankTransaktionId)
        => _db.Dokumente.GetZahlungseingaengeZuBankUmsatzAsync(bankTransaktionId);

    /// <summary>
    /// Returns a dictionary keyed by document id, so all payments for many documents come from one
    /// call.
    /// </summary>
    public Task<Dictionary<int, List<ZahlungseingangModel>>> ZahlungenZuDokumentenAsync(List<int> dokumentIds)
        => _db.Dokumente.GetZahlungseingaengeZuDokumentenAsync(dokumentIds);

    // ── Kunden ──────────────────────────────────────────────────────────

    public Task<IReadOnlyList<Kunde>> KundenAsync(IReadOnlyCollection<int> ids)
        => _db.Kunden.GetKundenByIdsAsync(ids);

    // ── Nummernkreise ───────────────────────────────────────────────────

    public async Task<IReadOnlyList<Nummernkreis>> NummernkreiseAsync()
        => await _db.Nummernkreise.GetNummernkreiseAsync();

    // ── eBay-Herkunft von Belegen ───────────────────────────────────────

    public async Task<IReadOnlyList<eBayOrder>> EbayBestellungenAsync()
        => await _db.EbayImport.GetEbayImportOrdersAsync();

    // ── Mahnungen ───────────────────────────────────────────────────────

    public async Task<IReadOnlyList<MahnungModel>> MahnungenAsync()
        => await _db.Mahnwesen.GetMahnungenAsync();

    /// <summary>
    /// Sets the status of a dunning notice by its id and returns no result.
    /// </summary>
    public Task MahnungStatusSetzenAsync(int id, MahnStatus status)
        => _db.Mahnwesen.SetzeStatusAsync(id, status);

    // ── Firma & Einstellungen ───────────────────────────────────────────

    public Task<Firma_EinstellungenModel?> FirmenEinstellungenAsync(long firmaId)
        => _db.Einstellungen.GetEinstellungenAsync(firmaId);

    // ── Protokoll ───────────────────────────────────────────────────────

    public Task<LoggerModel> ProtokollSchreibenAsync(LoggerModel eintrag)
        => (_db.Logger ?? throw new InvalidOperationException("Kein Protokoll verfuegbar."))
            .AddLogAsync(eintrag);

    /// <summary>
    /// Because this method is async, a missing Logger shows up as a faulted Task, whereas the write
    /// method above throws as soon as it is called.
    /// </summary>
    public async Task<IReadOnlyList<LoggerModel>> ProtokollLesenAsync(string modul, int objektId)
        => await (_db.Logger ?? throw new InvalidOperationException("Kein Protokoll verfuegbar."))
            .GetLogsAsync(modul, objektId);
}

/// <summary>Erzeugt den Bankabgleich-Datenzugriff aus einer laufenden Datenbank.</summary>
public static class BankabgleichDatenErweiterung
{
    /// <summary>
    /// Each call creates a new adapter, and a null database raises ArgumentNullException from the
    /// constructor.
    /// </summary>
    public static IBankabgleichDaten AlsBankabgleichDaten(this IBribeRioDatabase db)
        => new BankabgleichDatenAusDatenbank(db);
}
