namespace BribeRio.SharedModels.Email;

/// <summary>
/// Maschinenlesbare Art eines Abrufabbruchs am Postfach, damit maschinelle Aufrufer
/// entscheiden koennen, ohne die Ergebnis-Texte zu lesen. Die Werte sind fest vergeben.
/// </summary>
public enum PostfachAbrufArt
{
    /// <summary>Das Mailserver-Passwort fehlt — der Abruf ist nicht loesbar.</summary>
    PasswortFehlt = 0,

    /// <summary>Das Postfach ist dauerhaft gesperrt — maschinelle Abrufe sind verboten.</summary>
    Gesperrt = 1,

    /// <summary>Die Abrufverbindung ist gescheitert (Ziel, Anmeldung, Postfachwahl, Protokoll).</summary>
    Fehlgeschlagen = 2,

    /// <summary>Ein Ordner wurde nicht gelesen, der Abruf ist aber nicht komplett gescheitert.</summary>
    Teilfehler = 3,
    AnmeldungAbgelehnt = 4,
}
