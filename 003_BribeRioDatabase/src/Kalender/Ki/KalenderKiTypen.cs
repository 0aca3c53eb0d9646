namespace BribeRio.Database.Kalender.Ki;

/// <summary>Eine Nachricht im Verlauf der Kalender-KI.</summary>
public sealed class KalenderKiNachricht
{
    public KalenderKiRolle Rolle { get; init; }
    public string Text { get; init; } = "";
    public IReadOnlyList<KalenderKiToolAufruf> ToolAufrufe { get; init; }
    public string? ToolAufrufId { get; init; }
}

/// <summary>Die Antwort der Gegenstelle: Text oder Tool-Aufrufe.</summary>
public sealed class KalenderKiClientAntwort
{
    public IReadOnlyList<KalenderKiToolAufruf> ToolAufrufe { get; init; } = [];
    public string? Text { get; init; }
    public bool IstToolAufruf => ToolAufrufe.Count > 0;
}

/// <summary>Ein Werkzeug, das die Kalender-KI aufrufen darf.</summary>
public sealed class KalenderKiToolDefinition
{
    public string Name { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    /// <summary>JSON-Schema der Argumente.</summary>
    public string ParameterSchemaJson { get; set; } = "{}";
}

/// <summary>Ein Aufruf eines Werkzeugs mit seinen Argumenten als JSON.</summary>
public sealed class KalenderKiToolAufruf
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string ArgumenteJson { get; init; } = "{}";
}

/// <summary>Ein Vorschlag der Kalender-KI, den der Benutzer bestätigt, bevor er angewendet wird.</summary>
public sealed class KalenderKiVorschlag
{
    public string Id { get; set; } = "";
    public KalenderKiAktion Aktion { get; set; }
    public string Zusammenfassung { get; set; } = "";
    public string? KonfliktText { get; set; }
    public string? UrlaubsHinweis { get; set; }
    public bool IstVollstaendig { get; set; } = true;
    public string? FehlendeAngabe { get; set; }
    public int? TerminId { get; set; }
    public string Titel { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime Ende { get; set; }
    public bool Ganztaegig { get; set; }
    public int? KategorieId { get; set; }
    public int? KundeId { get; set; }
    public int? DokumentId { get; set; }
    public string? BelegNummer { get; set; }
    public string? BelegTyp { get; set; }
    public string Ort { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public List<KalenderKiKartenAktion> Aktionen { get; set; } = new();
}

/// <summary>Ein Beleg, den die Kalender-KI gefunden hat.</summary>
public sealed record KalenderKiBelegTreffer(int Id, string Nummer, string Typ, string? KundeName, DateTime Datum,
    decimal Brutto, decimal OffenerBetrag, bool Ueberfaellig, DateTime? Faelligkeit);

/// <summary>Id und Name, z. B. einer Kategorie oder eines Kunden.</summary>
public sealed record KalenderKiNameId(int Id, string Name);

/// <summary>Eine Abwesenheit eines Mitarbeiters im gefragten Zeitraum.</summary>
public sealed record KalenderKiAbwesenheit(string MitarbeiterName, string Art, DateTime Von, DateTime Bis);

/// <summary>Eine Schaltfläche auf der Vorschlagskarte.</summary>
public sealed class KalenderKiKartenAktion
{
    public KalenderKiAktionTyp Typ { get; set; }
    public string Label { get; set; } = "";
    public string? Payload { get; set; }
}
