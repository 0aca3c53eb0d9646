namespace BribeRio.SharedModels.Hinweise;

/// <summary>
/// These strings are stored as the source of a hint. Keep the values unchanged.
/// </summary>
public static class HinweisQuellen
{
    /// <summary>Warn: empfehlende Prüfung, gespeichert werden kann.</summary>
    public const string Pruefung = "pruefung";

    /// <summary>E: aus der Dokumentanalyse sicher erkannt.</summary>
    public const string Erkennung = "erkennung";

    /// <summary>H: bereits bekannt gewesen. Verfeinerung aus Archiv 12.2.53.</summary>
    public const string Historie = "historie";

    /// <summary>O: von der lokalen BribeRio-KI geliefert.</summary>
    public const string Omni = "omni";

    /// <summary>Tn151: deterministische Belegauswertung der gebuchten Rechnung.</summary>
    public const string Analyse = "analyse";
}
