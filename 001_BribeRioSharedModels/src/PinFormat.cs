using System;

namespace BribeRio.SharedModels;

public static class PinFormat
{
    public const int MinLength = 4;
    public const int MaxLength = 8;

    /// <summary>
    /// PIN muss zwischen 4 und 8 Ziffern lang sein (nur 0–9).
    /// </summary>
    public static bool IsValid(string? pin)
    {
        // Length counts characters, so "0042" is valid and keeps its leading zeros.
        if (string.IsNullOrEmpty(pin)) return false;

        if (pin.Length < MinLength || pin.Length > MaxLength) return false;

        foreach (var c in pin)
        {
            if (c is < '0' or > '9') return false;
        }

        return true;
    }

    /// <summary>
    /// Gibt an, ob eine PIN für den Benutzer gesetzt ist (leere Zeichenkette zählt als nicht gesetzt / disabled).
    /// </summary>
    public static bool IsEnabled(string? storedPin) => !string.IsNullOrWhiteSpace(storedPin);

    /// <summary>
    /// Vergleicht eine eingegebene PIN mit der in der Datenbank gespeicherten.
    /// </summary>
    public static bool Matches(string? entered, string? storedPin)
    {
        // Null on either side never matches, not even when both are null.
        if (entered is null || storedPin is null) return false;

        // Surrounding spaces are ignored, so " 1234 " matches "1234". The format is not checked
        // here.
        return string.Equals(entered.Trim(), storedPin.Trim(), StringComparison.Ordinal);
    }
}
