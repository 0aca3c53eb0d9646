using BribeRio.SharedModels.Beleg;

namespace BribeRio.Database.SqlRepository;

/// <summary>Ergebnis einer Abfrage: ob die Tabelle da ist, und was sie zeigt.</summary>
public sealed class GutschriftBezugStand
{
    /// <summary>
    /// Shared instance: its init-only properties cannot be changed after creation.
    /// </summary>
    public static GutschriftBezugStand NichtEingerichtet { get; } = new()
    {
        Eingerichtet = false,
    };

    public bool Eingerichtet { get; init; }

    /// <summary>
    /// Defaults to an empty array, so Zeilen is not null unless a caller sets it so.
    /// </summary>
    public IReadOnlyList<GutschriftBezugZeile> Zeilen { get; init; } = Array.Empty<GutschriftBezugZeile>();
}
