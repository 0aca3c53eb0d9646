using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Tax.Euer;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Lesezugriff auf den Zahlungs-Ledger für die EÜR-Auswertung.
    /// </summary>
    public interface IZahlungsledgerRepository
    {
        /// <summary>
        /// Liefert die Ledger-Daten für die EÜR im Zeitraum <paramref name="von"/> bis <paramref name="bis"/>.
        /// </summary>
        Task<EuerLedgerDaten> GetEuerDatenAsync(DateTime von, DateTime bis);

        /// <summary>
        /// Liefert die Umsatzsteuer-Status-Zeiträume.
        /// </summary>
        Task<List<UmsatzsteuerStatusZeitraum>> GetUmsatzsteuerStatusAsync();

        /// <summary>
        /// Liefert die Wirtschaftsjahr-Zeiträume.
        /// </summary>
        Task<List<WirtschaftsjahrZeitraum>> GetWirtschaftsjahrAsync();
    }

    /// <summary>
    /// Schreibzugriff auf den <b>TALDETO-ZAHLUNGSEINGANG-LEDGER</b> — die Spiegelung der
    /// <c>zahlungseingang</c>-/<c>zahlungspositionen</c>-/<c>zahlungseingang_steuer</c>-
    /// Schreibzugriffe.
    /// </summary>
    public interface IZahlungsledgerSchreiber
    {
        // ── Spiegelung (je Schreibzugriff der Quelltabelle) ───────

        /// <summary>
        /// Spiegelt das Anlegen eines Zahlungseinganges in die Ledger-Tabellen.
        /// </summary>
        Task SpiegleAnlageAsync(
            ZahlungseingangModel alt,
            CancellationToken ct = default);

        /// <summary>
        /// Spiegelt die Änderung eines Zahlungseinganges in die Ledger-Tabellen.
        /// </summary>
        Task SpiegleAenderungAsync(
            ZahlungseingangModel alt,
            CancellationToken ct = default);

        /// <summary>
        /// Spiegelt die Löschung eines Zahlungseinganges in die Ledger-Tabellen.
        /// </summary>
        Task SpiegleLoeschungAsync(
            int altZahlungId,
            CancellationToken ct = default);

        /// <summary>
        /// Nachlauf für Eingänge, deren Spiegelung fehlgeschlagen ist.
        /// </summary>
        /// <returns>Anzahl bearbeiteter Eingänge.</returns>
        Task<int> NachlaufAsync(CancellationToken ct = default);
    }
}
