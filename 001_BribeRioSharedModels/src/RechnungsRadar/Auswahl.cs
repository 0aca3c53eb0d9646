namespace BribeRio.SharedModels.RechnungsRadar;
/// <summary>
/// One element of a scanned portal page. The rule checks read Kennung, Href, Text, FormularZiel and
/// the form flags from it to allow or block an action.
/// </summary>
public sealed class RadarPortalElement
{
    public string Kennung { get; set; } = ""; public string Rolle { get; set; } = ""; public string Text { get; set; } = "";
    public string Href { get; set; } = ""; public string FormularZiel { get; set; } = ""; public string FormularMethode { get; set; } = "";
    public string EingabeTyp { get; set; } = ""; public bool FormularAbsenden { get; set; } public bool UnsicheresFormular { get; set; } public bool IstLoginAbsenden { get; set; } public bool IstBenutzerFeld { get; set; } public bool IstPasswortFeld { get; set; } public bool Deaktiviert { get; set; }
}
public sealed class RadarPortalSeite
{
    public string Url { get; set; } = ""; public string Text { get; set; } = ""; public bool IstLoginSeite { get; set; } public bool ZweiFaktorNoetig { get; set; } public bool CaptchaNoetig { get; set; } public string Fehler { get; set; } = "";
    public List<RadarPortalElement> Elemente { get; set; } = [];
}
/// <summary>
/// An action proposed for the browser. Only the Art values checked in PruefeAktion pass; any other
/// value is refused.
/// </summary>
public sealed class RadarPortalAktion
{
    /// <summary>
    /// The default is "abbruch", so an action with no Art set leads to a stop, never to a click.
    /// </summary>
    public string Art { get; set; } = "abbruch";
    public string Kennung { get; set; } = ""; public string Href { get; set; } = ""; public string Platzhalter { get; set; } = ""; public string Grund { get; set; } = "";
}
public sealed class RadarPortalDownload
{
    /// <summary>
    /// Signatur holds the leading bytes of the file. PruefeDownload needs at least 4 of them, and
    /// up to 12 for the webp check.
    /// </summary>
    public string Pfad { get; set; } = ""; public string Dateiname { get; set; } = ""; public string MimeTyp { get; set; } = ""; public long Groesse { get; set; } public string Url { get; set; } = ""; public byte[] Signatur { get; set; } = []; public string Fehler { get; set; } = "";
}
public sealed class RadarPortalLaufErgebnis
{
    public RadarAbholZustand Zustand { get; set; }
    public string Grund { get; set; } = ""; public int Schritte { get; set; } public int Downloads { get; set; } public int KiAufrufe { get; set; } public int EingabeTokens { get; set; } public int AusgabeTokens { get; set; }
}
public sealed class RadarPortalAnmeldungException(string message) : Exception(message);
public sealed class RadarEinstellungen
{
    /// <summary>
    /// Von and Bis are set from the current date when the object is created, so the default range
    /// is the last three months up to today.
    /// </summary>
    public DateTime Von { get; set; } = DateTime.Today.AddMonths(-3);
    public DateTime Bis { get; set; } = DateTime.Today;
    public string ZielOrdner { get; set; } = string.Empty;
    /// <summary>
    /// The placeholders in braces are filled from the invoice fields. Slashes in the pattern
    /// produce subfolders.
    /// </summary>
    public string NamensMuster { get; set; } = "{Jahr}/{Monat}/{Datum}_{Lieferant}_{RechnungsNr}_{Betrag}{Waehrung}";
    public List<string> Postfaecher { get; set; } = [];
    public List<string> BekanntePostfaecher { get; set; } = [];
    public bool UnsichereMitAblegen { get; set; }
    public bool KiUrteilAktiv { get; set; } = true;
    public int Parallelitaet { get; set; } = 2;
    public string FirmenName { get; set; } = "";
    public string FirmenAdresse { get; set; } = "";
    public string FirmenUstId { get; set; } = "";
    public string FirmenKennung { get; set; } = "";
    public List<string> WeitereEmpfaengernamen { get; set; } = [];
    public List<RadarPostfachStatus> PostfachStatus { get; set; } = [];
    /// <summary>
    /// Folder keys match without regard to case, so "Inbox" and "INBOX" point to the same mailbox.
    /// </summary>
    public Dictionary<string, string> OrdnerPostfaecher { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool PortalAbholungAktiv { get; set; }
    public bool OriginalMailMitAblegen { get; set; } = false;
    public AdressatenProfil AdressatenProfil { get; set; }
    public RadarAblageFilter AblageFilter { get; set; }
}
