using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Klassifiziert die Bestandsampel.
/// </summary>
public static class LagerAmpelClassifier
{
    /// <summary>
    ///   Nicht verfuegbar — Bestand null oder negativ
    ///   Ok — kein Mindestbestand definiert oder Bestand mehr als 20 % ueber dem Mindestbestand
    ///   Kritisch — Bestand unter dem Mindestbestand
    ///   Warnung — Bestand bis 20 % ueber dem Mindestbestand
    /// </summary>
    public static LagerAmpelStatus Classify(int bestand, int mindestbestand)
    {
        // Checked before the minimum, so zero or negative stock is never Ok, even without a
        // minimum.
        if (bestand <= 0)
        {
            return LagerAmpelStatus.NichtVerfuegbar;
        }

        if (mindestbestand <= 0)
        {
            return LagerAmpelStatus.Ok;
        }

        if (bestand < mindestbestand)
        {
            return LagerAmpelStatus.Kritisch;
        }

        // The 20 % band uses double arithmetic, so no int overflow. With minimum 10: 10–12 is
        // Warnung and 13 is Ok.
        return bestand <= mindestbestand * 1.2 ? LagerAmpelStatus.Warnung : LagerAmpelStatus.Ok;
    }
}
