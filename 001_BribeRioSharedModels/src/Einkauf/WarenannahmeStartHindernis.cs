namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Maschinenlesbarer Grund, warum eine Bestellung nicht in die Warenannahme übernommen werden darf.
/// </summary>
public enum WarenannahmeStartHindernis
{
    /// <summary>
    /// Keines at zero means a default value reports no obstacle to starting goods receipt.
    /// </summary>
    Keines = 0,
    Storniert = 1,
    Abgeschlossen = 2,
    NochNichtBestellt = 3,
    NichtsOffen = 4,
}
