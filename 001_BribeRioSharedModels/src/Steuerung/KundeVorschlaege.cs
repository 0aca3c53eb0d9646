namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Eintrag in der Vorschlagsschlange der Kunden.
/// </summary>
public sealed record KundeVorschlagEintrag
{
    /// <summary>Schlüssel der Schlange.</summary>
    public string VorschlagId { get; init; } = "";

    /// <summary>Art des Vorschlags.</summary>
    public string Art { get; init; } = "neu";

    /// <summary>Bearbeitungsstand des Vorschlags.</summary>
    public string Status { get; init; } = "offen";

    /// <summary>Kunde, um den es im Vorschlag geht.</summary>
    public int? KundeId { get; init; }

    /// <summary>
    /// Not nullable, so an entry built without a time carries DateTime.MinValue rather than null.
    /// </summary>
    public System.DateTime Zeit { get; init; }

    /// <summary>Anlass des Vorschlags.</summary>
    public string Anlass { get; init; } = "";
}

/// <summary>Auftrag zum Lesen der Vorschlagsschlange.</summary>
public sealed record KundeVorschlaegeAuftrag
{
    /// <summary>true = nur offene; false = alle.</summary>
    public bool NurOffene { get; init; }
}

/// <summary>Antwort: die Vorschlagsschlange.</summary>
public sealed record KundeVorschlaegeAntwort
{
    /// <summary>
    /// Starts as an empty list, so a response built without entries yields no items rather than
    /// null.
    /// </summary>
    public IReadOnlyList<KundeVorschlagEintrag> Vorschlaege { get; init; } = [];
}

/// <summary>Möglicher doppelter Kunde.</summary>
public sealed record KundeVorschlagDublette
{
    /// <summary>
    /// Unlike the nullable KundeId of a queue entry, this one is a plain int and reads 0 when
    /// unset.
    /// </summary>
    public int KundeId { get; init; }
    public string KundenNr { get; init; } = "";
    public string Name { get; init; } = "";
    public string Grund { get; init; } = "";
}

/// <summary>Ergebnis einer Prüfung der USt-IdNr.</summary>
public sealed record KundeVorschlagUstIdPruefung
{
    public string Zustand { get; init; } = "";
    /// <summary>
    /// These stay null when unset, whereas Zustand falls back to an empty string.
    /// </summary>
    public string? Anbieter { get; init; }
    public string? Name { get; init; }
    public string? Anschrift { get; init; }
    public System.DateTime? GeprueftAm { get; init; }
}
