namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>Ein Beleg für die Lückensuche: Schlüssel, Anzeigename und Datum.</summary>
public sealed record RadarLueckenBeleg(string Schluessel, string Anzeige, DateTime Datum);

/// <summary>
/// Ein vermisster Beleg: wann er zuletzt kam, ab wann er fehlt und wie viele Monate.
/// </summary>
public sealed class RadarVermisst
{
    /// <summary>
    /// Key and supplier start as empty strings rather than null.
    /// </summary>
    public string Schluessel { get; set; } = "";
    public string Lieferant { get; set; } = "";
    /// <summary>
    /// Both dates are DateTime.MinValue until set, since nothing here assigns them.
    /// </summary>
    public DateTime Zuletzt { get; set; }
    public DateTime FehltAb { get; set; }
    public int FehlendeMonate { get; set; }
    public int MonateInFolge { get; set; }
}

/// <summary>
/// Eine Archiv-Lücke: Monate ohne E-Mail-Aktivität, dazu die übliche Zahl an Mails.
/// </summary>
public sealed record RadarArchivLuecke(IReadOnlyList<DateTime> Monate, int UeblicheMails);
