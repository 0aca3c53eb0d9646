namespace BribeRio.SharedModels.Services;

/// <summary>
/// Zeigt an, dass ein Entwurf inzwischen als Beleg gespeichert oder gelöscht wurde.
/// </summary>
public sealed class BelegentwurfNichtMehrOffenException : InvalidOperationException
{
    /// <summary>
    /// If no message is given, a default text containing the draft id is built.
    /// </summary>
    public BelegentwurfNichtMehrOffenException(int entwurfId, string? meldung = null)
        : base(meldung ?? $"Der Entwurf {entwurfId} ist kein Entwurf mehr (inzwischen als Beleg gespeichert oder gelöscht).")
    {
        EntwurfId = entwurfId;
    }

    public int EntwurfId { get; }
}
