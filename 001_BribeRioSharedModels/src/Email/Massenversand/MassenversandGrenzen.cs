namespace BribeRio.SharedModels.Email.Massenversand;

/// <summary>
/// Höchstlängen der Felder von Aussendungen, Zustellzeilen und Abmeldungen.
/// </summary>
public static class MassenversandGrenzen
{
    public const int Name = 200;
    public const int Betreff = 998;
    public const int Html = 8_000_000;
    public const int AnlagenJson = 16_000_000;
    /// <summary>Nur die Vorlageneinstellungen; der Empfaengerplan ist
    /// <see cref="EmpfaengerJson"/>.</summary>
    public const int EinstellungenJson = 20_000;
    public const int EmpfaengerJson = 4_000_000;
    public const int Wer = 200;
    public const int ErstelltVon = 120;

    public const int EmpfaengerName = 300;
    public const int Adresse = 320;
    public const int AdressQuelle = 200;
    public const int Grund = 40;
    public const int FehlerText = 2000;
    public const int Persoenlich = 1000;
    public const int MessageId = 400;
    public const int AbmeldeGrund = 500;

    /// <summary>Schneidet den Text auf die Länge ab; null bleibt null.</summary>
    public static string? Kurz(string? text, int laenge)
    {
        if (text == null)
            return null;

        // Cuts by UTF-16 code units, so a surrogate pair at the limit can be split. Kurz("abcdef",
        // 4) gives "abcd". A negative length throws ArgumentOutOfRangeException.
        return text.Length > laenge ? text.Substring(0, laenge) : text;
    }
}
