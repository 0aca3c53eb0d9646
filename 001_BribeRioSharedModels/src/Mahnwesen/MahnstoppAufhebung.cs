using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Gemeinsame Form der Notiz, die einen aufgehobenen Mahnstopp festhält;
/// das Wort „Mahnstopp“ darf darin nicht vorkommen.
/// </summary>
public static class MahnstoppAufhebung
{
    public const string Kennung = "Stopp aufgehoben";
    public const int MaxLaenge = 480;

    private const string Format = "dd.MM.yyyy";

    private static readonly Regex Wort = new("mahnstopp", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Must stay in step with Notiz: a dd.MM.yyyy date, an optional parenthesised proof, then a
    /// colon and the carried reason. Singleline lets the reason span several lines.
    /// </summary>
    private static readonly Regex Kopf = new(
        @"^" + Kennung + @" (\d{2}\.\d{2}\.\d{4})(?: \(([^()]*)\))?(?::\s*(.*))?$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <param name="alterGrund">Bisheriger Grund; das Wort „Mahnstopp“ wird darin zu „Stopp“.</param>
    /// <param name="tag">Sachlicher Tag, Datum ohne Uhrzeit.</param>
    /// <param name="wer">Nachweis der Freigabe; leer bleibt der Klammerinhalt weg.</param>
    /// <returns>Die fertige Notiz, höchstens <see cref="MaxLaenge"/> Zeichen.</returns>
    public static string Notiz(string? alterGrund, DateTime tag, string? wer)
    {
        var getragen = Ohne((alterGrund ?? string.Empty).Trim());
        // Parentheses are removed from the proof so that Lies can read it back through [^()]*.
        var nachweis = Ohne((wer ?? string.Empty).Trim()).Replace("(", string.Empty).Replace(")", string.Empty).Trim();

        var text = $"{Kennung} {tag.ToString(Format, CultureInfo.InvariantCulture)}"
                 + (nachweis.Length > 0 ? $" ({nachweis})" : string.Empty)
                 + (getragen.Length > 0 ? $": {getragen}" : string.Empty);

        // Cutting to MaxLaenge can split the carried reason, and Lies then returns the shortened
        // text.
        return text.Length <= MaxLaenge ? text : text[..MaxLaenge].TrimEnd();
    }

    /// <summary>Erkennt eine aufhebende Notiz an ihrem festen Anfang.</summary>
    public static bool IstAufgehoben(string? notiz)
        => (notiz ?? string.Empty).TrimStart().StartsWith(Kennung, StringComparison.OrdinalIgnoreCase);

    /// <summary>Liest Tag, Nachweis und getragenen Grund aus.</summary>
    public static (DateTime? tag, string? nachweis, string getragen) Lies(string? notiz)
    {
        var m = Kopf.Match((notiz ?? string.Empty).Trim());
        if (!m.Success)
            return (null, null, string.Empty);

        // A date with valid digits but an impossible day, such as 31.02.2024, gives a null tag,
        // while proof and reason are still returned.
        var tag = DateTime.TryParseExact(m.Groups[1].Value, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d
                : default(DateTime?);
        var nachweis = m.Groups[2].Success && m.Groups[2].Value.Trim().Length > 0 ? m.Groups[2].Value.Trim() : null;
        var getragen = m.Groups[3].Success ? m.Groups[3].Value.Trim() : string.Empty;

        return (tag, nachweis, getragen);
    }

    /// <summary>Bricht, wenn die Notiz leer oder zu lang ist oder das Wort „Mahnstopp“ enthält.</summary>
    public static void PruefeNotiz(string? notiz)
    {
        if (string.IsNullOrWhiteSpace(notiz) || Wort.IsMatch(notiz) || notiz.Length > MaxLaenge)
            throw new ArgumentException(
                "Die Notiz eines aufgehobenen Stopps darf weder leer sein noch das Wort „Mahnstopp“ enthalten.",
                nameof(notiz));
    }

    private static string Ohne(string text)
    {
        // Repeats because a replacement can form a new match. For example, "mahnmahnstoppstopp"
        // becomes "mahnStoppstopp", then "Stoppstopp".
        while (Wort.IsMatch(text))
            text = Wort.Replace(text, "Stopp");
        return text;
    }
}
