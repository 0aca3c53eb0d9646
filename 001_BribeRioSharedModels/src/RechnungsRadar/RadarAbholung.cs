namespace BribeRio.SharedModels.RechnungsRadar;
public sealed class RadarAbholung
{
    public string Id { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string Portal { get; set; } = "";
    public string Absender { get; set; } = string.Empty;
    public DateTime Datum { get; set; }
    public string Betreff { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Linktext { get; set; } = string.Empty;
    public string EmlPfad { get; set; } = string.Empty;
    public string AbsenderAdresse { get; set; } = "";
    public string LetzterFehler { get; set; } = "";
    /// <summary>
    /// PruefeStart refuses automatic fetching once Versuche reaches 3.
    /// </summary>
    public int Versuche { get; set; }
    public string ScreenshotPfad { get; set; } = "";
    public string ZielPfad { get; set; } = "";
    public string RechnungsNr { get; set; } = "";
    public List<RadarPortalSchritt> Protokoll { get; set; } = [];
    public bool DurchKiBestaetigt { get; set; }
    public RadarAbholZustand Zustand { get; set; }
    /// <summary>
    /// Each of these three states counts as final, so PruefeStart will not start the fetch again.
    /// </summary>
    public bool IstErledigt => Zustand is RadarAbholZustand.Geholt or RadarAbholZustand.LinkLaeuftAb or RadarAbholZustand.NurAnmeldungMoeglich;
}
