/*
 * Turns a raw metric value into display text according to the definition's format: conversion uses
 * the invariant culture, output uses de-DE, and null or DBNull gives the definition's LeerText.
 */
using System.Globalization;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Deterministische Formatierung: de-DE, Euro zwei Nachkommastellen, Datum dd.MM.yyyy, ganze
/// Zahlen mit Tausendertrenner, Prozent eine Stelle.
/// </summary>
public static class KundenKennzahlFormatierer
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Formatiere(KundenKennzahl def, object? wert)
    {
        if (wert is null || wert is DBNull) return def.LeerText;
        try
        {
            // For example, Euro 1234.5 becomes "1.234,50 €" and Prozent 12.34 becomes "12,3 %";
            // Anzahl keeps thousands separators and has no decimals.
            return def.Format switch
            {
                KundenKennzahlFormat.Euro =>
                    Convert.ToDecimal(wert, CultureInfo.InvariantCulture)
                        .ToString("N2", De) + " €",
                KundenKennzahlFormat.Datum =>
                    Convert.ToDateTime(wert, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy", De),
                KundenKennzahlFormat.Anzahl =>
                    Convert.ToInt64(wert, CultureInfo.InvariantCulture).ToString("N0", De),
                KundenKennzahlFormat.Prozent =>
                    Convert.ToDecimal(wert, CultureInfo.InvariantCulture)
                        .ToString("N1", De) + " %",
                _ => wert.ToString() ?? def.LeerText,
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // A value that cannot be converted falls back to its plain ToString instead of
            // throwing; other exception types still propagate.
            return wert.ToString() ?? def.LeerText;
        }
    }
}
