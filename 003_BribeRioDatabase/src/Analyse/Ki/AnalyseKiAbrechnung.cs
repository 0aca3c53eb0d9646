namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Maschinenlesbare Abrechnungs-Fehlerkodes fuer den KI-Assistenten. Abrechnungs-Ausnahmen
/// tragen den Kode in <see cref="System.Exception.Data"/> unter dem Schluessel
/// <see cref="FehlerCodeSchluessel"/>.
/// </summary>
public static class AnalyseKiAbrechnung
{
    public const string FehlerCodeSchluessel = "BribeRio.Ki.Code";
    public const string GuthabenLeer = "guthaben_leer";
    public const string SchluesselAndererInhalt = "schluessel_anderer_inhalt";

    /// <summary>
    /// Returns null for a null exception, for a missing key, or when the stored value is not a
    /// string.
    /// </summary>
    public static string? CodeVon(Exception? ex) => ex?.Data[FehlerCodeSchluessel] as string;
}
