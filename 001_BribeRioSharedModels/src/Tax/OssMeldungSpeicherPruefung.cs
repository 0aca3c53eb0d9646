using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Letzte Absicherung vor dem Speichern einer Meldung: Jahr und Quartal
/// müssen einen gültigen Besteuerungszeitraum bilden.
/// </summary>
public static class OssMeldungSpeicherPruefung
{
    public static void Pruefe(OssReturn meldung)
    {
        if (meldung == null)
            throw new ArgumentNullException(nameof(meldung));

        // Rejects, for example, 2024/Q0, 2024/Q5 and any year of 0 or below; the year has no upper
        // bound.
        if (meldung.Jahr <= 0 || meldung.Quartal is < 1 or > 4)
        {
            throw new InvalidOperationException(
                $"Ungueltiger Besteuerungszeitraum {meldung.Jahr}/Q{meldung.Quartal}. " +
                "Eine so abgelegte Meldung waere ueber keine Quartalsansicht auffindbar.");
        }
    }
}
