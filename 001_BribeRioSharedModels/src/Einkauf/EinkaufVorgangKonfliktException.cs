/*
 * Conflict error for a changed or missing order. Its message is the reason code, plus ":position"
 * for a delivered position, and AusMeldung turns that text back into the error.
 */
namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Eine Bestellung ist nach dem Lesen ihrer Version geaendert worden oder verschwunden.
/// </summary>
public sealed class EinkaufVorgangKonfliktException : Exception
{
    public const string InzwischenGeaendert = "inzwischen_geaendert";
    public const string PositionGeliefert = "position_geliefert";
    public const string NichtGefunden = "nicht_gefunden";

    public EinkaufVorgangKonfliktException(string grund, string? position = null, Exception? inner = null)
        : base(position is null ? grund : $"{grund}:{position}", inner)
    {
        Grund = grund;
        Position = position;
    }

    public string Grund { get; }

    public string? Position { get; }

    public static EinkaufVorgangKonfliktException? AusMeldung(string meldung, Exception? inner = null)
    {
        // A null message counts as empty; any text other than the three codes yields null.
        var fachlich = (meldung ?? string.Empty).Trim();
        if (fachlich == InzwischenGeaendert) return new(InzwischenGeaendert, inner: inner);
        if (fachlich == NichtGefunden) return new(NichtGefunden, inner: inner);

        // Everything after the prefix becomes Position: "position_geliefert:12" gives Position
        // "12".
        const string prefix = PositionGeliefert + ":";
        if (fachlich.StartsWith(prefix, StringComparison.Ordinal))
            return new(PositionGeliefert, fachlich[prefix.Length..], inner);

        return null;
    }
}
