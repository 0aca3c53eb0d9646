using BribeRio.SharedModels.Lager.Reservierung;


namespace BribeRio.SharedModels.Lager.Regalfoto;

/// <summary>
/// Eine Regalmarkierung, wie sie der Speicherauftrag weitergibt:
/// <see cref="LagerortId"/> verweist auf einen vorhandenen Lagerort,
/// <see cref="NeuerLagerortSchluessel"/> auf einen im selben Auftrag neu angelegten Ort.
/// </summary>
public sealed class RegalfotoMarkierungEingabe
{
    /// <summary>
    /// Null when the marking refers to a new location through NeuerLagerortSchluessel.
    /// </summary>
    public int? LagerortId { get; set; }

    public string? NeuerLagerortSchluessel { get; set; }

    public double XRel { get; set; }

    public double YRel { get; set; }

    public double BreiteRel { get; set; }

    public double HoeheRel { get; set; }

    public int? Ebene { get; set; }

    public int? Fach { get; set; }

    /// <summary>
    /// Carried over to LagerFotoMarkierung.Sortierung.
    /// </summary>
    public int Sortierung { get; set; }
}
