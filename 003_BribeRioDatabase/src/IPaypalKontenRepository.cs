using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Repository für die PayPal-Konten-Registrierung.
/// </summary>
public interface IPaypalKontenRepository
{
    // ── Abrufen ─────────────────────────────────────────────────────────────

    /// <summary>Ruft alle PayPal-Konten des aktuellen Mandanten ab.</summary>
    Task<ObservableCollection<PaypalKontoModel>> GetKontenAsync();

    // ── Hinzufügen / Aktualisieren ────────────────────────────────────────────

    /// <summary>Fügt das neue PayPal-Konto ein und liefert die persistierte Instanz.</summary>
    Task<PaypalKontoModel?> AddKontoAsync(PaypalKontoModel model);

    /// <summary>
    /// Aktualisiert ein bestehendes PayPal-Konto.
    /// </summary>
    Task<PaypalKontoModel?> UpdateKontoAsync(PaypalKontoModel model);

    // ── Bereinigung ─────────────────────────────────────────────────────────

    /// <summary>Entfernt ein PayPal-Konto per ID.</summary>
    Task DeleteKontoAsync(int id);
}
