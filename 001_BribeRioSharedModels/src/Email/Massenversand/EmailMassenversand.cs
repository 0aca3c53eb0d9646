namespace BribeRio.SharedModels.Email.Massenversand;

/// <summary>
/// Status einer Aussendung.
/// </summary>
public static class AussendungStatus
{
    public const string Entwurf = "entwurf";
    public const string Laeuft = "laeuft";
    public const string Angehalten = "angehalten";
    public const string Fertig = "fertig";

    /// <summary>
    /// The complete set of campaign statuses, in lifecycle order.
    /// </summary>
    public static readonly IReadOnlyList<string> Alle = [Entwurf, Laeuft, Angehalten, Fertig];
}

/// <summary>Sendestatus einer Zustellung.</summary>
public static class EmpfaengerStatus
{
    public const string Offen = "offen";
    public const string Ausgeschlossen = "ausgeschlossen";
    public const string Sendet = "sendet";
    public const string Gesendet = "gesendet";
    public const string Fehler = "fehler";
    public const string Unklar = "unklar";

    public static readonly IReadOnlyList<string> Alle =
        [Offen, Ausgeschlossen, Sendet, Gesendet, Fehler, Unklar];
}

/// <summary>
/// Eine Aussendung: der Kopf mit Inhalt und Stand; die Empfaenger liegen in
/// eigenen Zustellzeilen.
/// </summary>
public sealed class EmailAussendung
{
    public long Id { get; set; }
    public int FirmaId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = AussendungStatus.Entwurf;
    public string Betreff { get; set; } = string.Empty;
    public string? Html { get; set; }

    /// <summary>JSON: die Vorlageneinstellungen.</summary>
    public string EinstellungenJson { get; set; } = "{}";

    /// <summary>JSON: die Anlagen.</summary>
    public string? AnlagenJson { get; set; }

    /// <summary>JSON: der Empfaengerplan.</summary>
    public string? EmpfaengerJson { get; set; }

    public int Version { get; set; }

    public DateTime ErstelltAmUtc { get; set; }
    public string? ErstelltVon { get; set; }
    public Guid? UserId { get; set; }

    public DateTime GeaendertAmUtc { get; set; }

    /// <summary>
    /// Never null by default, so InhaltGesperrt reads it without a check.
    /// </summary>
    public AussendungZaehler Zaehler { get; set; } = new();
    public DateTime? GestartetAmUtc { get; set; }
    public DateTime? BeendetAmUtc { get; set; }

    /// <summary>Wer die Aussendung gerade faehrt; leer = keiner.</summary>
    public string? LaeuftBei { get; set; }

    /// <summary>Lebenszeichen der fahrenden Kopie; gepaart mit <see cref="LaeuftBei"/>.</summary>
    public DateTime? LebenszeichenAmUtc { get; set; }

    /// <summary>
    /// Content locks once any row has an outcome (sent, failed, unclear or sending), or while the
    /// campaign runs or is finished. A paused campaign without attempts stays editable, and
    /// excluded rows never lock it.
    /// </summary>
    public bool InhaltGesperrt => Zaehler.Gesendet > 0
                                  || Zaehler.Unklar > 0
                                  || Zaehler.Fehler > 0
                                  || Status is AussendungStatus.Laeuft or AussendungStatus.Fertig;
}

public sealed record MassenversandSpeicherErgebnis(
    MassenversandSpeicherArt Art,
    EmailAussendung Stand);

/// <summary>
/// Zähler der Zustellzeilen einer Aussendung je Status.
/// </summary>
public sealed class AussendungZaehler
{
    /// <summary>Alle Zeilen der Aussendung ohne die ausgeschlossenen.</summary>
    public int Empfaenger { get; set; }

    /// <summary>status = 'gesendet'.</summary>
    public int Gesendet { get; set; }

    /// <summary>status = 'fehler'.</summary>
    public int Fehler { get; set; }

    /// <summary>status = 'unklar' oder 'sendet'.</summary>
    public int Unklar { get; set; }

    /// <summary>status = 'ausgeschlossen' — eigene Summe, nicht «noch offen».</summary>
    public int Ausgeschlossen { get; set; }

    /// <summary>Jeder andere Status, also 'offen' oder keiner.</summary>
    public int Offen { get; set; }

    public static AussendungZaehler Aus(IEnumerable<EmailAussendungEmpfaenger>? zeilen)
    {
        var zaehler = new AussendungZaehler();
        // Null rows give all counters zero.
        foreach (var zeile in zeilen ?? [])
        {
            switch (zeile.Status)
            {
                case EmpfaengerStatus.Gesendet: zaehler.Gesendet++; break;
                case EmpfaengerStatus.Fehler:   zaehler.Fehler++;   break;
                case EmpfaengerStatus.Unklar:
                // A row still in 'sendet' counts with Unklar, not Offen.
                case "sendet":                  zaehler.Unklar++;   break;
                case EmpfaengerStatus.Ausgeschlossen: zaehler.Ausgeschlossen++; break;
                // The switch compares case-sensitively. Null, unknown text or "Gesendet" with a
                // capital G all land in Offen.
                default:                        zaehler.Offen++;    break;
            }
        }

        // Excluded rows stay out of the total. 5 sent, 1 failed, 2 unclear, 4 open and 3 excluded
        // give Empfaenger 12.
        zaehler.Empfaenger = zaehler.Gesendet + zaehler.Fehler + zaehler.Unklar + zaehler.Offen;
        return zaehler;
    }

    /// <summary>Flache Kopie.</summary>
    public AussendungZaehler Kopie() => (AussendungZaehler)MemberwiseClone();
}

/// <summary>
/// Eine Zustellzeile einer Aussendung: ein Empfaenger mit Adresse, Status und Ergebnis.
/// </summary>
public sealed class EmailAussendungEmpfaenger
{
    public long Id { get; set; }

    public long AussendungId { get; set; }
    public int FirmaId { get; set; }
    public int? KundeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Adresse { get; set; }
    public string? AdressQuelle { get; set; }
    public string Status { get; set; } = EmpfaengerStatus.Offen;
    public string? Grund { get; set; }
    public string? FehlerText { get; set; }
    public string? Persoenlich { get; set; }
    public int Reihenfolge { get; set; }
    public int Versuche { get; set; }
    public DateTime? GesendetAmUtc { get; set; }
    public int? SendLogId { get; set; }
    public string? MessageId { get; set; }
    public DateTime GeaendertAmUtc { get; set; }

    /// <summary>
    /// Every field is a value type or an immutable string, so the shallow copy can be changed
    /// without touching the original.
    /// </summary>
    public EmailAussendungEmpfaenger Kopie() => (EmailAussendungEmpfaenger)MemberwiseClone();
}

/// <summary>
/// Eine dauerhafte Abmeldung einer Adresse in einer Firma, mit Zeitpunkt und Grund.
/// </summary>
public sealed class EmailAbmeldung
{
    public long Id { get; set; }
    public int FirmaId { get; set; }
    public int? KundeId { get; set; }
    public string Adresse { get; set; } = string.Empty;
    public string? Grund { get; set; }
    public DateTime ErstelltAmUtc { get; set; }
    public string? ErstelltVon { get; set; }
    public Guid? UserId { get; set; }
}
