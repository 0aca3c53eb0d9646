namespace BribeRio.SharedModels;

/// <summary>
/// Regeln zur Bestätigung des Kontenrahmens.
///
/// Die Datenbank und die Ablage auf diesem Rechner dürfen nicht
/// auseinanderlaufen: ist die Auswahl in der Datenbank bestätigt,
/// ist sie ab dann verbindlich.
/// </summary>
public static class KontenrahmenRegeln
{
    /// <summary>
    /// Behält in <paramref name="ziel"/> die Bestätigung aus
    /// <paramref name="datenbank"/>: ist nur die Datenbank bestätigt,
    /// werden Kontenrahmen und Bestätigung zusammen übernommen.
    /// </summary>
    public static void BehalteBestaetigung(AppConfig ziel, AppConfig datenbank)
    {
        if (ziel == null || datenbank == null || ReferenceEquals(ziel, datenbank)) return;
        // A confirmed target is left as is, even if its Kontenrahmen differs from the database.
        if (!datenbank.KontenrahmenBestaetigt || ziel.KontenrahmenBestaetigt) return;

        // Both values are copied together so the confirmation never sits on a different selection.
        ziel.Kontenrahmen = datenbank.Kontenrahmen;
        ziel.KontenrahmenBestaetigt = true;
    }
}
