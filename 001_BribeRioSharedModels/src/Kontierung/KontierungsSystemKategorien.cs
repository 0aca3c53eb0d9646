namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Systemkategorien, die nicht im manuellen Bearbeitungsdialog erscheinen.
///
/// Die CUISINE-Kategorien 900 (Verbindlichkeiten aus Lieferungen und
/// Leistungen) und 301 (Postbank Zahlungsausgänge) sind Buchungsziele, nicht
/// individuell gepflegte Kategorien. Die Zahlungen laufen über Bank-CSV,
/// offene Posten und den Kontoauszug (ZPSTB 7-2.8).
/// </summary>
public static class KontierungsSystemKategorien
{
    /// <summary>
    /// These are marker strings, not category numbers. They are compared as exact strings, so keep
    /// the double underscores and the case.
    /// </summary>
    public const string OffenVerbindlichkeit = "__OFFEN_VERBINDLICHKEIT__";
    public const string BezahltBank = "__BEZAHLT_BANK__";
}
