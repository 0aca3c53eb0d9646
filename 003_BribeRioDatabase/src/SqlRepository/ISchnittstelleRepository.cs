using BribeRio.SharedModels.Schnittstelle;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Zugriff auf die Schnittstellen-Tabellen. Eigenes Interface, nach dem Massmail-
    /// Muster.
    /// </summary>
    public interface ISchnittstelleRepository
    {
        // ---------------------------------------------------------- Verwaltung

        Task<SchnittstelleSchnappschuss> SchnappschussAsync(CancellationToken ct = default);
        /// <summary>
        /// The administration methods pair every access or database id with firmaId, so each call
        /// names the firm as well as the row.
        /// </summary>
        Task<IReadOnlyList<SchnittstelleZugang>> ZugaengeAsync(int firmaId, CancellationToken ct = default);

        /// <summary>Legt einen Zugang an.</summary>
        Task<SchnittstelleZugang> ZugangAnlegenAsync(SchnittstelleZugang zugang, CancellationToken ct = default);

        /// <summary>Schaltet einen Zugang an oder aus. 'false', wenn er nicht existiert.</summary>
        Task<bool> ZugangAktivSetzenAsync(int firmaId, long zugangId, bool aktiv, CancellationToken ct = default);

        /// <summary>Ersetzt den Schlüssel eines Zugangs. 'false' bei veränderter Zeile.</summary>
        Task<bool> SchluesselErsetzenAsync(int firmaId, long zugangId, string alterHash, string neuerHash, string neuesEnde, CancellationToken ct = default);

        /// <summary>Löscht einen Zugang samt seinen Freigaben. 'false', wenn er nicht existiert.</summary>
        Task<bool> ZugangLoeschenAsync(int firmaId, long zugangId, CancellationToken ct = default);

        /// <summary>
        /// The databases of one firm. Their write permission and lock are changed through
        /// DatenbankAendernAsync, which answers false for a changed row.
        /// </summary>
        Task<IReadOnlyList<SchnittstelleDatenbank>> DatenbankenAsync(int firmaId, CancellationToken ct = default);

        /// <summary>Ändert die Schreiberlaubnis und die Sperre einer Datenbank. 'false' bei veränderter Zeile.</summary>
        Task<bool> DatenbankAendernAsync(int firmaId, long datenbankId, bool beschreibbar, bool gesperrt, CancellationToken ct = default);

        /// <summary>
        /// The grants of one access, again scoped by the firm.
        /// </summary>
        Task<IReadOnlyList<SchnittstelleFreigabe>> FreigabenAsync(int firmaId, long zugangId, CancellationToken ct = default);
        /// <summary>
        /// Takes the grants of one access as a whole list in a single call, not one call per grant.
        /// </summary>
        Task FreigabenSetzenAsync(int firmaId, long zugangId, IReadOnlyList<SchnittstelleFreigabe> freigaben, CancellationToken ct = default);

        // ------------------------------------------------------- Dienstmuster (Zählerzeile)

        /// <summary>Der gelesene Gleichlaufzähler; nicht vorhanden → 0.</summary>
        Task<long> StandAsync(CancellationToken ct = default);

        /// <summary>Hebt den Gleichlaufzähler um eins an und antwortet mit dem neuen Stand.</summary>
        Task<long> ErhoeheStandAsync(CancellationToken ct = default);

        /// <summary>
        /// Not to be confused with StandAsync. That one returns only the sync counter as a long,
        /// with 0 when none exists; this one returns a SchnittstelleDienstStand.
        /// </summary>
        Task<SchnittstelleDienstStand> DienstStandAsync(CancellationToken ct = default);

        // --------------------------------------------------------- Statistik (je Zugang)

        Task<IReadOnlyList<SchnittstelleZugangStatistik>> StatistikAsync(int firmaId, DateTime heuteUtc, CancellationToken ct = default);

        /// <summary>Schreibt den letzten Gebrauch eines Zugangs fort.</summary>
        Task ZuletztBenutztAsync(long zugangId, DateTime zeitUtc, CancellationToken ct = default);

        /// <summary>
        /// Schreibt den Zustand der Lizenzprüfung.
        /// </summary>
        Task LizenzZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default);

        /// <summary>
        /// Der Dienst meldet sich mit Adresse, Fassung und Fingerabdruck seiner Lizenz.
        /// </summary>
        Task DienstMeldenAsync(string adresse, string fassung, string fingerabdruck, DateTime zeitUtc, CancellationToken ct = default);

        /// <summary>
        /// Schreibt den Zustand der Aktualisierungsprüfung.
        /// </summary>
        Task UpdateZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default);

        // --------------------------------------------------------- Datenbanken (Abgleich)

        /// <summary>
        /// Ersetzt die Datenbankzuordnung.
        /// </summary>
        Task DatenbankenSetzenAsync(IReadOnlyList<SchnittstelleDatenbankZuordnung> liste, CancellationToken ct = default);

        /// <summary>
        /// Sichert den Verwaltungsschlüssel: gibt es noch keinen, wird der übergebene angelegt;
        /// antwortet mit dem stehenden Schlüssel.
        /// </summary>
        Task<string> VerwaltungsschluesselSicherstellenAsync(string neuerSchluessel, CancellationToken ct = default);
    }
}
