namespace BribeRio.SharedModels.RechnungsRadar;
/// <summary>
/// Per-folder scan totals. ArchivVon and ArchivBis stay null when no archive range is known.
/// </summary>
public sealed class RadarOrdnerBilanz
{
    public string Ordner { get; set; } = string.Empty;
    public int MailsGesamt { get; set; }
    public int MailsImZeitraum { get; set; }
    public int Anhaenge { get; set; }
    public int Abgelegt { get; set; }
    public string Hinweis { get; set; }
    public int AusserhalbZeitraum { get; set; }
    public DateTime? ArchivVon { get; set; }
    public DateTime? ArchivBis { get; set; }
}
/// <summary>
/// Totals for one scan run plus the lists of candidates, fetches and mailboxes.
/// </summary>
public sealed class RadarErgebnis
{
    public int MailsGeprueft { get; set; }
    public int AnhaengeGeprueft { get; set; }
    public int Abgelegt { get; set; }
    public int Unsicher { get; set; }
    public int SchonVorhanden { get; set; }
    public int Verworfen { get; set; }
    public int Lesefehler { get; set; }
    public int NichtImPostfach { get; set; }
    public int NichtZuzuordnen { get; set; }
    public bool Abgebrochen { get; set; }
    public int AnUns { get; set; }
    public int Fremd { get; set; }
    public int EigeneAusgangsrechnungen { get; set; }
    public int AusMailtext { get; set; }
    public int AusPortal { get; set; }
    public int KiAufrufe { get; set; }
    public int KiNichtVerfuegbar { get; set; }
    public int KiEingabeTokens { get; set; }
    public int KiAusgabeTokens { get; set; }
    public int AusCache { get; set; }
    public double LaufzeitSekunden { get; set; }
    public bool Unvollstaendig { get; set; }
    /// <summary>
    /// The collections are get-only and start empty, so callers add to them and never replace them.
    /// </summary>
    public Dictionary<RadarOrdnerArt,int> UebergangeneOrdner { get; } = [];
    public List<RadarKandidat> Pruefliste { get; } = [];
    public List<RadarAbholung> Abholliste { get; } = [];
    public List<RadarOrdnerBilanz> ProOrdner { get; } = [];
    public List<string> Hinweise { get; } = [];
    public List<RadarKandidat> Ausgeschlossene { get; } = [];
    public List<RadarKandidat> Eigene { get; } = [];
    public List<RadarKandidat> Gefundene { get; } = [];
    public List<RadarPostfachStatus> Postfaecher { get; } = [];
}
