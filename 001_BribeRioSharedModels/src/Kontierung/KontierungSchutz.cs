namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Schutz bestaetigter Kontierung vor automatischer Veraenderung.
///
/// Eine Kontierung gilt als geschuetzt, wenn sie bestaetigt ist oder ihre
/// Quelle "Benutzer" oder "Migration" nennt.
/// </summary>
public static class KontierungSchutz
{
    public static bool IstKiGeschuetzt(LineKontierung z)
    {
        if (z.IstBestaetigt) return true;
        // A null source never protects. The match is a case-insensitive substring, so "Benutzer
        // (Import)" also protects.
        return (z.Quelle?.IndexOf("Benutzer", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
            || (z.Quelle?.IndexOf("Migration", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }
}
