/*
 * Maps the header and the lines of a year's Festschreibung to the Supabase Postgrest tables
 * euer_festschreibung and euer_festschreibung_zeile, and adds the small result types around
 * writing it. A line points to its header through FestschreibungId and stores its carrier as text
 * that EuerTraegerText turns into an EuerFeststellungTraeger and back. EuerFestschreibungEntwurf
 * bundles one header with its lines before they are written. The write result and the permission
 * result each derive their verdict from their own fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Der Kopf einer Festschreibung eines Wirtschaftsjahres.</summary>
[Table("euer_festschreibung")]
public class EuerFestschreibung : BaseModel
{
    /// <summary>
    /// The second argument false keeps the key out of inserts, so the database assigns the id.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("wirtschaftsjahr")]
    public int Wirtschaftsjahr { get; set; }

    [Column("zeitraum_von")]
    public DateTime ZeitraumVon { get; set; }

    [Column("zeitraum_bis")]
    public DateTime ZeitraumBis { get; set; }

    [Column("umsatzsteuerstatus_id")]
    public int? UmsatzsteuerstatusId { get; set; }

    [Column("wirtschaftsjahr_id")]
    public int? WirtschaftsjahrId { get; set; }

    [Column("anlass")]
    public string Anlass { get; set; }

    [Column("ersetzt_festschreibung_id")]
    public int? ErsetztFestschreibungId { get; set; }

    /// <summary>Wird von der Datenbank gesetzt, nie vom Programm geschrieben.</summary>
    [Column("erstellt_am", NullValueHandling.Include, true, true)]
    public DateTime ErstelltAm { get; set; }

    /// <summary>
    /// A header that is never set explicitly starts its year in month 1.
    /// </summary>
    [Column("wj_beginn_monat")]
    public int WjBeginnMonat { get; set; } = 1;

    /// <summary>
    /// The default is the same text that EuerWirtschaftsjahrHerkunftText.Zu reads back as
    /// FestVerdrahtet, so an unset header round-trips consistently.
    /// </summary>
    [Column("wj_beginn_herkunft")]
    public string WjBeginnHerkunft { get; set; } = EuerWirtschaftsjahrHerkunftText.FestVerdrahtet;

    /// <summary>
    /// Empty strings rather than null are the defaults here and in the next two columns.
    /// </summary>
    [Column("regel_version")]
    public string RegelVersion { get; set; } = string.Empty;

    [Column("regelstand_fingerabdruck")]
    public string RegelstandFingerabdruck { get; set; } = string.Empty;

    [Column("erstellt_von")]
    public string ErstelltVon { get; set; } = string.Empty;
}

/// <summary>Eine festgeschriebene Zeile: Träger und Fingerabdruck seines Inhalts.</summary>
[Table("euer_festschreibung_zeile")]
public class EuerFestschreibungZeile : BaseModel
{
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Holds the Id of the EuerFestschreibung this line belongs to.
    /// </summary>
    [Column("festschreibung_id")]
    public int FestschreibungId { get; set; }

    [Column("traeger_id")]
    public int TraegerId { get; set; }

    /// <summary>
    /// Filled through EuerTraegerText.Aus and read back through EuerTraegerText.Zu.
    /// </summary>
    [Column("traeger")]
    public string Traeger { get; set; } = string.Empty;

    [Column("inhalt_fingerabdruck")]
    public string InhaltFingerabdruck { get; set; } = string.Empty;
}

/// <summary>Die gespeicherte Schreibweise des Trägers einer Feststellung.</summary>
public static class EuerTraegerText
{
    public const string Zahlungsvorgang = "zahlungsvorgang";
    public const string Zuordnung = "zuordnung";
    public const string Anlagegut = "anlagegut";
    public const string Beleg = "beleg";

    /// <summary>
    /// Every value other than Zuordnung, Anlagegut and Beleg, including undefined enum values, is
    /// stored as "zahlungsvorgang".
    /// </summary>
    public static string Aus(EuerFeststellungTraeger traeger) => traeger switch
    {
        EuerFeststellungTraeger.Zuordnung => Zuordnung,
        EuerFeststellungTraeger.Anlagegut => Anlagegut,
        EuerFeststellungTraeger.Beleg => Beleg,
        _ => Zahlungsvorgang,
    };

    /// <summary>
    /// The text is trimmed and lowercased invariantly, so " Beleg " maps to Beleg. Null or unknown
    /// text gives null instead of a fallback, unlike Aus.
    /// </summary>
    public static EuerFeststellungTraeger? Zu(string text) => text?.Trim().ToLowerInvariant() switch
    {
        Zahlungsvorgang => EuerFeststellungTraeger.Zahlungsvorgang,
        Zuordnung => EuerFeststellungTraeger.Zuordnung,
        Anlagegut => EuerFeststellungTraeger.Anlagegut,
        Beleg => EuerFeststellungTraeger.Beleg,
        _ => null,
    };
}

/// <summary>Kopf und Zeilen einer noch nicht geschriebenen Festschreibung.</summary>
public sealed class EuerFestschreibungEntwurf
{
    public EuerFestschreibung Kopf { get; init; } = new EuerFestschreibung();

    /// <summary>
    /// Never null by default, so callers can iterate a fresh draft without a check.
    /// </summary>
    public IReadOnlyList<EuerFestschreibungZeile> Zeilen { get; init; } = Array.Empty<EuerFestschreibungZeile>();
}

/// <summary>Was beim Schreiben einer Festschreibung herauskam.</summary>
public sealed class EuerFestschreibungSchreibErgebnis
{
    public int Id { get; init; }

    public int GeschriebeneZeilen { get; init; }

    public bool ZeilenUnvollstaendig { get; init; }

    public string Fehler { get; init; }

    /// <summary>
    /// Both a positive id and complete lines are required. For example, Id 7 with
    /// ZeilenUnvollstaendig true gives false.
    /// </summary>
    public bool Gelungen => Id > 0 && !ZeilenUnvollstaendig;
}

/// <summary>Ob eine Festschreibung erlaubt ist, und wenn nicht, warum.</summary>
public sealed class EuerFestschreibungsErgebnis
{
    /// <summary>
    /// Derived only from Hindernis. Any value other than Keines blocks the write.
    /// </summary>
    public bool Erlaubt => Hindernis == EuerFestschreibungsHindernis.Keines;

    public EuerFestschreibungsHindernis Hindernis { get; init; }

    public string FehlendesRecht { get; init; }

    public string Grund { get; init; } = string.Empty;
}
