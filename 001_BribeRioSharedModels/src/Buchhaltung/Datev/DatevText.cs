namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Text-, Kostenstellen- und BU-Feld des Buchungsstapels.
/// </summary>
public static class DatevText
{
    /// <summary>Hoechstlaenge des Buchungstextfeldes.</summary>
    public const int BuchungstextMax = 60;

    /// <summary>Hoechstlaenge des Kostenstellenfeldes.</summary>
    public const int KostenstelleMax = 36;

    /// <summary>
    /// Verdichtet Whitespace- und Steuerzeichenfolgen auf ein Leerzeichen, entfernt fuehrende
    /// und kuerzt auf <see cref="BuchungstextMax"/> Zeichen.
    /// </summary>
    public static string Buchungstext(string? text)
    {
        var ziel = new System.Text.StringBuilder();
        var trenner = false; // eine Whitespace-Folge — vor dem naechsten steht genau ein Leerzeichen

        foreach (var c in text ?? "")
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                // This is set only once text exists, so leading whitespace is dropped. Trailing
                // whitespace is never written, because the space is added only before a following
                // character.
                trenner = ziel.Length > 0;
                continue;
            }

            if (trenner) ziel.Append(' ');
            trenner = false;
            ziel.Append(c);
        }

        var ergebnis = ziel.ToString();
        // The cut can end on a space, which TrimEnd removes, so the result may be shorter than 60:
        // a cut ending in a space gives 59.
        return ergebnis.Length > BuchungstextMax
            ? ergebnis[..BuchungstextMax].TrimEnd()
            : ergebnis;
    }

    /// <summary>
    /// Nur <c>[A-Za-z0-9_ ]</c>, hoechstens <see cref="KostenstelleMax"/> Zeichen; leer ist erlaubt.
    /// </summary>
    public static bool KostenstelleGueltig(string? wert) =>
        wert is not null && wert.Length <= KostenstelleMax
        && wert.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or ' ');

    /// <summary>
    /// Ein bis vier Ziffern.
    /// </summary>
    public static bool BuGueltig(string? wert) =>
        wert is { Length: >= 1 and <= 4 } && wert.All(char.IsAsciiDigit);
}
