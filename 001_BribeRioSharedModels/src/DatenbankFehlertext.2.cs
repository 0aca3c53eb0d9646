/*
 * Pulls single fields out of a database error text shaped like a JSON object. Lesbar returns the
 * "message" value, or the raw text when none can be read. IstFachlicheSperre compares the "code"
 * value with P0001. SchluesselFuer maps messages that contain either cancellation sentence to one
 * fixed translation key. All paths go through the stateless scanner Feld.
 */
using System;
using System.Text;

namespace BribeRio.SharedModels;

public static class DatenbankFehlertext
{
    private const string FachlicherCode = "P0001";
    /// <summary>
    /// Searched as ordinal substrings of the readable message, so case and punctuation must match
    /// exactly.
    /// </summary>
    private const string StornoNachbearbeitung =
        "Stornierte Vorgaenge koennen nicht nachbearbeitet werden.";
    private const string StornoPositionen =
        "Der Eingangsvorgang ist storniert; seine Positionen sind gesperrt.";

    /// <summary>
    /// Stabiler Uebersetzungsschluessel fuer den fachlichen Stornoverstoss.
    /// </summary>
    public const string SchluesselStorniert =
        "GoodsReceipt.Validation.CancelledCannotBeEdited";

    /// <summary>
    /// Liefert den angezeigten Fehlertext als reine textliche Meldung.
    /// Weitere Felder des Fehlertextes bleiben ausgeblendet.
    /// </summary>
    public static string Lesbar(string? rohtext)
    {
        if (rohtext is null)
        {
            // Null input yields an empty string rather than null.
            return string.Empty;
        }

        // Without a readable message field the raw text is returned unchanged, e.g. plain
        // "timeout" stays "timeout".
        return Meldung(rohtext) ?? rohtext;
    }

    /// <summary>
    /// Erkennt den fachlichen Fehler nach SQLSTATE P0001.
    /// </summary>
    public static bool IstFachlicheSperre(string? rohtext)
    {
        // Non-JSON or missing code makes Feld return null, which never equals P0001.
        return string.Equals(
            Feld(rohtext, "code"),
            FachlicherCode,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Liefert den stabilen Uebersetzungsschluessel fuer den fachlichen
    /// Stornoverstoss; sonst <c>null</c>.
    /// </summary>
    public static string? SchluesselFuer(string? rohtext)
    {
        if (string.IsNullOrWhiteSpace(rohtext))
        {
            return null;
        }

        // Lesbar falls back to raw text, so the sentences are also found in plain, non-JSON error
        // texts.
        var lesbar = Lesbar(rohtext);
        return lesbar.Contains(StornoNachbearbeitung, StringComparison.Ordinal) ||
               lesbar.Contains(StornoPositionen, StringComparison.Ordinal)
            ? SchluesselStorniert
            : null;
    }

    private static string? Meldung(string rohtext)
    {
        return Feld(rohtext, "message");
    }

    // Liest ein Textfeld aus einem JSON-foermigen Fehlertext, entmaskiert nur die
    // benoetigten JSON-Escapes und behandelt unbekanntes Eingabeformat als
    // "keine lesbare Meldung".
    private static string? Feld(string? rohtext, string name)
    {
        if (string.IsNullOrWhiteSpace(rohtext))
        {
            return null;
        }

        var trimmed = rohtext.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] != '{')
        {
            return null;
        }

        var key = "\"" + name + "\"";
        // Takes the first occurrence of the quoted key anywhere in the text.
        var keyIndex = trimmed.IndexOf(key, StringComparison.Ordinal);
        if (keyIndex < 0)
        {
            return null;
        }

        var colonIndex = trimmed.IndexOf(':', keyIndex + key.Length);
        if (colonIndex < 0)
        {
            return null;
        }

        var index = colonIndex + 1;
        while (index < trimmed.Length && char.IsWhiteSpace(trimmed[index]))
        {
            index++;
        }

        // Only string values are read; a number such as "code": 1 gives null.
        if (index >= trimmed.Length || trimmed[index] != '"')
        {
            return null;
        }

        index++;
        var builder = new StringBuilder();
        while (index < trimmed.Length)
        {
            var ch = trimmed[index];
            if (ch == '\\' && index + 1 < trimmed.Length)
            {
                var escaped = trimmed[index + 1];
                builder.Append(escaped switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    '/' => '/',
                    _ => escaped
                });
                index += 2;
                continue;
            }

            if (ch == '"')
            {
                // An empty value "" counts as missing, so Lesbar falls back to the raw text.
                return builder.Length > 0 ? builder.ToString() : null;
            }

            builder.Append(ch);
            index++;
        }

        // A value without a closing quote, including one ending in a lone backslash, yields null.
        return null;
    }
}
