/*
 * Builds stock warning texts from a translation key and a German default text. A translator passed
 * to the call takes priority over the static Uebersetzer, and with neither the default is used.
 * Because of these fallbacks the public methods always return a usable text.
 */
using System.Globalization;

namespace BribeRio.SharedModels;

public static class BestandsWarnungTexte
{
    public const string MangelSchluessel = "Products.StockHint.Shortage";
    public const string LeerSchluessel = "Products.StockHint.NoneLeft";
    public const string KritischSchluessel = "Products.StockHint.Critical";

    public const string MangelVorgabe = "Nicht genug Bestand. Benoetigt: {0}, Verfuegbar: {1}.";
    public const string LeerVorgabe = "Kein Bestand mehr verfuegbar.";
    public const string KritischVorgabe = "Bestand kritisch. Verfuegbar: {0}.";

    /// <summary>
    /// Process-wide fallback translator, called with the key and the default text; any caller can
    /// replace it, and later calls use the new value.
    /// </summary>
    public static Func<string, string, string>? Uebersetzer { get; set; }

    /// <summary>
    /// Example without a translator: Mangel(5, 2) gives "Nicht genug Bestand. Benoetigt: 5,
    /// Verfuegbar: 2."
    /// </summary>
    public static string Mangel(int benoetigt, int verfuegbar, Func<string, string, string>? uebersetzer = null)
        => Format(uebersetzer, MangelSchluessel, MangelVorgabe, benoetigt, verfuegbar);

    public static string Leer(Func<string, string, string>? uebersetzer = null)
        => Get(uebersetzer, LeerSchluessel, LeerVorgabe);

    public static string Kritisch(int verfuegbar, Func<string, string, string>? uebersetzer = null)
        => Format(uebersetzer, KritischSchluessel, KritischVorgabe, verfuegbar);

    private static string Get(Func<string, string, string>? uebersetzer, string schluessel, string vorgabe)
    {
        string? uebersetzt = null;
        // An exception thrown by the translator is discarded, so a failing translation never stops
        // the warning from being built.
        try
        {
            uebersetzt = (uebersetzer ?? Uebersetzer)?.Invoke(schluessel, vorgabe);
        }
        catch
        {
        }

        // A null, empty or whitespace-only translation is treated as missing and replaced by the
        // default text.
        return string.IsNullOrWhiteSpace(uebersetzt) ? vorgabe : uebersetzt;
    }

    private static string Format(
        Func<string, string, string>? uebersetzer,
        string schluessel,
        string vorgabe,
        params object[] werte)
    {
        string muster = Get(uebersetzer, schluessel, vorgabe);
        // A translated pattern whose placeholders do not fit the values throws FormatException;
        // the default pattern is then used with the same values.
        try
        {
            // The current culture controls how the numbers are written, for example thousands
            // separators.
            return string.Format(CultureInfo.CurrentCulture, muster, werte);
        }
        catch (FormatException)
        {
            return string.Format(CultureInfo.CurrentCulture, vorgabe, werte);
        }
    }
}
