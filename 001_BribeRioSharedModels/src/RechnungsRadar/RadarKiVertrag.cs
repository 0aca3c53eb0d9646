/*
 * Data carriers with public settable properties and no logic. RadarDokumentText holds text read
 * from a document, with optional XML, hints and an OCR flag. RadarKiAnfrage collects document
 * text, mail subject, sender, body, attachment names, links and company details for a request.
 * RadarKiUrteil holds the answer, including a RechnungsFelder set like the one FeldExtraktion.Lies
 * returns.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Aus einem Dokument gelesener Text samt optionalem XML und Hinweisen.
/// </summary>
public sealed class RadarDokumentText
{
    /// <summary>
    /// Starts empty rather than null, as do all string and list properties in this file declared
    /// without '?'.
    /// </summary>
    public string Text { get; set; } = "";
    public string? Xml { get; set; }
    public string? DokumentartWiderspruch { get; set; }
    public List<string> Hinweise { get; set; } = new();
    public bool MitOcr { get; set; }
}

/// <summary>
/// Anfrage an die KI zur Einordnung eines Dokuments oder einer Mail.
/// </summary>
public sealed class RadarKiAnfrage
{
    public bool IstMailTriage { get; set; }
    public string Text { get; set; } = "";
    public string Dateiname { get; set; } = "";
    public string MailBetreff { get; set; } = "";
    public string MailAbsender { get; set; } = "";
    public string MailAbsenderName { get; set; } = "";
    public string MailText { get; set; } = "";
    public List<string> Anhangsnamen { get; set; } = new();
    public List<RechnungsLink> Links { get; set; } = new();
    public string FirmenName { get; set; } = "";
    public string FirmenAdresse { get; set; } = "";
    public string FirmenUstId { get; set; } = "";
}

/// <summary>
/// A new instance reports Verfuegbar false, Stufe Unsicher, and the fallback strings "unklar",
/// "sonstiges" and "nirgends" until it is filled.
/// </summary>
public sealed class RadarKiUrteil
{
    public bool Verfuegbar { get; set; }
    public RechnungsStufe Stufe { get; set; } = RechnungsStufe.Unsicher;
    public string Begruendung { get; set; } = "";
    public RechnungsFelder Felder { get; set; } = new();
    public string Adressat { get; set; } = "unklar";
    public string AdressatBegruendung { get; set; } = "";
    public string Dokumentart { get; set; } = "sonstiges";
    public string RechnungLiegtWo { get; set; } = "nirgends";
    public List<string> Hinweise { get; set; } = new();
    public string? PortalLink { get; set; }
    /// <summary>
    /// These counters start at zero.
    /// </summary>
    public int Aufrufe { get; set; }
    public int EingabeTokens { get; set; }
    public int AusgabeTokens { get; set; }
    public double Sicherheit { get; set; }
}
