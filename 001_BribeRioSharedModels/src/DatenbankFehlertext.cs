/*
 * Reads the "code" and "message" fields out of raw database error text shaped like JSON, without a
 * JSON library. Lesbar gives the message or, failing that, the raw text unchanged.
 * IstFachlicheSperre compares the code with a fixed value. SchluesselFuer maps two known
 * cancellation messages to one translation key, so callers can show a localized text instead.
 */
using System.Text;

namespace BribeRio.SharedModels;

public static class DatenbankFehlertext
{
    private const string FachlicherCode = "P0001";
    private const string StornoNachbearbeitung =
        "Stornierte Vorgaenge koennen nicht nachbearbeitet werden.";
    private const string StornoPositionen =
        "Der Eingangsvorgang ist storniert; seine Positionen sind gesperrt.";

    public const string SchluesselStorniert = "GoodsReceipt.Validation.CancelledCannotBeEdited";

    /// <summary>
    /// Null becomes an empty string; any text without a usable message field, such as plain text,
    /// is returned unchanged.
    /// </summary>
    public static string Lesbar(string? rohtext)
    {
        if (rohtext is null)
        {
            return string.Empty;
        }

        return Meldung(rohtext) ?? rohtext;
    }

    public static bool IstFachlicheSperre(string? rohtext)
        => string.Equals(Feld(rohtext, "code"), FachlicherCode, StringComparison.Ordinal);

    /// <summary>
    /// Example: {"code":"P0001","message":"Stornierte Vorgaenge koennen nicht nachbearbeitet
    /// werden."} returns SchluesselStorniert, and IstFachlicheSperre gives true for the same text.
    /// </summary>
    public static string? SchluesselFuer(string? rohtext)
    {
        if (string.IsNullOrWhiteSpace(rohtext))
        {
            return null;
        }

        string lesbar = Lesbar(rohtext);
        // The messages are matched as substrings with ordinal comparison, so their exact spelling
        // and case must match.
        if (!lesbar.Contains(StornoNachbearbeitung, StringComparison.Ordinal)
            && !lesbar.Contains(StornoPositionen, StringComparison.Ordinal))
        {
            return null;
        }

        return SchluesselStorniert;
    }

    private static string? Meldung(string rohtext)
        => Feld(rohtext, "message");

    /// <summary>
    /// Only text whose first non-whitespace character is '{' is searched, and only the first
    /// occurrence of the quoted field name counts.
    /// </summary>
    private static string? Feld(string? rohtext, string name)
    {
        if (string.IsNullOrWhiteSpace(rohtext))
        {
            return null;
        }

        string text = rohtext.TrimStart();
        if (text.Length == 0 || text[0] != '{')
        {
            return null;
        }

        string suchmuster = "\"" + name + "\"";
        int position = text.IndexOf(suchmuster, StringComparison.Ordinal);
        if (position < 0)
        {
            return null;
        }

        position = text.IndexOf(':', position + suchmuster.Length);
        if (position < 0)
        {
            return null;
        }

        position++;
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }

        // Only string values are read; a number, null or object after the colon gives null.
        if (position >= text.Length || text[position] != '"')
        {
            return null;
        }

        position++;
        StringBuilder wert = new();
        while (position < text.Length)
        {
            char zeichen = text[position];
            // The listed escapes are decoded, and any other escaped character is kept without its
            // backslash; a trailing lone backslash is copied as is.
            if (zeichen == '\\' && position + 1 < text.Length)
            {
                char naechstes = text[position + 1];
                wert.Append(naechstes switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    '"' => '"',
                    '\\' => '\\',
                    '/' => '/',
                    _ => naechstes,
                });
                position += 2;
                continue;
            }

            if (zeichen == '"')
            {
                // An empty string value gives null, so Lesbar falls back to the raw text.
                return wert.Length > 0 ? wert.ToString() : null;
            }

            wert.Append(zeichen);
            position++;
        }

        // Reached when the closing quote is missing, which gives null.
        return null;
    }
}
