namespace BribeRio.SharedModels.Email.Massenversand;

/// <summary>
/// Eine eingegangene Mail in Kurzform.
/// </summary>
public sealed record EmpfangeneMailKurz(
    long Id,
    string? Absender,
    string? Betreff,
    string? Auszug,
    DateTime Datum,
    string? InReplyTo);

/// <summary>Der Massenversand ist in dieser Datenbank nicht verfügbar.</summary>
public sealed class MassenversandNichtVerfuegbarException : Exception
{
    /// <summary>
    /// The message is always the same text. The underlying cause, if any, travels as
    /// InnerException.
    /// </summary>
    public MassenversandNichtVerfuegbarException(Exception? inner = null)
        : base("Massenversand: Migration 320 fehlt in dieser Datenbank.", inner)
    {
    }
}
