/*
 * Init-only data classes for the Ki analysis assistant: a missing domain with an alternative, how
 * a result is presented, and a document draft built from a customer, a type and its positions.
 * Every string without a nullable type defaults to an empty string, never null.
 */
namespace BribeRio.Database.Analyse.Ki;

/// <summary>Eine fehlende Domaene und eine Alternative dazu.</summary>
public sealed class AnalyseKiFehlendeDomaene
{
    public string Domaene { get; init; } = "";
    public string Alternative { get; init; } = "";
}

public sealed class AnalyseKiDarstellung
{
    public string ErgebnisId { get; init; } = "";
    public string Titel { get; init; } = "";
    public AnalyseKiDarstellungArt Art { get; init; }
    public string? ExportFormat { get; init; }
    public string? DefinitionJson { get; init; }
    public string? Beschreibung { get; init; }
    /// <summary>
    /// Stays null unless set, because no default list is assigned, unlike Positionen in the draft.
    /// </summary>
    public IReadOnlyList<(string Spalte, string Erklaerung)>? SpaltenErklaerungen { get; init; }
}

/// <summary>Position eines Belegentwurfs.</summary>
public sealed class AnalyseKiBelegPosition
{
    public int ProduktId { get; init; }
    public bool IstFreiePosition { get; init; }
    public string? Bezeichnung { get; init; }
    public string? Einheit { get; init; }
    /// <summary>
    /// Defaults to 1, so a position built without a quantity counts once.
    /// </summary>
    public decimal Menge { get; init; } = 1m;
    public decimal? PreisNetto { get; init; }
    public decimal? UstProzent { get; init; }
    /// <summary>Uebersteuert den Nettopreis der Position.</summary>
    public decimal? PreisNettoUeberschreibung { get; init; }
}

/// <summary>Entwurf eines Belegs mit Kunde, Typ und Positionen.</summary>
public sealed class AnalyseKiBelegEntwurf
{
    public int KundeId { get; init; }
    /// <summary>
    /// A draft whose Typ is not set gets the type Angebot, and Positionen starts as an empty list
    /// rather than null.
    /// </summary>
    public string Typ { get; init; } = "Angebot";
    public IReadOnlyList<AnalyseKiBelegPosition> Positionen { get; init; } = [];
}
