using BribeRio.SharedModels.Kommentare;

namespace BribeRio.Database.SqlRepository;

/// <summary>Ergebnis einer Abfrage: ob die Tabelle da ist, und was sie zeigt.</summary>
public sealed class ErwaehnungsStand
{
    /// <summary>
    /// Shared instance with Eingerichtet false; init-only properties keep it unchanged.
    /// </summary>
    public static ErwaehnungsStand NichtEingerichtet { get; } = new()
    {
        Eingerichtet = false,
    };

    public bool Eingerichtet { get; init; }

    /// <summary>
    /// Defaults to an empty array, so Zeilen is not null unless set so.
    /// </summary>
    public IReadOnlyList<KommentarErwaehnung> Zeilen { get; init; } = Array.Empty<KommentarErwaehnung>();
}
