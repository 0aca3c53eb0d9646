using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Arbeitsschritt des Bankabgleichs: die Art des Schritts, die betroffenen Umsatz-IDs
/// und ein optionaler Hinweis.
/// </summary>
public sealed record BankabgleichSchritt
{
    /// <summary>Offene Umsaetze zeigen.</summary>
    public const string ArtListe = "liste";

    /// <summary>Belegkandidaten zu einem Umsatz pruefen.</summary>
    public const string ArtKandidaten = "kandidaten";

    /// <summary>Begruendung zu einem Umsatz erfassen.</summary>
    public const string ArtErklaeren = "erklaeren";

    /// <summary>Fehlende Belege pruefen.</summary>
    public const string ArtFehlendeBelege = "fehlende_belege";

    /// <summary>Hoechstzahl der Umsaetze je Schritt.</summary>
    public const int HoechstUmsaetze = 200;

    /// <summary>Hoechstlaenge in Zeichen.</summary>
    public const int HoechstZeichen = 200;

    /// <summary>
    /// Defaults to the empty string, which equals none of the Art constants.
    /// </summary>
    public string Art { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list. Record equality compares this list by reference, not by its
    /// contents.
    /// </summary>
    public IReadOnlyList<int> UmsatzIds { get; init; } = [];

    public string? Hinweis { get; init; }
}
