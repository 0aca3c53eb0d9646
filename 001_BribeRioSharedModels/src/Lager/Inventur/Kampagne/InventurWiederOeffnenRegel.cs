namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
///     Die Regeln für die Begründung beim Wiederöffnen einer abgeschlossenen Inventur.
/// </summary>
public static class InventurWiederOeffnenRegel
{
    /// <summary>
    ///     Die geringste Zahl an Zeichen in der Begründung des Wiederöffnens.
    /// </summary>
    public const int BegruendungMinimum = 10;

    /// <summary>
    ///     Die höchste Zahl an Zeichen in der Begründung des Wiederöffnens.
    /// </summary>
    public const int BegruendungMaximum = 1000;

    /// <summary>
    ///     Schneidet den Leerraum am Rand ab; eine fehlende Begründung gilt als leer.
    /// </summary>
    public static string Normiere(string begruendung)
    {
        return (begruendung ?? "").Trim();
    }

    /// <summary>
    ///     Zählt die Zeichen der normierten Begründung als Unicode-Kodierpunkte, nicht als
    ///     UTF-16-Einheiten.
    /// </summary>
    public static int Laenge(string begruendung)
    {
        // A character outside the Basic Multilingual Plane is two UTF-16 units but counts as one
        // here.
        return Normiere(begruendung).EnumerateRunes().Count();
    }

    /// <summary>
    ///     Der Fehlerhinweis einer untauglichen Begründung, <c>null</c> bei einer tauglichen.
    /// </summary>
    public static string Pruefe(string begruendung)
    {
        var sauber = Normiere(begruendung);
        // Empty input is checked first, so a missing reason gets its own message instead of the
        // minimum-length one.
        if (sauber.Length == 0) return "Bitte begründen, warum die abgeschlossene Inventur wieder geöffnet wird.";
        if (Laenge(sauber) < BegruendungMinimum)
            return $"Die Begründung muss mindestens {BegruendungMinimum} Zeichen lang sein.";
        if (sauber.Length > BegruendungMaximum)
            return $"Die Begründung darf höchstens {BegruendungMaximum} Zeichen lang sein.";
        return null;
    }
}
