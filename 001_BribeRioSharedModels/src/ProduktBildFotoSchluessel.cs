namespace BribeRio.SharedModels;

/// <summary>
/// Der Schlüssel, unter dem zwei Bildzeilen als dasselbe Foto gelten: der Dateiname ohne Pfad, ohne
/// Leerraum am Rand und in Kleinbuchstaben. Leer, wenn kein Name vorliegt.
/// </summary>
public static class ProduktBildFotoSchluessel
{
    public static string Berechne(string? bildName)
    {
        if (string.IsNullOrWhiteSpace(bildName))
            return string.Empty;
        return Path.GetFileName(bildName.Trim().Replace('\\', '/')).Trim().ToLowerInvariant();
    }
}
