namespace BribeRio.SharedModels.RechnungsRadar;
/// <summary>
/// A document found in a scan, with its source, how it was judged and its filing target.
/// </summary>
public sealed class RadarKandidat
{
    public string QuellDatei { get; set; } = string.Empty;
    public string Ordner { get; set; } = string.Empty;
    public string Absender { get; set; } = string.Empty;
    public DateTime MailDatum { get; set; }
    public string Betreff { get; set; } = string.Empty;
    public string Dateiname { get; set; } = string.Empty;
    public RechnungsStufe Stufe { get; set; }
    /// <summary>Als Rechnung nachgewiesen (grüne Stufe).</summary>
    public bool AlsRechnung => Stufe == RechnungsStufe.SicherRechnung;
    /// <summary>
    /// ZielPfad has no default and may stay null until the candidate is filed.
    /// </summary>
    public string ZielPfad { get; set; }
    public string Begruendung { get; set; } = string.Empty;
    public string Pruefsumme { get; set; } = string.Empty;
    public RechnungsFelder Felder { get; set; }
    public RadarQuelle Quelle { get; set; }
    public RadarAdressat Adressat { get; set; }
    public string AdressatBegruendung { get; set; } = "";
    public RadarAdressat KiAdressat { get; set; }
    public string KiAdressatBegruendung { get; set; } = "";
    public bool AdressatAbgeleitet { get; set; }
    public string AbsenderName { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string Portal { get; set; } = "";
    public string AbholId { get; set; } = "";
    public string StagingPfad { get; set; } = "";
    /// <summary>
    /// DokumentartWiderspruch has no default, so it may be null as well as empty.
    /// </summary>
    public string DokumentartWiderspruch { get; set; }
    public string DokumentText { get; set; } = "";
    public string EmpfaengerText { get; set; } = "";
    public string AusstellerText { get; set; } = "";
    public List<string> EmpfaengerAdressen { get; set; } = [];
    public string RegelwerkVersion { get; set; } = "";
    public RadarEntscheidung Entscheidung { get; set; }
    /// <summary>
    /// Starts as "Regelwerk", the rules stage, and is changed when another stage makes the
    /// decision.
    /// </summary>
    public string AnalyseStufe { get; set; } = "Regelwerk";
    public DateTimeOffset BewertetAm { get; set; }
    public bool KiNichtVerfuegbar { get; set; }
    public bool IstMahnung { get; set; }
}
