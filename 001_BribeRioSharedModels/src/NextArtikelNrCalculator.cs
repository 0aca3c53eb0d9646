namespace BribeRio.SharedModels;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Vergibt Artikelnummern oberhalb des Maximums aller rein numerischen Artikelnummern
/// (z. B. 99 -> 100 -> 101).
/// </summary>
public static class NextArtikelNrCalculator
{
    /// <summary>
    /// Liefert die nächste freie numerische Nummer als String.
    /// </summary>
    public static string ComputeNext(IEnumerable<string?> existingArtikelNrn, long startWhenEmpty = 1L)
    {
        long? max = null;
        if (existingArtikelNrn is not null)
        {
            foreach (string? raw in existingArtikelNrn)
            {
                // Non-numeric numbers such as "A-12" are skipped and never raise the maximum.
                if (TryParseNumericArtikelNr(raw, out long n) is false)
                {
                    continue;
                }
                if (!max.HasValue || n > max.Value)
                {
                    max = n;
                }
            }
        }

        // With null input or no numeric entry, startWhenEmpty is returned as given. Leading zeros
        // are lost: "007" gives "8".
        long next = max.HasValue ? max.Value + 1L : startWhenEmpty;
        return next.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Nur nichtleere Zeichenketten aus Ziffern (0–9), kein Vorzeichen, kein Leerzeichen im Inneren.
    /// </summary>
    internal static bool TryParseNumericArtikelNr(string? raw, out long value)
    {
        value = 0L;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string trimmed = raw.Trim();
        foreach (char c in trimmed)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        // The loop also rejects non-ASCII digits. Values beyond the long range fail here and are
        // skipped.
        return long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
