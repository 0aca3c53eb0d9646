namespace BribeRio.SharedModels.Befunde;

using System.Text.Json.Serialization;

/// <summary>Die Befundstufen einer strukturiert geprüften Auffälligkeit (vgl. INV-4).</summary>
public static class Befundstufe
{
    /// <summary>
    /// Rang compares these exact strings case-sensitively, so "Hoch", "HOCH", null or any other
    /// value ranks 0, below Niedrig at 1. Changing a value here changes how levels that were
    /// already stored or serialized are ranked.
    /// </summary>
    public const string Hoch = "hoch";
    public const string Mittel = "mittel";
    public const string Niedrig = "niedrig";

    /// <summary>Rangfolge einer Stufe; unbekannte Stufen zählen als nichtig.</summary>
    public static int Rang(string stufe) => stufe switch
    {
        Hoch => 3,
        Mittel => 2,
        Niedrig => 1,
        _ => 0,
    };
}

/// <summary>
/// Die geprüften fachlichen Bereiche. Ein Befund berechtigt nur
/// innerhalb seines Bereichs zu einer Schlussfolgerung.
/// </summary>
public static class Befundbereich
{
    public const string Lager = "lager";
    public const string Reservierungen = "reservierungen";
    public const string Lieferungen = "lieferungen";
    public const string Eingangsrechnungen = "eingangsrechnungen";
    public const string Zahlungen = "zahlungen";
    public const string Produkte = "produkte";
    public const string Kunden = "kunden";
    public const string Belege = "belege";
    public const string Bank = "bank";

    /// <summary>
    /// Each area constant appears here exactly once. A new area also has to be added here, or it
    /// will be missing from this list.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Lager, Reservierungen, Lieferungen, Eingangsrechnungen,
        Zahlungen, Produkte, Kunden, Belege, Bank,
    ];
}

/// <summary>
/// Ein Sprungziel ('hier springen'): bewusst KEIN Boolean 'navigierbar',
/// sondern eine typisierte Adresse — das UI baut Werkzeug, Filter und Zeilenfokus
/// selbst. 'LagerortId' ist bei einem Lagerort die 'usys.Lagerort.Id' selbst.
/// </summary>
/// <remarks>
/// 'Feld' ist optional und wird nur per Initialisierer gesetzt; bleibt es null,
/// entfällt das Feld in der Serialisierung.
/// </remarks>
public sealed record Sprungziel(
    string Art,
    int Id,
    int? LagerortId,
    string Werkzeug)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Feld { get; init; }
}

/// <summary>Ein gelieferter Kennzahlen-Wert (INV-4, vom Code bestimmt).</summary>
public sealed record Kennzahl(string Name, decimal Wert, string Einheit);

/// <summary>
/// Ein geprüftes fachliches Objekt, auf das ein Befund zeigt (z.B. eine
/// Reservierung, ein Lieferavis) — frei von EF-Abhängigkeit.
/// </summary>
public sealed record Befundobjekt(string Typ, int Id, string Nr, string Name);
