using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kalender;

/// <summary>
/// Filter der Kalenderansicht; leere Listen und null filtern nicht.
/// </summary>
public sealed class KalenderFilter
{
    public string? Suchtext { get; set; }
    public int? KundeId { get; set; }
    public List<Guid> BenutzerIds { get; set; } = new();
    public List<int> KategorieIds { get; set; } = new();
    public KalenderTerminStatus? Status { get; set; }
    public string? Prioritaet { get; set; }
}
