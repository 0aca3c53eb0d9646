using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Regel: Bestand an gesperrten Orten ist für <b>kurzfristigen</b> Verkauf gesperrt.
/// </summary>
public static class Sperrbestand
{
    /// <summary>True, wenn der Ort (ggf. auch über seinen Lagerplatz-Typ) als gesperrt gilt.</summary>
    public static bool IstGesperrt(LagerOrt ort)
    {
        // A null location counts as not blocked; Aktiv being null is not treated as inactive, only
        // an explicit false is.
        return ort != null && (
            (ort.Aktiv == false)
            || ort.LagerplatzStatusEnum == LagerplatzStatus.Gesperrt
            || ort.LagerplatzStatusEnum == LagerplatzStatus.Wartung
            || ort.LagerplatzStatusEnum == LagerplatzStatus.Archiviert
            || ort.LagerArt == Enums.LagerArt.Sperrlager
            || ort.LagerplatzTypEnum == LagerplatzTyp.SperrlagerMobil
            || ort.LagerplatzTypEnum == LagerplatzTyp.SperrlagerFix);
    }
}
