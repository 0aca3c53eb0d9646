namespace BribeRio.SharedModels.Steuerung;

// Versand-, Rueckgabe- und Paketwahl in eigener Datei.

/// <summary>
/// Versandkosten- und Lieferdienstwahl.
/// </summary>
public sealed record EbayVersandWahl
{
    /// <summary>Liefer-/Versanddienst.</summary>
    public string Dienst { get; init; } = "";

    /// <summary>Versandkosten.</summary>
    public decimal Kosten { get; init; }

    /// <summary>Kosten je weitere Einheit.</summary>
    public decimal? KostenJeWeiterem { get; init; }

    /// <summary>Versand kostenlos.</summary>
    public bool Kostenlos { get; init; }

    /// <summary>Bearbeitungszeit in Tagen.</summary>
    public int Bearbeitungstage { get; init; } = 2;
}

/// <summary>
/// Rueckgabewahl der Listung.
/// </summary>
public sealed record EbayRuecknahmeWahl
{
    /// <summary>Rueckgabe wird angeboten.</summary>
    public bool Akzeptiert { get; init; } = true;

    /// <summary>Fristtage fuer die Rueckgabe.</summary>
    public int FristTage { get; init; } = 30;

    /// <summary>Wer tr&#228;gt den Ruecksendeversand.</summary>
    public string RueckversandZahlt { get; init; } = "kaeufer";

    /// <summary>Rueckgabebeschreibung.</summary>
    public string? Beschreibung { get; init; }
}

/// <summary>Paketmasse fuer Listings in eBay-Kategorien mit Pflicht-Paketangabe.</summary>
public sealed record EbayPaketWahl
{
    /// <summary>Paketgewicht in kg (optional).</summary>
    public decimal? GewichtKg { get; init; }

    /// <summary>Paketlaenge in cm.</summary>
    public decimal? LaengeCm { get; init; }

    /// <summary>Paketbreite in cm.</summary>
    public decimal? BreiteCm { get; init; }

    /// <summary>Pakethoehe in cm.</summary>
    public decimal? HoeheCm { get; init; }
}
