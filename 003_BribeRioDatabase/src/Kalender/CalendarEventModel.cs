using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kalender;

/// <summary>
/// Ein Eintrag der Kalenderansicht, wie ihn die Kalender-Provider liefern: ein gespeicherter Termin
/// oder ein virtueller Eintrag aus Belegen, Mahnungen, Versand, Wartung, Fristen und Geburtstagen.
/// </summary>
public sealed class CalendarEventModel
{
    /// <summary>Eindeutiger Schlüssel je Eintrag, z. B. "termin:12" oder "wartung:7".</summary>
    public string EventKey { get; set; } = "";
    public CalendarEventTyp Typ { get; set; }
    public string ProviderKey { get; set; } = "";
    /// <summary>True für Einträge, die nicht als Termin gespeichert sind.</summary>
    public bool IstVirtuell { get; set; }
    public string Titel { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime Ende { get; set; }
    public bool Ganztaegig { get; set; }
    public string? FarbeHex { get; set; }
    public string? IconKind { get; set; }
    public CalendarEventStatus Status { get; set; }
    public string? Prioritaet { get; set; }
    public int? KundeId { get; set; }
    public string? KundeName { get; set; }
    public int? DokumentId { get; set; }
    public int? QuellId { get; set; }
    public Guid? BenutzerId { get; set; }
    public int? TerminId { get; set; }
    /// <summary>Privater Termin eines anderen Benutzers: nur die Zeit ist sichtbar.</summary>
    public bool IstMaskiert { get; set; }
    public int? SerieId { get; set; }
    public int? SerienStartId { get; set; }
    public DateTime? SerieVorkommen { get; set; }
    public bool IstSerienAusnahme { get; set; }
    public string? Ort { get; set; }
    public int? KategorieId { get; set; }
    public int? Alter { get; set; }
}
