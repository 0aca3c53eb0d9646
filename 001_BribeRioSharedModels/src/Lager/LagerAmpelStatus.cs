namespace BribeRio.SharedModels.Lager;

/// <summary>Verfügbarkeits-Ampel fürs Lager.</summary>
public enum LagerAmpelStatus
{
    /// <summary>Wert ≤ 0.</summary>
    NichtVerfuegbar = 0,
    /// <summary>Wert ≤ MIN.</summary>
    Kritisch = 1,
    /// <summary>Meldebestand nicht eingestellt.</summary>
    Warnung = 2,
    /// <summary>Wert &gt; MIN.</summary>
    Ok = 3,
}
