using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Hinweise;

/// <summary>
/// Datensatz, zu dem ein Hinweis gehört.
/// Beispiele für Art: Auftrag, Material, Kompensation, Verlust, Personal, Zeiterfassung.
/// </summary>
public sealed record HinweisDatensatz(
    string Art,
    string Id,
    string Anzeige
)
{
    /// <summary>
    /// Shared default with empty fields, so Pruefhinweis.Datensatz is never null by default. Record
    /// equality is by value, so any record with three empty strings equals this one.
    /// </summary>
    public static readonly HinweisDatensatz Unbekannt = new("", "", "");
}


/// <summary>
/// UI-Ziel für Navigation und Hervorhebung.
/// Beispiele:
/// Auftrag / NavigatorTab / 5
/// Workflow / Punkt / ERT_ART
/// Material / Zeile / 42
/// Kompensation / Zeile / 7
/// Zeiterfassung / Zeile / 2026-07-01:1234
/// </summary>
public sealed record HinweisZiel(
    string Art,
    string Id
)
{
    /// <summary>
    /// Optional refinements of the target. Null means not set.
    /// </summary>
    public string? Feld { get; init; }

    public int? Position { get; init; }

    public string? PositionSchluessel { get; init; }

    public string? Lauf { get; init; }
}


/// <summary>
/// Vergleichswert unter einem Hinweis.
/// Beispiele:
/// Name = "Auftrag", Wert = "#1234"
/// Name = "Zeit", Wert = "01.05.2026 07:02"
/// Name = "Material", Wert = "geplant 10, Ist 12"
/// </summary>
public sealed record HinweisVergleichswert(
    string Name,
    string Wert
);


/// <summary>
/// Zentraler Prüfhinweis.
/// Alle Prüfungen erzeugen dieses Format.
/// UI entscheidet danach nur noch, wie Schwere dargestellt wird.
/// </summary>
public sealed record Pruefhinweis
{
    public string Code { get; init; } = "";

    public HinweisSchwere Schwere { get; init; }

    public string Titel { get; init; } = "";

    public string Begruendung { get; init; } = "";

    public HinweisDatensatz Datensatz { get; init; } = HinweisDatensatz.Unbekannt;

    /// <summary>
    /// Each hint gets its own empty target instance, but these still compare equal by value.
    /// </summary>
    public HinweisZiel Ziel { get; init; } = new("", "");

    public bool SperrtSpeichern { get; init; }

    public string Quelle { get; init; } = "pruefung";

    /// <summary>
    /// Defaults to an empty array rather than null. Record equality compares this list by
    /// reference, so hints with equal values in different lists are not equal.
    /// </summary>
    public IReadOnlyList<HinweisVergleichswert> Vergleich { get; init; }
        = Array.Empty<HinweisVergleichswert>();
}
