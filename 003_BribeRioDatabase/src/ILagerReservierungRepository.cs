using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database;

/// <summary>
/// Zugriff auf die Auftragsreservierungen + ihre HMAC-Links.
/// Reservierung und Prüfvermerk
/// lassen sich nur gemeinsam ändern — daher leben beide hinter derselben Repository-Schnittstelle.
/// </summary>
public interface ILagerReservierungRepository
{
    /// <summary>
    /// Legt die Web-Positionen eines Auftrags als aktive Reservierungen an und verknüpft sie mit der
    /// bereits laufenden HMAC-Prüfkette. Idempotent über (Firma, Beleg, Position, Scan).
    /// </summary>
    Task<ReservierungsAbgleichErgebnis> AbgleichenAsync(ReservierungsAbgleichAuftrag auftrag);

    /// <summary>
    /// Verkauf der Reservierung zum Zahlungseingang: bestätigt sie in die geprüfte JTL-Menge.
    /// Ein Retry bestätigt nichts doppelt.
    /// </summary>
    Task<VerkaufsBuchungsErgebnis> VerkaufBuchenAsync(VerkaufsBuchungsAuftrag auftrag);

    /// <summary>
    /// Reservierung aufheben (Rücktritt / Löschung) — geschützt gegen freie Bestände und die geprüfte JTL-Menge.
    /// </summary>
    Task<ReservierungsAusgleichErgebnis> AusgleichenAsync(ReservierungsAusgleichAuftrag auftrag);

    /// <summary>Alle Reservierungen eines Belegs (für die Web-Detailansicht).</summary>
    Task<IReadOnlyList<AuftragReservierung>> GetFuerBelegAsync(string belegTyp, string belegNummer);

    /// <summary>
    /// Aktive Reservierungen eines Produkts (für die Web-Artikelansicht „Für diesen Artikel reserviert"
    /// und die Verfügbarkeits-Vormerkung). Quelle der Wahrheit bleibt der Server, nicht der Cache.
    /// </summary>
    Task<IReadOnlyList<AuftragReservierung>> GetFuerProduktAsync(int produktId, bool nurAktive = true);

    /// <summary>
    /// Sammelabruf der Zuteilungen, die zu den Reservierungen der angegebenen Produkte gehören.
    /// </summary>
    Task<IReadOnlyList<AuftragReservierungZuteilung>> GetZuteilungenAsync(IReadOnlyCollection<int>? produktIds = null);

    /// <summary>
    /// Auftrags-Reservierungs-Protokoll (nur lesend). Filter optional (alle Parameter weglassen = letzte
    /// <paramref name="limit" /> Eintraege insgesamt des Mandanten).
    /// </summary>
    Task<IReadOnlyList<AuftragReservierungProtokoll>> GetProtokollAsync(
        int? produktId = null,
        string? belegTyp = null,
        string? belegNummer = null,
        int limit = 200);
}
