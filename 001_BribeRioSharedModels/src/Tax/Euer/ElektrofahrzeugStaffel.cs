namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die erhöhte AfA für Elektrofahrzeuge als befristete Abschreibungsstaffel:
/// angeschafft vom 1. Juli 2025 bis zum 31. Dezember 2027.
/// </summary>
public static class ElektrofahrzeugStaffel
{
    /// <summary>Die erste und letzte Anschaffung, für die die Staffel gilt.</summary>
    public static readonly DateTime Von = new(2025, 7, 1);
    /// <summary>
    /// Bis is midnight at the start of 31 December 2027, so comparing it with a full timestamp
    /// would drop purchases made later that day.
    /// </summary>
    public static readonly DateTime Bis = new(2027, 12, 31);

    /// <summary>
    /// Die Sätze der Staffel in Prozent, vom ersten Jahr an.
    /// </summary>
    public static IReadOnlyList<decimal> Saetze { get; } =
        Array.AsReadOnly(new decimal[] { 75, 10, 5, 5, 3, 2 });

    /// <summary>
    /// Gilt die Staffel für eine Anschaffung an diesem Tag? Stichtag ist der Tag der
    /// Anschaffung; die Uhrzeit ist ohne Bedeutung.
    /// </summary>
    public static bool Gilt(DateTime anschaffung)
    {
        // Dropping the time keeps a purchase at 18:00 on 31 December 2027 inside the range.
        var tag = anschaffung.Date;
        return tag >= Von && tag <= Bis;
    }
}
