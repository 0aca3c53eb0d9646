using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;

/// <summary>Die Gutschrift-Bezüge sind in dieser Datenbank nicht eingerichtet.</summary>
public sealed class GutschriftBezugNichtEingerichtetException : Exception
{
    /// <summary>
    /// innen lets a caller attach the underlying error, such as the database failure that showed
    /// the table is missing.
    /// </summary>
    public GutschriftBezugNichtEingerichtetException(Exception? innen = null)
        : base("Gutschrift-Bezüge sind in dieser Datenbank nicht eingerichtet (Migration 327 fehlt).", innen)
    { }
}

/// <summary>
/// Platzhalter, wenn die Datenbank keine Gutschrift-Bezüge führt.
///
/// Lesen liefert den Stand „nicht eingerichtet" bzw. keine Kandidaten; Ersetzen wirft
/// <see cref="GutschriftBezugNichtEingerichtetException"/>, statt die Zeilen still zu verwerfen.
/// </summary>
public sealed class GutschriftBezugNichtVerfuegbar : IGutschriftBezugRepository
{
    /// <summary>
    /// The constructor is private, so Instanz is the only instance.
    /// </summary>
    GutschriftBezugNichtVerfuegbar() { }
    public static GutschriftBezugNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// Both reads return the same shared NichtEingerichtet instance, with Eingerichtet false and no
    /// rows.
    /// </summary>
    public Task<GutschriftBezugStand> FuerGutschriftAsync(int gutschriftId, CancellationToken ct = default)
        => Task.FromResult(GutschriftBezugStand.NichtEingerichtet);

    public Task<GutschriftBezugStand> FuerRechnungAsync(int rechnungId, string rechnungsnr,
                                                        CancellationToken ct = default)
        => Task.FromResult(GutschriftBezugStand.NichtEingerichtet);

    /// <summary>
    /// The method is not async, so the exception is thrown at the call and not through the returned
    /// task.
    /// </summary>
    public Task ErsetzenAsync(int gutschriftId, IReadOnlyList<GutschriftBezugZeile> zeilen,
                              CancellationToken ct = default)
        => throw new GutschriftBezugNichtEingerichtetException();

    /// <summary>
    /// Returns no candidates for any set of invoice numbers, empty or not.
    /// </summary>
    public Task<IReadOnlyList<GutschriftBezugKandidat>> KandidatenAsync(
        IReadOnlyCollection<string> rechnungsnummern, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<GutschriftBezugKandidat>>(Array.Empty<GutschriftBezugKandidat>());
}
