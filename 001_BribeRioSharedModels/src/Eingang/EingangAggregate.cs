namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Der Eingang mit allem, was dranhängt — Vorgang, Positionen, die
/// Erwartungen der Bestellungen, denen er zugeschlagen ist, sein Verlauf und
/// seine Anhänge.
/// </summary>
public sealed class EingangAggregate
{
    /// <summary>Der Eingangsvorgang selbst.</summary>
    public Eingangsvorgang Vorgang { get; init; } = new();

    /// <summary>Alle Erwartungen, denen der Eingang zugeschlagen ist — leer bei Freiläufern.</summary>
    public IReadOnlyList<Eingangserwartung> Erwartungen { get; init; } = [];

    /// <summary>Die Positionen des Eingangs.</summary>
    public IReadOnlyList<Eingangsposition> Positionen { get; init; } = [];

    /// <summary>Die Anhänge.</summary>
    public IReadOnlyList<Eingangsanhang> Anhaenge { get; init; } = [];

    /// <summary>Der Verlauf.</summary>
    public IReadOnlyList<EingangHistorie> Historie { get; init; } = [];
}
