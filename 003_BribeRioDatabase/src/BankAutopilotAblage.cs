namespace BribeRio.Database;

/// <summary>
/// Ein gespeichertes Dokument der Bankautopilot-Ablage.
/// </summary>
/// <param name="Inhalt">Der gespeicherte JSON-Text.</param>
/// <param name="Version">Die Zaehlung der Datenbank. Sie wird bei jedem gelungenen Schreiben erhoeht und ist der Ausweis fuer den Folgeaufruf.</param>
/// <param name="GeaendertAm">Der Zeitstempel der Datenbank.</param>
/// <param name="GeaendertVon">Der Bediener oder Vorgang, der zuletzt geschrieben hat.</param>
public sealed record BankAutopilotAblageDokument(
    string Inhalt,
    long Version,
    DateTime GeaendertAm,
    string? GeaendertVon);

/// <summary>
/// Die Regeln der Bankautopilot-Ablage, feste Grenzen und ihre Pruefung.
/// </summary>
public static class BankAutopilotAblageRegeln
{
    /// <summary>Der Name der Tabelle in Supabase.</summary>
    public const string Tabelle = "bank_autopilot_ablage";

    /// <summary>Die hoechste Zahl an Zeichen einer Art. Die Spalte ist varchar(64).</summary>
    public const int HoechstZeichenArt = 64;

    /// <summary>Die hoechste Zahl an Zeichen des Kopfes. Die Spalte ist varchar(120).</summary>
    public const int HoechstZeichenVon = 120;

    /// <summary>Die hoechste Zahl an Zeichen des Inhalts. Der JSON-Text wird nie abgeschnitten; ein zu grosses Dokument wird abgelehnt.</summary>
    public const int HoechstZeichenInhalt = 8 * 1024 * 1024;

    /// <summary>
    /// Prueft den Ausweis einer Ablage.
    /// </summary>
    /// <param name="firmaId">Die Firma des Bedieners.</param>
    /// <param name="art">Die Art des Dokuments.</param>
    public static void Pruefe(int firmaId, string art)
    {
        if (firmaId <= 0)
            throw new ArgumentOutOfRangeException(nameof(firmaId), "Ohne Firma gibt es keine Ablage.");
        // The name must be non-blank, at most 64 characters, and carry no leading or trailing
        // whitespace. " Kasse" is rejected rather than trimmed, so the stored key always equals
        // the caller's string.
        if (string.IsNullOrWhiteSpace(art) || art.Length > HoechstZeichenArt || art.Trim() != art)
            throw new ArgumentException("Die Art der Ablage ist ungueltig.", nameof(art));
    }

    /// <summary>
    /// Prueft einen zu speichernden Inhalt und die erwartete Version.
    /// </summary>
    /// <param name="inhalt">Der JSON-Text.</param>
    /// <param name="erwarteteVersion">Die Zaehlung des geladenen Standes. Null heisst: neu anlegen, das Dokument darf noch nicht bestehen.</param>
    public static void PruefeSchreiben(string inhalt, long erwarteteVersion)
    {
        // An empty string passes here; only null is refused.
        if (inhalt == null)
            throw new ArgumentNullException(nameof(inhalt));
        // Length counts UTF-16 characters, not bytes, and the limit is 8 * 1024 * 1024 =
        // 8,388,608. A larger document is refused whole, because cut JSON would no longer be
        // valid.
        if (inhalt.Length > HoechstZeichenInhalt)
            throw new ArgumentException(
                $"Das Dokument ist mit {inhalt.Length} Zeichen zu gross und wird nicht geschrieben.",
                nameof(inhalt));
        // Zero is allowed and means create; only negative versions are rejected.
        if (erwarteteVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
    }

    /// <summary>
    /// Kuerzt den Kopf nach <see cref="HoechstZeichenVon"/> Zeichen. Der Kopf ist Auskunft, nicht Inhalt;
    /// der Inhalt wird nie gekuerzt.
    /// </summary>
    /// <param name="von">Der Bediener.</param>
    public static string? Von(string? von)
    {
        // A blank or whitespace-only operator is stored as null, never as an empty string.
        if (string.IsNullOrWhiteSpace(von))
            return null;
        var ergebnis = von.Trim();
        // Trimming comes before the cut, so edge spaces never use up the limit. A name of 130
        // characters after trimming keeps its first 120.
        return ergebnis.Length <= HoechstZeichenVon ? ergebnis : ergebnis[..HoechstZeichenVon];
    }
}
