/*
 * Sets the status after saving, turning None or no choice into Geprueft, and tells which statuses
 * may be offered for selection.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

public static class KorrekturZielstatus
{
    public static Korrekturstatus NachDemSpeichern(Korrekturstatus? gewaehlt)
        => gewaehlt is Korrekturstatus.None or null
            ? Korrekturstatus.Geprueft
            : gewaehlt.Value;

    public static bool IstWaehlbar(Korrekturstatus status)
        => status != Korrekturstatus.None && status != Korrekturstatus.LegacyUnbekannt;
}
