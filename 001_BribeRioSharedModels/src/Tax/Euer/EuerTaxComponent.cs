namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine einzelne tax-relevante Rechnung auf ein EÜR-Feld.
/// </summary>
public sealed class EuerTaxComponent
{
    /// <summary>Feld, auf das die Komponente wirkt.</summary>
    public EuerFieldKey Feld { get; init; }

    /// <summary>Auf das Feld gerechneter Betrag in EUR (signiert: negativ zieht ab).</summary>
    public decimal Betrag { get; init; }

    /// <summary>
    /// Ob die Komponente den Gewinn beeinflusst.
    /// </summary>
    public bool Gewinnwirksam { get; init; } = true;

    /// <summary>Nachvollziehbare Herleitung (Datenursprung je Feld).</summary>
    public string Grundlage { get; init; } = string.Empty;

    /// <summary>Umsatz eines Kleinunternehmers (§ 19 UStG), ohne Umsatzsteuer.</summary>
    public bool KleinunternehmerUmsatz { get; init; }
}
