namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Das Ergebnis des Feldwert-Weges je Angabe.
/// </summary>
public sealed record EigenerFeldwertErgebnis
{
    /// <summary>Der aufgelöste Artikel, <c>null</c> wenn keiner aufgelöst wurde.</summary>
    public int? ProduktId { get; init; }

    public string ArtikelNr { get; init; } = "";

    /// <summary>Die Bezeichnung des Artikels.</summary>
    public string Bezeichnung { get; init; }

    /// <summary>Der Schlüssel des eigenen Feldes am Artikel.</summary>
    public string Schluessel { get; init; } = "";

    /// <summary>Die Bezeichnung des Feldes.</summary>
    public string Feld { get; init; }

    /// <summary>Der Wert, der vor der Angabe am Feld stand.</summary>
    public string Bisher { get; init; }

    /// <summary>Der Wert, der am Feld stehen soll.</summary>
    public string Neu { get; init; }

    /// <summary>
    /// Zustand and Hinweis default to empty strings, whereas Bezeichnung, Feld, Bisher and Neu have
    /// no initializer and stay null when unset.
    /// </summary>
    public string Zustand { get; init; } = "";

    public string Hinweis { get; init; } = "";
}

public sealed record EigeneFelderWerteVorschlagAntwort
{
    public string VorschlagId { get; init; } = "";

    /// <summary>
    /// Starts as "offen" unless set at creation.
    /// </summary>
    public string Stand { get; init; } = "offen";

    public bool Wiederholung { get; init; }

    public int Gesamt { get; init; }

    /// <summary>
    /// Unset collections here are empty rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, int> Zaehler { get; init; } = new Dictionary<string, int>();

    public IReadOnlyList<EigenerFeldwertErgebnis> Probleme { get; init; } = Array.Empty<EigenerFeldwertErgebnis>();
}

public sealed record EigeneFelderVorschlaegeAuftrag
{
    /// <summary>
    /// Has no initializer, so it is null when unset, unlike the VorschlagId in the answer.
    /// </summary>
    public string VorschlagId { get; init; }

    public bool NurOffene { get; init; }
}

public sealed record EigeneFelderVorschlaegeAntwort
{
    public IReadOnlyList<EigeneFelderVorschlagEintrag> Vorschlaege { get; init; } = Array.Empty<EigeneFelderVorschlagEintrag>();

    public IReadOnlyList<string> NichtGeliefert { get; init; } = Array.Empty<string>();
}
