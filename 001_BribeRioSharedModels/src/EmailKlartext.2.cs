using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;

namespace BribeRio.SharedModels;

/// <summary>
/// Reduziert Mail-Körper auf reinen Klartext.
/// </summary>
public static class EmailKlartext
{
    /// <summary>
    /// Nimmt den Text-Koerper, faellt sonst auf den in Text
    /// umgewandelten HTML-Koerper zurueck und raeumt das Ergebnis auf.
    /// </summary>
    public static string Aus(string bodyText, string bodyHtml)
    {
        // Whitespace-only text counts as missing, so the HTML body is used instead.
        var basis = !string.IsNullOrWhiteSpace(bodyText)
            ? bodyText
            : HtmlZuText(bodyHtml);
        return Aufraeumen(basis);
    }

    /// <summary>
    /// Reduziert HTML-Markup auf reinen Text. Blockelemente werden als
    /// Zeilenumbrueche erhalten, alle anderen Tags entfernt,
    /// HTML-Entities anschliessend aufgeloest.
    /// </summary>
    public static string HtmlZuText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "";

        // Removes these blocks together with their content. The backreference pairs each closing
        // tag with its opening tag. This step must run before the generic tag strip, or script and
        // style text would remain.
        string ohneSkript = Regex.Replace(
            html,
            "<(script|style|head)\\b.*?</\\1\\s*>",
            "",
            RegexOptions.IgnoreCase | RegexOptions.Singleline,
            TimeSpan.FromSeconds(1));

        // Every pattern has a one-second limit. Exceeding it throws RegexMatchTimeoutException.
        string umbreuche = Regex.Replace(
            ohneSkript,
            "<br\\s*/?>",
            "\n",
            RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));
        umbreuche = Regex.Replace(
            umbreuche,
            "</(p|div|tr|li|h[1-6]|table|blockquote)\\s*>",
            "\n",
            RegexOptions.IgnoreCase,
            TimeSpan.FromSeconds(1));

        string text = Regex.Replace(
            umbreuche,
            "<[^>]+>",
            "",
            RegexOptions.None,
            TimeSpan.FromSeconds(1));

        // Decoding comes last, so an encoded "<" in the text is not taken for a tag and removed.
        return WebUtility.HtmlDecode(text);
    }

    /// <summary>
    /// Zeilenenden normieren, Zeilenendleerraum entfernen,
    /// hoechstens eine Leerzeile in Folge behalten.
    /// </summary>
    public static string Aufraeumen(string text)
    {
        // text must not be null. "\r\n" is replaced before a lone "\r", so a Windows line end
        // becomes one newline rather than two.
        IEnumerable<string> zeilen = text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select((z) => z.TrimEnd().Replace('\u00A0', ' '));

        string mit1Umbruch = string.Join('\n', zeilen);
        // Caps blank lines at one, e.g. "a\n\n\n\nb" becomes "a\n\nb".
        string geklatscht = Regex.Replace(
            mit1Umbruch,
            "\\n{3,}",
            "\n\n",
            RegexOptions.None,
            TimeSpan.FromSeconds(1));

        return geklatscht.Trim();
    }
}
