namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Zeilencontainer für eine Auftragsposition. Spiegelt die Spalten der Tabelle <c>btf_auftrag_positionen</c>.
/// </summary>
public sealed record EditorPosition
{
    /// <summary>Laufende Positionsnummer im Auftrag (<c>position_nr</c>).</summary>
    public int Nr { get; init; }
    /// <summary>Client-seitiger Schlüssel. Leerstring = neue Position.</summary>
    public string Schluessel { get; init; } = "";
    /// <summary>Positionsart (Wert der <c>position_art</c>-Spalte).</summary>
    public string Art { get; init; } = "artikel";
    /// <summary>
    /// Nullable, so an unset product stays distinct from id 0.
    /// </summary>
    public int? ProduktId { get; init; }
    public string? ArtikelNr { get; init; }
    public string? Bezeichnung { get; init; }
    public string? Beschreibung { get; init; }
    public string? Hersteller { get; init; }
    public string? Zustand { get; init; }
    public string? Seriennummer { get; init; }
    /// <summary>
    /// Decimal, so fractional quantities such as 2.5 are allowed.
    /// </summary>
    public decimal Menge { get; init; }
    public string Einheit { get; init; } = "Stück";
    /// <summary>
    /// Nothing here keeps this in step with PreisBrutto.
    /// </summary>
    public decimal PreisNetto { get; init; }
    public decimal PreisBrutto { get; init; }
    public decimal RabattProzent { get; init; }
    public decimal UstProzent { get; init; }
    /// <summary>
    /// Stored values only; nothing here recomputes them from Menge, prices, RabattProzent or
    /// UstProzent.
    /// </summary>
    public decimal SummeNetto { get; init; }
    public decimal SummeBrutto { get; init; }
    public string? QuellPositionId { get; init; }
}
