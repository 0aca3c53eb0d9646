/*
 * Replaces the chart-of-accounts repository when the database lacks it; all three calls throw
 * KontenplanNichtEingerichtetException, whose message names migration 348, and that exception
 * class is declared below.
 */
using BribeRio.SharedModels.Kontenplan;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Platzhalter, wenn die Datenbank den Kontenplan nicht führt: jeder Aufruf wirft
/// <see cref="KontenplanNichtEingerichtetException"/>.
/// </summary>
public sealed class KontenplanNichtVerfuegbar : IKontenplanRepository
{
    private KontenplanNichtVerfuegbar() { }

    public static KontenplanNichtVerfuegbar Instanz { get; } = new();

    /// <summary>
    /// The expression body throws when called, before any Task exists, so the exception surfaces at
    /// the call site rather than on await.
    /// </summary>
    public Task<KontenplanErgaenzung> ErgaenzenAsync(CancellationToken ct = default)
        => throw new KontenplanNichtEingerichtetException();

    public Task<KontenplanPersonenSeite> PersonenSeiteAsync(KontenplanKontoart? art,
        string suche, int? jahr, bool nurBebucht, int offset, int limit,
        CancellationToken ct = default)
        => throw new KontenplanNichtEingerichtetException();

    public Task<IReadOnlySet<string>> BebuchtAsync(int jahr, CancellationToken ct = default)
        => throw new KontenplanNichtEingerichtetException();
}

/// <summary>Die Datenbank führt den Kontenplan noch nicht.</summary>
public sealed class KontenplanNichtEingerichtetException : Exception
{
    /// <summary>
    /// innen becomes the InnerException and may stay null.
    /// </summary>
    public KontenplanNichtEingerichtetException(Exception? innen = null)
        : base("Der Kontenplan ist in dieser Datenbank nicht eingerichtet (Migration 348 fehlt).", innen)
    { }
}
