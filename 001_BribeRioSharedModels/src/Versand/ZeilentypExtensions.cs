using System;

namespace BribeRio.SharedModels.Versand;

/// <summary>Zeilentyp einer Belegzeile, getrimmt und ohne Beachtung der Groß-/Kleinschreibung verglichen.</summary>
public static class ZeilentypExtensions
{
    public static bool IstLeerzeile(DokumentPositionSnapshot pos)
        => string.Equals(pos?.Zeilentyp?.Trim(), "Leerzeile", StringComparison.OrdinalIgnoreCase);

    public static bool IstVersand(DokumentPositionSnapshot pos)
        => string.Equals(pos?.Zeilentyp?.Trim(), "Versand", StringComparison.OrdinalIgnoreCase);
}
