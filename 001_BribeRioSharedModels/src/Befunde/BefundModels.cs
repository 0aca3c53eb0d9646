namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Stufe einer Abweichung. Die Werte stehen exakt so in der Datenbank. Als Konstanten statt
/// als Enum, aus demselben Grund wie <see cref="Befundbereich"/>: eine angehobene
/// Desktop-Version darf einen weiteren Wert bringen, ohne dass bestehende Versionen auf eine
/// unbekannte Zahl liefen.
/// </summary>
public static class Befundstufe
{
    /// <summary>
    /// Rang compares these strings exactly and case-sensitively. "Hoch" or "HOCH" from the database
    /// therefore ranks 0, below Niedrig.
    /// </summary>
    public const string Hoch = "hoch";
    public const string Mittel = "mittel";
    public const string Niedrig = "niedrig";

    /// <summary>Rangordnung: höher ist dringlicher. Ein unbekannter Wert rangiert ganz unten,
    /// statt eine Auflistung zu sprengen.</summary>
    public static int Rang(string stufe) => stufe switch
    {
        Hoch => 3,
        Mittel => 2,
        Niedrig => 1,
        _ => 0,
    };
}

/// <summary>
/// Fachlicher Bereich einer Buchhaltungs-Abweichung. Die Werte stehen exakt so in der Datenbank:
/// <c>lager</c>, <c>reservierungen</c>, <c>lieferungen</c>, <c>eingangsrechnungen</c>,
/// <c>zahlungen</c>, <c>produkte</c>, <c>kunden</c>, <c>belege</c>.
/// </summary>
/// <remarks>
/// Als Konstanten statt als Enum BEWUSST: eine angehobene Desktop-Version toleriert weitere
/// Bereiche, ohne dass bestehende Versionen an einem unbekannten Enum-Wert scheitern.
/// </remarks>
public static class Befundbereich
{
    /// <summary>
    /// These strings are the stored values, so renaming a constant leaves existing rows unmatched.
    /// Add new areas here and also in Alle.
    /// </summary>
    public const string Lager = "lager";
    public const string Reservierungen = "reservierungen";
    public const string Lieferungen = "lieferungen";
    public const string Eingangsrechnungen = "eingangsrechnungen";
    public const string Zahlungen = "zahlungen";
    public const string Produkte = "produkte";
    public const string Kunden = "kunden";
    /// <summary>
    /// Alle is listed by hand and is not derived from the constants, so a new constant missing from
    /// it is absent from every enumeration.
    /// </summary>
    public const string Belege = "belege";

    /// <summary>Alle bekannten Bereiche.</summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Lager, Reservierungen, Lieferungen, Eingangsrechnungen,
        Zahlungen, Produkte, Kunden, Belege,
    ];
}
