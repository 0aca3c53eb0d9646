/*
 * Sealed record for one row of a supplier-process list; all properties are init-only and record
 * equality compares every one.
 */
namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Eine Liste-Zeile der Lieferanten-Vorgänge.
/// </summary>
public sealed record EinkaufListeEintrag
{
    public int Id { get; init; }
    /// <summary>
    /// Nummer, Schritt, Stand and StandTon default to empty; the other strings stay null unless
    /// set.
    /// </summary>
    public string Nummer { get; init; } = "";
    public string Lieferant { get; init; }
    public int? LieferantId { get; init; }
    public System.DateTime? Bestellt { get; init; }
    public string Schritt { get; init; } = "";
    /// <summary>Aktueller Stand (Zeitleiste, neueste).</summary>
    public string Stand { get; init; } = "";
    public string StandTon { get; init; } = "";
    /// <summary>Worauf der Vorgang gerade wartet.</summary>
    public string Wartet { get; init; }
    public bool Ueberfaellig { get; init; }
    public string NaechsterSchritt { get; init; }
    public System.DateTime? Wunschtermin { get; init; }
    public string Zustellung { get; init; }
    public string RechnungsNr { get; init; }
    public bool Bezahlt { get; init; }
    /// <summary>
    /// Netto and Brutto may be null, which is distinct from zero.
    /// </summary>
    public decimal? Netto { get; init; }
    public decimal? Brutto { get; init; }
}
