/*
 * Gathers what the bank reconciliation windows read from and write to the application. This covers
 * bank transactions and statements, incoming receipts and their payments, outgoing documents,
 * customers, number ranges, eBay orders, dunning notices, company settings and the log.
 * AktuelleFirmaId and ZahlungsAtomik are the only members that do not return a Task.
 */
using BribeRio.Database;
using BribeRio.SharedModels;

namespace BribeRio.Services.Banking;

/// <summary>Alles, was die Bankabgleichs-Fenster aus der Anwendung brauchen.</summary>
public interface IBankabgleichDaten
{
  int AktuelleFirmaId { get; }

  IDokumentZahlungsAtomik ZahlungsAtomik { get; }

  Task<BankTransaktionModel?> BankUmsatzAsync(int transaktionId);
  Task<IReadOnlyList<BankTransaktionModel>> BankUmsaetzeImZeitraumAsync(DateTime von, DateTime bis);
  Task<IReadOnlyList<BankAbstimmungModel>> KontoauszuegeAsync();
  Task<IReadOnlyList<int>> BankUmsatzIdsMitBelegAsync(int belegId);

  Task BankUmsatzAbgleichenAsync(int transaktionId, int belegId);
  /// <summary>
  /// Unlike BankUmsatzAbgleichenAsync and BankUmsatzOhneBelegErledigenAsync, the two WennOffen
  /// variants return a bool result.
  /// </summary>
  Task<bool> BankUmsatzAbgleichenWennOffenAsync(int transaktionId, int belegId);
  Task<bool> BankUmsatzOhneBelegWennOffenAsync(int transaktionId);
  Task BankUmsatzAbgleichLoesenAsync(int transaktionId);
  Task BankUmsatzOhneBelegErledigenAsync(int transaktionId);

  Task<IReadOnlyList<FirmaBankverbindung>> FirmenBankverbindungenAsync();
  Task<BelegModel?> EingangsbelegAsync(int id);
  Task<BelegModel?> EingangsbelegZuDokumentAsync(int dokumentId);
  Task<BelegModel> EingangsbelegSpeichernAsync(BelegModel beleg);
  Task<IReadOnlyList<ZahlungseingangModel>> EingangsbelegZahlungenAsync(int eingangbuchId);
  Task<ZahlungseingangModel> EingangsbelegZahlungAnlegenAsync(ZahlungseingangModel zahlung);
  Task EingangsbelegZahlungLoeschenAsync(int id);

  Task<IReadOnlyList<ZahlungFuerAbgleich>> ZahlungenFuerAbgleichAsync(DateTime von, DateTime bis);
  Task<Dokument?> AusgangsbelegAsync(int id);
  Task<IReadOnlyList<Dokument>> AusgangsbelegeImZeitraumAsync(DateTime von, DateTime bis);

  Task<IReadOnlyList<ZahlungseingangModel>> ZahlungenZuBankUmsatzAsync(int bankTransaktionId);
  /// <summary>
  /// Takes a list of document ids and returns the payments grouped in a dictionary keyed by
  /// document id.
  /// </summary>
  Task<Dictionary<int, List<ZahlungseingangModel>>> ZahlungenZuDokumentenAsync(List<int> dokumentIds);

  Task<IReadOnlyList<Kunde>> KundenAsync(IReadOnlyCollection<int> ids);
  Task<IReadOnlyList<Nummernkreis>> NummernkreiseAsync();
  Task<IReadOnlyList<eBayOrder>> EbayBestellungenAsync();

  Task<IReadOnlyList<MahnungModel>> MahnungenAsync();
  Task MahnungStatusSetzenAsync(int id, MahnStatus status);

  Task<Firma_EinstellungenModel?> FirmenEinstellungenAsync(long firmaId);

  Task<LoggerModel> ProtokollSchreibenAsync(LoggerModel eintrag);
  Task<IReadOnlyList<LoggerModel>> ProtokollLesenAsync(string modul, int objektId);
}
