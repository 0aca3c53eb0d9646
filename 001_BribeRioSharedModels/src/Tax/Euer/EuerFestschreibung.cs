using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>Der Text, unter dem die Herkunft des Wirtschaftsjahr-Beginns gespeichert wird.</summary>
public static class EuerWirtschaftsjahrHerkunftText
{
    public const string FestVerdrahtet = "fest_verdrahtet";
    public const string FirmaWirtschaftsjahr = "firma_wirtschaftsjahr";

    /// <summary>
    /// Every value other than FirmaWirtschaftsjahr is stored as fest_verdrahtet.
    /// </summary>
    public static string Aus(EuerWirtschaftsjahrHerkunft herkunft)
        => herkunft == EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr ? FirmaWirtschaftsjahr : FestVerdrahtet;

    /// <summary>
    /// Reading ignores surrounding spaces and case. Null, empty or unknown text maps to
    /// FestVerdrahtet, so a stored row always yields a value.
    /// </summary>
    public static EuerWirtschaftsjahrHerkunft Zu(string? text)
        => string.Equals(text?.Trim(), FirmaWirtschaftsjahr, StringComparison.OrdinalIgnoreCase)
            ? EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr
            : EuerWirtschaftsjahrHerkunft.FestVerdrahtet;
}

/// <summary>
/// Festgeschriebene EÜR-Ergebnisse: der Kopf einer Festschreibung. Die Zeilen liegen in
/// <see cref="EuerFestschreibungZeile"/>.
/// </summary>
[Table("euer_festschreibung")]
public class EuerFestschreibung : BaseModel
{
    /// <summary>
    /// The key is not sent on insert, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    /// <summary>Die Firma, zu der die Festschreibung gehört.</summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("wirtschaftsjahr")]
    public int Wirtschaftsjahr { get; set; }

    [Column("zeitraum_von")]
    public DateTime ZeitraumVon { get; set; }

    [Column("zeitraum_bis")]
    public DateTime ZeitraumBis { get; set; }

    /// <summary>Der Umsatzsteuerstatus, der zum Zeitpunkt der Festschreibung galt.</summary>
    [Column("umsatzsteuerstatus_id")]
    public int? UmsatzsteuerstatusId { get; set; }

    /// <summary>Das Wirtschaftsjahr, das zum Zeitpunkt der Festschreibung galt.</summary>
    [Column("wirtschaftsjahr_id")]
    public int? WirtschaftsjahrId { get; set; }

    /// <summary>Die Herkunft des Wirtschaftsjahr-Beginns als
    /// <see cref="EuerWirtschaftsjahrHerkunftText"/>-Wort.</summary>
    [Column("wj_beginn_herkunft")]
    public string WjBeginnHerkunft { get; set; } = "fest_verdrahtet";

    /// <summary>Der Monat (1–12), in dem das Wirtschaftsjahr beginnt.</summary>
    [Column("wj_beginn_monat")]
    public int WjBeginnMonat { get; set; } = 1;

    /// <summary>Die Version der Regeln, nach denen festgeschrieben wurde.</summary>
    [Column("regel_version")]
    public string RegelVersion { get; set; } = string.Empty;

    /// <summary>Der Fingerabdruck des Regelstands.</summary>
    [Column("regelstand_fingerabdruck")]
    public string RegelstandFingerabdruck { get; set; } = string.Empty;

    /// <summary>Der Anlass der Festschreibung.</summary>
    [Column("anlass")]
    public string? Anlass { get; set; }

    /// <summary>Die Festschreibung, die diese ersetzt.</summary>
    [Column("ersetzt_festschreibung_id")]
    public int? ErsetztFestschreibungId { get; set; }

    /// <summary>
    /// The client never writes this column on insert or update, so the value is only meaningful
    /// once the row has been read back.
    /// </summary>
    [Column("erstellt_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime ErstelltAm { get; set; }

    [Column("erstellt_von")]
    public string ErstelltVon { get; set; } = string.Empty;
}

/// <summary>Eine Zeile des festgeschriebenen Ergebnisses.</summary>
[Table("euer_festschreibung_zeile")]
public class EuerFestschreibungZeile : BaseModel
{
    /// <summary>
    /// The key is not sent on insert, so the database assigns it. It is a long here, unlike the int
    /// key of the head.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    /// <summary>Vom Kopf geerbt — <see cref="EuerFestschreibung.FirmaId"/>.</summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("festschreibung_id")]
    public int FestschreibungId { get; set; }

    /// <summary>Die ID des Trägers der Zeile.</summary>
    [Column("traeger_id")]
    public int TraegerId { get; set; }

    /// <summary>Die Art des Trägers als <see cref="EuerTraegerText"/>-Wort.</summary>
    [Column("traeger")]
    public string Traeger { get; set; } = string.Empty;

    /// <summary>Der Fingerabdruck des Zeileninhalts.</summary>
    [Column("inhalt_fingerabdruck")]
    public string InhaltFingerabdruck { get; set; } = string.Empty;
}

/// <summary>Die bei <see cref="EuerFestschreibungZeile.Traeger"/> zulässigen Texte.</summary>
public static class EuerTraegerText
{
    public const string Zahlungsvorgang = "zahlungsvorgang";
    public const string Zuordnung = "zuordnung";
    public const string Anlagegut = "anlagegut";
    public const string Beleg = "beleg";

    /// <summary>
    /// Any enum value without its own case is stored as zahlungsvorgang.
    /// </summary>
    public static string Aus(EuerFeststellungTraeger traeger) => traeger switch
    {
        EuerFeststellungTraeger.Zuordnung => Zuordnung,
        EuerFeststellungTraeger.Anlagegut => Anlagegut,
        EuerFeststellungTraeger.Beleg => Beleg,
        _ => Zahlungsvorgang,
    };

    /// <summary>
    /// Unlike Aus, unknown or null text gives null instead of a default. Trimming and lowercasing
    /// accept " Beleg " as beleg.
    /// </summary>
    public static EuerFeststellungTraeger? Zu(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        Zahlungsvorgang => EuerFeststellungTraeger.Zahlungsvorgang,
        Zuordnung => EuerFeststellungTraeger.Zuordnung,
        Anlagegut => EuerFeststellungTraeger.Anlagegut,
        Beleg => EuerFeststellungTraeger.Beleg,
        _ => null,
    };
}

/// <summary>
/// Der Entwurf einer Festschreibung: Kopf und Zeilen, die gemeinsam geprüft und
/// geschrieben werden.
/// </summary>
public sealed class EuerFestschreibungEntwurf
{
    /// <summary>
    /// Both default to non-null values: a fresh head and no lines.
    /// </summary>
    public EuerFestschreibung Kopf { get; init; } = new();
    public IReadOnlyList<EuerFestschreibungZeile> Zeilen { get; init; } = Array.Empty<EuerFestschreibungZeile>();
}

/// <summary>Das Ergebnis des Schreibens einer Festschreibung.</summary>
public sealed class EuerFestschreibungSchreibErgebnis
{
    /// <summary>Die ID der neuen Festschreibung; 0, wenn keine geschrieben wurde.</summary>
    public int Id { get; init; }

    /// <summary>Die Zahl der geschriebenen Zeilen.</summary>
    public int GeschriebeneZeilen { get; init; }

    /// <summary>Ob nicht alle Zeilen geschrieben wurden.</summary>
    public bool ZeilenUnvollstaendig { get; init; }

    /// <summary>Die Fehlermeldung; <c>null</c>, wenn kein Fehler gemeldet wurde.</summary>
    public string? Fehler { get; init; }

    /// <summary>Die Festschreibung wurde geschrieben und steht vollständig.</summary>
    public bool Gelungen => Id > 0 && !ZeilenUnvollstaendig;
}

/// <summary>Das Ergebnis der Prüfung, ob festgeschrieben werden darf.</summary>
public sealed class EuerFestschreibungsErgebnis
{
    public string Grund { get; init; } = string.Empty;

    /// <summary>Was dem Festschreiben entgegensteht.</summary>
    public EuerFestschreibungsHindernis Hindernis { get; init; }

    /// <summary>Das fehlende Recht, sofern ein Recht fehlt.</summary>
    public string? FehlendesRecht { get; init; }

    /// <summary>
    /// Only Keines allows locking. Grund and FehlendesRecht do not affect this.
    /// </summary>
    public bool Erlaubt => Hindernis == EuerFestschreibungsHindernis.Keines;
}
