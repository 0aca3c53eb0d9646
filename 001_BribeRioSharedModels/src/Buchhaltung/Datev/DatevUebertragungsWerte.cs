/*
 * Defines the strings stored for DATEV transfers: transfer kinds, environments, event kinds, event
 * results, job states and rejection reasons. It also converts between DatevUebertragungsArt and
 * its stored text. IstAbschluss decides from an event's kind and result whether that event ends an
 * attempt.
 */
namespace BribeRio.SharedModels.Buchhaltung.Datev;

public static class DatevUebertragungsWerte
{
    public const string ArtErst = "erst";
    public const string ArtWiederholung = "wiederholung";
    public const string ArtSupport = "support";

    public const string UmgebungSandbox = "sandbox";
    public const string UmgebungProduktion = "produktion";

    public const string Belegbild = "belegbild";
    public const string StapelGesendet = "stapel_gesendet";
    public const string Jobstatus = "jobstatus";
    public const string Abbruch = "abbruch";

    public const string Ok = "ok";
    public const string Vorhanden = "vorhanden";
    public const string Fehler = "fehler";

    public const string Pending = "pending";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";

    public const string StapelFehlt = "stapel_fehlt";
    public const string StapelZurueckgenommen = "stapel_zurueckgenommen";
    public const string SchonUebertragen = "schon_uebertragen";
    public const string KeinDatevStapel = "kein_datev_stapel";
    public const string ErfolgreichUebertragen = "erfolgreich_uebertragen";
    public const string VersuchOffen = "versuch_offen";
    public const string GrundFehlt = "grund_fehlt";
    public const string NochNichtErfolgreich = "noch_nicht_erfolgreich";

    /// <summary>
    /// Any enum value other than Wiederholung or Support, including Erst, maps to "erst".
    /// </summary>
    public static string Art(DatevUebertragungsArt art) => art switch
    {
        DatevUebertragungsArt.Wiederholung => ArtWiederholung,
        DatevUebertragungsArt.Support => ArtSupport,
        _ => ArtErst
    };

    /// <summary>
    /// Unknown, null or differently cased text falls back to Erst, so a round trip through both
    /// overloads keeps Wiederholung and Support and turns anything else into Erst.
    /// </summary>
    public static DatevUebertragungsArt Art(string wert) => wert switch
    {
        ArtWiederholung => DatevUebertragungsArt.Wiederholung,
        ArtSupport => DatevUebertragungsArt.Support,
        _ => DatevUebertragungsArt.Erst
    };

    /// <summary>
    /// An abort always ends the attempt, and a job status ends it only when it has succeeded or
    /// failed. For example, (jobstatus, pending) gives false and (jobstatus, failed) gives true.
    /// The comparisons are ordinal and case-sensitive.
    /// </summary>
    public static bool IstAbschluss(string art, string ergebnis) =>
        art == Abbruch || (art == Jobstatus && (ergebnis == Succeeded || ergebnis == Failed));
}
