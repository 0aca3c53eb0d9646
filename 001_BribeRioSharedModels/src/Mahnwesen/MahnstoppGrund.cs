using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Auswahl der Gründe für einen Mahnstopp; Speichertext als Festwertliste mit optionalem Zusatz.
/// </summary>
/// <remarks>
/// Frei sind allein die <see cref="Sonstiges"/>-Notiz und der Zusatz hinter den vorbereiteten Texten.
/// </remarks>
public static class MahnstoppGrund
{
    public const string Insolvenz = "insolvenz";
    public const string InkassoAnwalt = "inkasso_anwalt";
    public const string Mahnverfahren = "mahnverfahren";
    public const string Ratenzahlung = "ratenzahlung";
    public const string Streit = "streit";
    public const string Sonstiges = "sonstiges";

    /// <summary>Feste Trennung zwischen vorbereiteter Quelle und freier Anmerkung; kein Nutzertext.</summary>
    public const string Trenner = " – ";

    /// <summary>Obergrenze der freien Anmerkung, damit die Notiz im Mahnbrief nicht ausufert.</summary>
    public const int MaxZusatzLaenge = 240;

    /// <summary>Festwerte in Reihenfolge der Auswahl; die Schlüssel sind stabil.</summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        Insolvenz, InkassoAnwalt, Mahnverfahren, Ratenzahlung, Streit, Sonstiges
    ];

    /// <summary>
    /// Sonstiges has no entry here. That is what makes Speichertext return null and BrauchtZusatz
    /// return true for it and for unknown keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Texte = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Insolvenz] = "Insolvenz",
        [InkassoAnwalt] = "An Inkasso/Anwalt übergeben",
        [Mahnverfahren] = "Gerichtliches Mahnverfahren",
        [Ratenzahlung] = "Ratenzahlung/Stundung",
        [Streit] = "Reklamation/Streit"
    };

    /// <summary>
    /// Reading accepts the own separator plus a plain hyphen and a colon, but writing only ever
    /// uses Trenner.
    /// </summary>
    private static readonly string[] Trennzeichen = { Trenner, " - ", ": " };

    /// <summary>Speichertext der Festwerte; <c>null</c> bei <see cref="Sonstiges"/> (keine Festwert-Quelle).</summary>
    public static string? Speichertext(string? schluessel)
        => schluessel != null && Texte.TryGetValue(schluessel, out var text) ? text : null;

    /// <summary>Ob eine freie Anmerkung Pflicht ist; bei <see cref="Sonstiges"/> trägt sie den Wortlaut.</summary>
    public static bool BrauchtZusatz(string? schluessel) => Speichertext(schluessel) == null;

    /// <summary>Baut den zu schreibenden Grund; der Zusatz wird getrimmt, gekürzt und hinter den Festwert gesetzt.</summary>
    public static string Baue(string? schluessel, string? zusatz)
    {
        var zusatzText = (zusatz ?? string.Empty).Trim();
        // The note is trimmed before being cut to MaxZusatzLaenge, and trailing spaces left by the
        // cut are removed.
        if (zusatzText.Length > MaxZusatzLaenge)
            zusatzText = zusatzText[..MaxZusatzLaenge].TrimEnd();

        var text = Speichertext(schluessel);
        // For Sonstiges or an unknown key only the note is stored, which may be an empty string.
        if (text is null) return zusatzText;
        return zusatzText.Length == 0 ? text : text + Trenner + zusatzText;
    }

    /// <summary>Schlüssel eines gespeicherten Grundes; ein freier Grund kommt als <see cref="Sonstiges"/>.</summary>
    public static string Erkenne(string? grund) => Zerlege(grund).schluessel;

    /// <summary>Freie Anmerkung hinter einem vorbereiteten Grund; leer bei reinem Festwert.</summary>
    public static string Zusatz(string? grund) => Zerlege(grund).zusatz;

    private static (string schluessel, string zusatz) Zerlege(string? grund)
    {
        var text = (grund ?? string.Empty).Trim();
        // Matching is case-insensitive. A reason equal to a fixed text, or starting with it plus a
        // separator, maps to that key.
        foreach (var (schluessel, speichertext) in Texte)
        {
            if (string.Equals(text, speichertext, StringComparison.OrdinalIgnoreCase))
                return (schluessel, string.Empty);

            foreach (var trenner in Trennzeichen)
            {
                if (text.StartsWith(speichertext + trenner, StringComparison.OrdinalIgnoreCase))
                    return (schluessel, text[(speichertext.Length + trenner.Length)..].Trim());
            }
        }
        // Anything else, including an empty reason, reads as Sonstiges with the whole trimmed text
        // as the note.
        return (Sonstiges, text);
    }
}
