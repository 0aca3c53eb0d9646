namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Ergebnis des Kommunikationsteils der Forderungsanalyse: Eingang/Ausgang.
/// </summary>
public sealed record ForderungsKommunikationsteil
{
    /// <summary>Aufbau-Ergebnis von <c>Forderung.stand</c> — Klartext.</summary>
    public string Stand { get; init; } = "nicht_geprueft";

    /// <summary>Eingehende Mails.</summary>
    public System.Collections.Generic.IReadOnlyList<ForderungsMail> Eingang { get; init; }
        = System.Array.Empty<ForderungsMail>();

    /// <summary>Gesendete Mails.</summary>
    public System.Collections.Generic.IReadOnlyList<ForderungsMail> Ausgang { get; init; }
        = System.Array.Empty<ForderungsMail>();

    /// <summary>Anzahl der Kundenmails.</summary>
    public int KundenMails { get; init; }

    /// <summary><see langword="true"/>, wenn das Kürzungsbudget griff.</summary>
    public bool Gekuerzt { get; init; }
}
