/*
 * Immutable records for bank reconciliation: one selects a view by transaction, filter chip, date
 * range or draft, one reports drafts with an optional transaction and a show flag, and one lists
 * updated drafts and transactions.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record BankabgleichZeigen
{
    /// <summary>
    /// Fixed list of filter chip keys, held once for the type rather than per instance.
    /// </summary>
    public static IReadOnlyList<string> Filter { get; } =
    [
        "offen", "sicher", "pruefen", "beleg_fehlt", "kein_beleg_noetig", "zugeordnet",
        "eingaenge", "ki_vorschlaege", "automatik",
    ];

    public int? UmsatzId { get; init; }
    public string? FilterChip { get; init; }
    public DateTime? Von { get; init; }
    public DateTime? Bis { get; init; }
    public string? EntwurfId { get; init; }
}

public sealed record BankabgleichEntwurfMeldung
{
    public const int HoechstEntwuerfe = 50;

    /// <summary>
    /// Defaults to an empty list, so readers never get null.
    /// </summary>
    public IReadOnlyList<string> EntwurfIds { get; init; } = Array.Empty<string>();
    public int? UmsatzId { get; init; }
    public bool Zeigen { get; init; }
}

public sealed record BankabgleichAktualisiert
{
    public IReadOnlyList<string> EntwurfIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> UmsatzIds { get; init; } = Array.Empty<int>();
}
