/*
 * Turns a raw key-figure value into German display text according to the definition's Format, and
 * returns LeerText for null or DBNull.
 */
using System.Globalization;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Formatiert EINE Kennzahl fuer die deutsche Oberflaeche (z. B. "1.234,56 €").
/// </summary>
public static class KundenKennzahlFormatierer
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Formatiere(KundenKennzahl def, object? wert)
    {
        if (wert is null or DBNull) return def.LeerText;
        try
        {
            // Input is read with the invariant culture and output is formatted as de-DE, so
            // 1234.5m as Euro gives "1.234,50 €". Prozent is not scaled: 12.34 gives "12,3 %".
            return def.Format switch
            {
                KundenKennzahlFormat.Euro   => $"{Convert.ToDecimal(wert, CultureInfo.InvariantCulture).ToString("N2", De)} €",
                KundenKennzahlFormat.Datum  => Convert.ToDateTime(wert, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy", De),
                KundenKennzahlFormat.Anzahl => Convert.ToInt64(wert, CultureInfo.InvariantCulture).ToString("N0", De),
                KundenKennzahlFormat.Prozent => $"{Convert.ToDecimal(wert, CultureInfo.InvariantCulture).ToString("N1", De)} %",
                _ => wert.ToString() ?? def.LeerText
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // Format, cast and overflow errors fall back to the value's raw text instead of
            // throwing.
            return wert.ToString() ?? def.LeerText;
        }
    }
}
