using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Zugriff auf die Forderungsanalyse-Tabellen. Eigenes Interface, nicht das
    /// große Repository-Interface erweitern; Fakes müssen es nicht nachziehen.
    /// </summary>
    public interface IForderungsanalyseRepository
    {
        /// <summary>
        /// Ob die Forderungsanalyse-Tabellen vorhanden sind. Fehlen sie,
        /// antwortet die Schicht mit 'false' statt mit einem Fehler.
        /// </summary>
        Task<bool> IstBereitAsync(CancellationToken ct = default);

        /// <summary>
        /// Legt eine Sitzung an und antwortet mit dem gespeicherten Stand oder
        /// dem Grund der Zurückweisung.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungsSitzung>> LegeSitzungAnAsync(ForderungsSitzung neu, CancellationToken ct = default);

        /// <summary>Eine Sitzung; nicht vorhanden → null.</summary>
        Task<ForderungsSitzung?> SitzungAsync(long id, CancellationToken ct = default);

        /// <summary>
        /// Sitzungen jüngste zuerst, höchstens die angegebene Zahl — der Anzeige-
        /// deckel ist ein Wert des Aufrufers, nicht der Schicht.
        /// </summary>
        Task<IReadOnlyList<ForderungsSitzung>> SitzungenAsync(int hoechstens, CancellationToken ct = default);

        /// <summary>
        /// Schreibt den Kopf einer Sitzung unter Versionsprüfung gegen
        /// <paramref name="erwarteteVersion"/>.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungsSitzung>> SchreibeSitzungAsync(ForderungsSitzung neu, int erwarteteVersion, CancellationToken ct = default);

        /// <summary>Alle Fälle einer Sitzung in ihrer Reihenfolge.</summary>
        Task<IReadOnlyList<ForderungsFall>> FaelleAsync(long sitzungId, CancellationToken ct = default);

        /// <summary>
        /// Fügt einen Stapel Fälle an und antwortet mit der Zahl der eingefügten Zeilen.
        /// </summary>
        Task<int> LegeFaelleAnAsync(long sitzungId, IReadOnlyList<ForderungsFall> neue, CancellationToken ct = default);

        /// <summary>
        /// Schreibt einen Fall unter Versionsprüfung gegen <paramref name="erwarteteVersion"/>.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungsFall>> SchreibeFallAsync(ForderungsFall neu, int erwarteteVersion, CancellationToken ct = default);

        /// <summary>
        /// Sucht die gespeicherte Extraktion eines Auszugs unter seinem SHA-256-
        /// Schlüssel und der Extraktorversion; nicht vorhanden → null.
        /// </summary>
        Task<ForderungsExtrakt?> ExtraktAsync(string sha256, int extraktorVersion, CancellationToken ct = default);

        /// <summary>
        /// Speichert eine Extraktion.
        /// </summary>
        Task SpeichereExtraktAsync(ForderungsExtrakt eintrag, CancellationToken ct = default);

        /// <summary>
        /// Alle Vermerke, die für die genannten Rechnungs-IDs oder Kunden-IDs gelten.
        /// </summary>
        Task<IReadOnlyList<ForderungVermerk>> VermerkeAsync(IReadOnlyCollection<int> rechnungIds, IReadOnlyCollection<int> kundeIds, CancellationToken ct = default);

        /// <summary>
        /// All three note writes answer with a ForderungsSchreibergebnis. As with sessions, it
        /// carries either the stored state or the reason for rejection, so callers must read the
        /// result rather than assume the note was saved.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungVermerk>> SchlageVermerkVorAsync(ForderungVermerk neu, CancellationToken ct = default);
        /// <summary>
        /// Creates a note. No expected version is passed, so this path does no version check.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungVermerk>> LegeVermerkAnAsync(ForderungVermerk neu, CancellationToken ct = default);
        /// <summary>
        /// Changes an existing note under a version check against erwarteteVersion, the version the
        /// caller last read, as for sessions and cases. A note changed elsewhere in the meantime is
        /// reported through the result and not written.
        /// </summary>
        Task<ForderungsSchreibergebnis<ForderungVermerk>> SchreibeVermerkAsync(ForderungVermerk neu, int erwarteteVersion, CancellationToken ct = default);
    }
}
