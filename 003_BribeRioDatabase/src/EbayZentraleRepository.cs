using System.Runtime.CompilerServices;

using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>
/// Die Ablage der eBay-Zentrale: das, was alle Arbeitsplätze im Betrieb gemeinsam sehen.
/// Datensätze werden je Bereich unter einem Schlüssel abgelegt.
/// </summary>
public interface IEbayZentraleRepository
{
    /// <summary>
    /// Single removal and cleanup have default bodies that throw NotSupportedException unless
    /// overridden. AngemeldeteFirmaId defaults to null.
    /// </summary>
    Task<bool> IstBereitAsync(CancellationToken ct = default);

    /// <summary>Schreibt die übergebenen Datensätze.</summary>
    Task DatensaetzeSchreibenAsync(IReadOnlyList<EbayDatensatzModel> zeilen, CancellationToken ct = default);

    /// <summary>Entfernt alle Zeilen eines Bereichs, deren Schlüssel nicht in <paramref name="behalten"/> steht.</summary>
    Task DatensaetzeAusduennenAsync(string bereich, IReadOnlyCollection<string> behalten, CancellationToken ct = default);

    /// <summary>Einen Datensatz endgültig entfernen.</summary>
    Task<bool> DatensatzEntfernenAsync(string bereich, string schluessel, CancellationToken ct = default)
        => throw new NotSupportedException("Dieses Repository löscht keine einzelnen Datensätze der eBay-Zentrale.");

    /// <summary>
    /// Aufräumen der Ablage: Zeilen eines Bereichs, die älter als <paramref name="aelterAlsUtc"/> sind,
    /// werden endgültig entfernt. Liefert die Anzahl der entfernten Zeilen.
    /// </summary>
    Task<int> DatensaetzeAufraeumenAsync(string bereich, DateTime aelterAlsUtc, CancellationToken ct = default)
        => throw new NotSupportedException("Dieses Repository räumt die Ablage der eBay-Zentrale nicht auf.");

    Task<(IReadOnlyList<EbayDatensatzModel> Zeilen, int Gesamt)> DatensaetzeLesenAsync(
        EbayDatensatzFilter filter, CancellationToken ct = default);

    Task<EbayDatensatzModel?> DatensatzAsync(string bereich, string schluessel, CancellationToken ct = default);

    Task<IReadOnlyList<EbayAbrufstandModel>> AbrufstaendeAsync(CancellationToken ct = default);
    Task AbrufstandSetzenAsync(EbayAbrufstandModel stand, CancellationToken ct = default);

    Task AktionSchreibenAsync(EbayAktionModel aktion, CancellationToken ct = default);
    Task<IReadOnlyList<EbayAktionModel>> AktionenAsync(string bereich, int hoechstens, CancellationToken ct = default);

    /// <summary>Die angemeldete Firma, sofern bekannt.</summary>
    int? AngemeldeteFirmaId => null;
}

/// <summary>Als Platzhalter für Datenbanken ohne Ablage der eBay-Zentrale.</summary>
public sealed class EbayZentraleNichtVerfuegbar : IEbayZentraleRepository
{
    /// <summary>
    /// AngemeldeteFirmaId is not overridden here, so it stays null.
    /// </summary>
    private EbayZentraleNichtVerfuegbar()
    {
    }

    public static readonly EbayZentraleNichtVerfuegbar Instanz = new();

    private static InvalidOperationException Fehlt() =>
        new("Die Ablage der eBay-Zentrale ist in dieser Datenbank nicht verfügbar.");

    public Task<bool> IstBereitAsync(CancellationToken ct = default) => Task.FromResult(false);
    /// <summary>
    /// The writes, pruning, cleanup and removal throw at the call, not inside a returned Task.
    /// </summary>
    public Task DatensaetzeSchreibenAsync(IReadOnlyList<EbayDatensatzModel> zeilen, CancellationToken ct = default) => throw Fehlt();
    public Task DatensaetzeAusduennenAsync(string bereich, IReadOnlyCollection<string> behalten, CancellationToken ct = default) => throw Fehlt();
    /// <summary>
    /// These two members override the interface defaults. The placeholder therefore raises the same
    /// InvalidOperationException as the other writes instead of NotSupportedException.
    /// </summary>
    public Task<int> DatensaetzeAufraeumenAsync(string bereich, DateTime aelterAlsUtc, CancellationToken ct = default) => throw Fehlt();
    public Task<bool> DatensatzEntfernenAsync(string bereich, string schluessel, CancellationToken ct = default) => throw Fehlt();
    /// <summary>
    /// Unlike the writes, the reads return empty results: no rows with a total of 0, no record, no
    /// fetch states and no actions. Read paths therefore run against the placeholder without
    /// catching.
    /// </summary>
    public Task<(IReadOnlyList<EbayDatensatzModel> Zeilen, int Gesamt)> DatensaetzeLesenAsync(EbayDatensatzFilter filter, CancellationToken ct = default)
        => Task.FromResult<(IReadOnlyList<EbayDatensatzModel> Zeilen, int Gesamt)>((Array.Empty<EbayDatensatzModel>(), 0));
    public Task<EbayDatensatzModel?> DatensatzAsync(string bereich, string schluessel, CancellationToken ct = default)
        => Task.FromResult<EbayDatensatzModel?>(null);
    public Task<IReadOnlyList<EbayAbrufstandModel>> AbrufstaendeAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EbayAbrufstandModel>>(Array.Empty<EbayAbrufstandModel>());
    public Task AbrufstandSetzenAsync(EbayAbrufstandModel stand, CancellationToken ct = default) => throw Fehlt();
    public Task AktionSchreibenAsync(EbayAktionModel aktion, CancellationToken ct = default) => throw Fehlt();
    public Task<IReadOnlyList<EbayAktionModel>> AktionenAsync(string bereich, int hoechstens, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<EbayAktionModel>>(Array.Empty<EbayAktionModel>());
}

/// <summary>Filter für das Lesen der Ablage — mit <see cref="Seite"/> und <see cref="Groesse"/> wird geblättert.</summary>
public sealed record EbayDatensatzFilter
{
    public string? Bereich { get; init; } = "";
    public DateTime? VonUtc { get; init; }
    public DateTime? BisUtc { get; init; }
    public string? Status { get; init; }
    public string? Text { get; init; }
    public string? Bezug { get; init; }
    public int Seite { get; init; }
    /// <summary>
    /// The defaults ask for page 0 with 200 rows. Use filter with { Seite = filter.Seite + 1 } to
    /// move one page on while keeping every other criterion.
    /// </summary>
    public int Groesse { get; init; } = 200;
}
