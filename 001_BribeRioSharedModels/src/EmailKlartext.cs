/*
 * Turns a message body into tidy plain text. A non-blank text body is used as is, otherwise the
 * HTML body is reduced to text, and either result is normalised by Aufraeumen.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels;

/// <summary>Reiner Klartext für Entwurf-UI und SMTP.</summary>
public static class EmailKlartext
{
    public static string Aus(string? bodyText, string? bodyHtml)
        => Aufraeumen(!string.IsNullOrWhiteSpace(bodyText) ? bodyText : HtmlZuText(bodyHtml));

    public static string HtmlZuText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Drops script, style and head blocks together with their content, matching lazily across
        // lines. Each regex here throws RegexMatchTimeoutException if it runs longer than one
        // second.
        string ohneCode = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromSeconds(1));
        string mitZeilen = Regex.Replace(ohneCode, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        mitZeilen = Regex.Replace(mitZeilen, @"</(p|div|tr|li|h[1-6]|table|blockquote)\s*>", "\n", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        string keineTags = Regex.Replace(mitZeilen, "<[^>]+>", "", RegexOptions.None, TimeSpan.FromSeconds(1));
        // Decoding runs last so that encoded brackets such as &lt;b&gt; survive as literal text
        // instead of being stripped as tags.
        return WebUtility.HtmlDecode(keineTags);
    }

    public static string Aufraeumen(string text)
    {
        var zeilen = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(z => z.TrimEnd().Replace('\u00A0', ' '));
        // Collapses runs of three or more newlines into one blank line, then trims the ends. For
        // example 'a  \r\n\r\n\r\nb' becomes 'a\n\nb'.
        return Regex.Replace(string.Join('\n', zeilen), @"\n{3,}", "\n\n", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim();
    }
}
