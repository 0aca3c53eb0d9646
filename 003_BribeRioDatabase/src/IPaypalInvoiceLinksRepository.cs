using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Repository für die PayPal-Rechnungs-Links. Eindeutig pro Rechnung + PayPal-Konto.
/// Eine Rechnung kann mehrere Links haben — einen pro PayPal-Konto.
/// </summary>
public interface IPaypalInvoiceLinksRepository
{
    // ── Abrufen ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Ruft den Link einer bestimmten Rechnung aus einem bestimmten PayPal-Konto ab.
    /// Liefert null wenn kein Eintrag besteht.
    /// </summary>
    Task<PaypalInvoiceLinkModel?> GetLinkAsync(string rechnungNr, int paypalKontoId);

    // ── Hinzufügen / Aktualisieren ────────────────────────────────────────────

    /// <summary>
    /// Fügt einen neuen Link ein oder aktualisiert einen vorhandenen.
    /// </summary>
    Task<PaypalInvoiceLinkModel?> UpsertLinkAsync(PaypalInvoiceLinkModel model);

    // ── Bereinigung ─────────────────────────────────────────────────────────

    /// <summary>Entfernt den Link einer Rechnung aus einem bestimmten PayPal-Konto.</summary>
    Task DeleteLinkAsync(string rechnungNr, int paypalKontoId);

    /// <summary>
    /// Entfernt <em>alle</em> Links einer Rechnung — über alle PayPal-Konten hinweg.
    /// </summary>
    Task DeleteAllForRechnungAsync(string rechnungNr);
}
