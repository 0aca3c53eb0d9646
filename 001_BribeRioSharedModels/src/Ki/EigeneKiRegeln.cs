namespace BribeRio.SharedModels.Ki;

/// <summary>
/// Die Auswertung des Schalters "Eigene KI im Browser".
/// </summary>
public static class EigeneKiRegeln
{
    /// <summary>
    /// Nur das ausdrueckliche <c>false</c> verbietet; ein unbekannter Wert (<c>null</c>)
    /// erlaubt.
    /// </summary>
    public static bool Erlaubt(bool? wert)
        => wert != false;

    /// <summary>
    /// Den gespeicherten Schalter in die Zielkonfiguration zuruecklegen, damit ein Speichern
    /// der uebrigen Einstellungen ihn nicht veraendert.
    /// </summary>
    /// <param name="ziel">Das Objekt, das gespeichert wird.</param>
    /// <param name="gespeichert">Die geladene Konfiguration, <c>null</c> wenn es noch keine gibt.</param>
    public static void Behalte(AppConfig? ziel, AppConfig? gespeichert)
    {
        // With no target there is nothing to set, and with the same object the value is already in
        // place.
        if (ziel is null || ReferenceEquals(ziel, gespeichert))
        {
            return;
        }
        // Without a stored configuration the switch becomes null, which Erlaubt reads as allowed.
        ziel.EigeneKiImBrowser = gespeichert?.EigeneKiImBrowser;
    }
}
