/*
 * Supplies the OSS capture with partial invoices: payments on down-payment invoices in a period
 * whose end is exclusive, payments grouped by document id, one document, and the process behind a
 * partial invoice.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Woher die OSS-Erfassung Abschlags- und Schlussrechnungen mit ihren Zahlungen liest.
/// </summary>
public interface IOssTeilrechnungsQuelle
{
    Task<IReadOnlyList<ZahlungseingangModel>> AbschlagsZahlungenImZeitraumAsync(DateTime von, DateTime bisExklusiv, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, List<ZahlungseingangModel>>> ZahlungenAsync(IReadOnlyCollection<int> dokumentIds, CancellationToken ct = default);
    Task<Dokument> BelegAsync(int dokumentId, CancellationToken ct = default);
    Task<OssTeilrechnungsVorgang> VorgangAsync(Dokument teilrechnung, CancellationToken ct = default);
}
