/*
 * Stands in for the interface repository while no database is connected. Each interface member
 * returns a task that is already faulted with SchnittstelleNichtVerfuegbarException, built by the
 * shared helper Nie. No argument is read, including the cancellation token, and no state is kept,
 * so the order of calls does not matter. The private constructor leaves the static Instanz as the
 * single object that callers pass around.
 */
using BribeRio.SharedModels.Schnittstelle;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Die sichere Vorgabe, solange keine Datenbank verbunden ist.
/// Sie antwortet auf jede Frage <b>verneinend</b>, nie mit einer leeren Liste: ein Zugang gilt nur als
/// gültig, wenn die Datenbank ihn bejaht.
/// </summary>
public sealed class SchnittstelleNichtVerfuegbar : ISchnittstelleRepository
{
    /// <summary>
    /// Private, so Instanz below stays the only object of this class.
    /// </summary>
    private SchnittstelleNichtVerfuegbar() { }

    /// <summary>
    /// Returns a faulted task rather than throwing, so the exception surfaces where the caller
    /// awaits, not at the call itself; each call creates a fresh exception.
    /// </summary>
    private static Task<T> Nie<T>()
        => Task.FromException<T>(new SchnittstelleNichtVerfuegbarException());

    // Schlüssel und Kennwörter lesen wie schreiben: alles verneinend.
    public Task<SchnittstelleSchnappschuss> SchnappschussAsync(CancellationToken ct = default) => Nie<SchnittstelleSchnappschuss>();
    /// <summary>
    /// Ids such as firmaId go unchecked, so zero or negative values fault the same way as any
    /// other.
    /// </summary>
    public Task<IReadOnlyList<SchnittstelleZugang>> ZugaengeAsync(int firmaId, CancellationToken ct = default) => Nie<IReadOnlyList<SchnittstelleZugang>>();
    public Task<SchnittstelleZugang> ZugangAnlegenAsync(SchnittstelleZugang zugang, CancellationToken ct = default) => Nie<SchnittstelleZugang>();
    /// <summary>
    /// Bool results never come back as false; the task faults before any value exists.
    /// </summary>
    public Task<bool> ZugangAktivSetzenAsync(int firmaId, long zugangId, bool aktiv, CancellationToken ct = default) => Nie<bool>();
    public Task<bool> SchluesselErsetzenAsync(int firmaId, long zugangId, string alterHash, string neuerHash, string neuesEnde, CancellationToken ct = default) => Nie<bool>();
    public Task<bool> ZugangLoeschenAsync(int firmaId, long zugangId, CancellationToken ct = default) => Nie<bool>();
    public Task<IReadOnlyList<SchnittstelleDatenbank>> DatenbankenAsync(int firmaId, CancellationToken ct = default) => Nie<IReadOnlyList<SchnittstelleDatenbank>>();
    public Task<bool> DatenbankAendernAsync(int firmaId, long datenbankId, bool beschreibbar, bool gesperrt, CancellationToken ct = default) => Nie<bool>();
    public Task<IReadOnlyList<SchnittstelleFreigabe>> FreigabenAsync(int firmaId, long zugangId, CancellationToken ct = default) => Nie<IReadOnlyList<SchnittstelleFreigabe>>();
    /// <summary>
    /// Members returning a plain Task reuse Nie&lt;bool&gt;(), since a faulted Task&lt;bool&gt; is
    /// also a faulted Task.
    /// </summary>
    public Task FreigabenSetzenAsync(int firmaId, long zugangId, IReadOnlyList<SchnittstelleFreigabe> freigaben, CancellationToken ct = default) => Nie<bool>();
    /// <summary>
    /// Never yields a counter, not even 0.
    /// </summary>
    public Task<long> StandAsync(CancellationToken ct = default) => Nie<long>();
    public Task<long> ErhoeheStandAsync(CancellationToken ct = default) => Nie<long>();
    public Task<SchnittstelleDienstStand> DienstStandAsync(CancellationToken ct = default) => Nie<SchnittstelleDienstStand>();
    public Task<IReadOnlyList<SchnittstelleZugangStatistik>> StatistikAsync(int firmaId, DateTime heuteUtc, CancellationToken ct = default) => Nie<IReadOnlyList<SchnittstelleZugangStatistik>>();
    public Task ZuletztBenutztAsync(long zugangId, DateTime zeitUtc, CancellationToken ct = default) => Nie<bool>();
    public Task LizenzZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default) => Nie<bool>();
    public Task DienstMeldenAsync(string adresse, string fassung, string fingerabdruck, DateTime zeitUtc, CancellationToken ct = default) => Nie<bool>();
    public Task UpdateZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default) => Nie<bool>();
    public Task DatenbankenSetzenAsync(IReadOnlyList<SchnittstelleDatenbankZuordnung> liste, CancellationToken ct = default) => Nie<bool>();
    /// <summary>
    /// The supplied key is neither stored nor returned.
    /// </summary>
    public Task<string> VerwaltungsschluesselSicherstellenAsync(string neuerSchluessel, CancellationToken ct = default) => Nie<string>();

    /// <summary>Der einzige, den es gibt.</summary>
    public static SchnittstelleNichtVerfuegbar Instanz { get; } = new();
}
