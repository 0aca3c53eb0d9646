namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Einer der sechs Schritte der Inventur.
/// </summary>
public enum InventurSchritt
{
    Starten,

    Zaehlen,

    ZurPruefungGeben,

    Zurueckweisen,

    Abschliessen,

    Stornieren,
}

/// <summary>Ein Recht, das ein Inventurschritt verlangt.</summary>
public enum InventurRecht
{
    /// <summary>
    /// Numbers differ from InventurSchritt for the same names, so never cast between the two.
    /// </summary>
    Starten,
    Pruefen,
    Abschliessen,
    Stornieren,
}
