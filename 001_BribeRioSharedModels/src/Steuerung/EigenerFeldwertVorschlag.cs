namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Init-only record: values are fixed at creation, and unset strings default to empty rather than
/// null.
/// </summary>
public sealed record EigenerFeldwertVorschlag
{
    public int? ProduktId { get; init; }

    public string ArtikelNr { get; init; } = "";

    /// <summary>Der Schlüssel des eigenen Feldes am Artikel.</summary>
    public string Schluessel { get; init; } = "";

    /// <summary>Der neue Wert des Feldes.</summary>
    public string Wert { get; init; } = "";

    /// <summary>
    /// <c>false</c> belässt eine bereits vorhandene Zuordnung, <c>true</c> setzt den Wert neu.
    /// </summary>
    public bool Ersetzen { get; init; }

    /// <summary>Woher die Angabe stammt.</summary>
    public string Quelle { get; init; } = "";
}
