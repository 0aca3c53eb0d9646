/*
 * Filters and sorts view rows on the client with one shared cascade: both sides are tried as
 * numbers, then as dates, and otherwise compared as case-insensitive text. Erfuellt turns the sign
 * of that comparison into a filter result through VergleichsOp, while Vergleiche returns the sign
 * directly for ordering.
 */
using BribeRio.SharedModels.Helper;

namespace BribeRio.SharedModels.Ansichten;

/// <summary>
/// Clientseitige Vergleichslogik von Ansichtsfiltern.
/// </summary>
public static class ModulAnsichtWertLogik
{
    /// <summary>
    /// Prüft, ob ein Spaltenwert die Filterbedingung erfüllt. Zahlen werden vor Datumswerten
    /// und diese vor Text verglichen.
    /// </summary>
    public static bool Erfuellt(object? wert, string op, string filterWert)
    {
        switch (op)
        {
            // The text operators skip the type cascade, and a null value never matches, even
            // against an empty filter text.
            case "enthaelt":
                return wert != null && wert.ToString()?.IndexOf(filterWert, StringComparison.OrdinalIgnoreCase) >= 0;
            case "beginnt_mit":
                return wert != null && wert.ToString()?.StartsWith(filterWert, StringComparison.OrdinalIgnoreCase) == true;
        }
        // Both sides must parse for a numeric comparison. For example, value 10 against filter "9"
        // with ">" gives true here, whereas compared as text "10" would sort before "9".
        if (AlsZahl(wert, out var a) && AlsZahl(filterWert, out var b))
            return VergleichsOp(a.CompareTo(b), op);
        if (AlsDatum(wert, out var datum) && AlsDatum(filterWert, out var ziel))
            return VergleichsOp(datum.CompareTo(ziel), op);
        // The fallback treats a null value as empty text, and an unknown operator reaches
        // VergleichsOp and yields false.
        return VergleichsOp(string.Compare(wert?.ToString() ?? "", filterWert, StringComparison.OrdinalIgnoreCase), op);
    }

    /// <summary>
    /// Ordnet zwei Zeilenwerte: null zuletzt, dann Zahl, Datum, Text (ohne Groß-/Kleinschreibung).
    /// </summary>
    public static int Vergleiche(object? a, object? b)
    {
        if (a == null && b == null)
            return 0;
        // Returning 1 for a null first argument places nulls after all non-null values.
        if (a == null)
            return 1;
        if (b == null)
            return -1;
        // A number paired with a non-number falls through to the date test and then to text.
        if (AlsZahl(a, out var z) && AlsZahl(b, out var z2))
        {
            return z.CompareTo(z2);
        }

        if (AlsDatum(a, out var d) && AlsDatum(b, out var d2))
        {
            return d.CompareTo(d2);
        }
        return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool VergleichsOp(int cmp, string op) => op switch
    {
        "=" => cmp == 0,
        "!=" => cmp != 0,
        ">" => cmp > 0,
        ">=" => cmp >= 0,
        "<" => cmp < 0,
        "<=" => cmp <= 0,
        _ => false,
    };

    /// <summary>
    /// Typed numeric values convert directly, while anything else, including null, goes through its
    /// string form.
    /// </summary>
    private static bool AlsZahl(object? w, out decimal z)
    {
        switch (w)
        {
            case decimal d:
                z = d;
                return true;
            case int i:
                z = i;
                return true;
            case long l:
                z = l;
                return true;
            case double dd:
                z = DezimalWandlung.AusDouble(dd);
                return true;
            case float f:
                z = DezimalWandlung.AusFloat(f);
                return true;
        }
        // Invariant culture without group separators is tried first, so de-DE is used only when that parse fails.
        return decimal.TryParse(w?.ToString(),
                   System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.InvariantCulture, out z)
               || decimal.TryParse(w?.ToString(), System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out z);
    }

    /// <summary>
    /// This runs only when the pair did not both parse as numbers. For strings the invariant
    /// reading is tried first, so de-DE decides only the inputs that the invariant culture rejects.
    /// </summary>
    private static bool AlsDatum(object? w, out DateTime d)
    {
        if (w is DateTime dt)
        {
            d = dt;
            return true;
        }

        return DateTime.TryParse(w?.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out d)
               || DateTime.TryParse(w?.ToString(), System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
                   System.Globalization.DateTimeStyles.None, out d);
    }
}
