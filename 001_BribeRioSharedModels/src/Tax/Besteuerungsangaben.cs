/*
 * Splits one free-text taxation entry into two parts, the taxation kind (standard or small
 * business) and the Soll/Ist basis, by case-insensitive substring search. Zusammensetzen builds an
 * entry back from those parts.
 */
using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// §19 UStG und die Soll-/Ist-Versteuerung sind unabhängig voneinander. Eine Regelbesteuerung
/// mit Istversteuerung wird im Angabenfeld deshalb als „Regelbesteuerung, Ist-Besteuerung“
/// geführt.
/// </summary>
public static class Besteuerungsangaben
{
    public const string Regel = "Regelbesteuerung";
    public const string Klein = "Kleinunternehmer (§19 UStG)";
    public const string Soll = "Soll-Besteuerung";
    public const string Ist = "Ist-Besteuerung";

    public static string? Art(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
            return null;
        // Small business is tested first, so an entry that mentions it is never read as standard
        // taxation, even if it also names a basis.
        if (wert.IndexOf("Kleinunternehmer", StringComparison.OrdinalIgnoreCase) >= 0)
            return Klein;
        if (wert.IndexOf(Regel, StringComparison.OrdinalIgnoreCase) >= 0
            || wert.IndexOf(Soll, StringComparison.OrdinalIgnoreCase) >= 0
            || wert.IndexOf(Ist, StringComparison.OrdinalIgnoreCase) >= 0)
            return Regel;
        return null;
    }

    public static string? Versteuerung(string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert) || Art(wert) == Klein)
            return null;
        // Ist is tested before Soll, so an entry naming both yields Ist. For "Regelbesteuerung,
        // Ist-Besteuerung", Art gives Regel and this method gives Ist.
        if (wert.IndexOf(Ist, StringComparison.OrdinalIgnoreCase) >= 0)
            return Ist;
        if (wert.IndexOf(Soll, StringComparison.OrdinalIgnoreCase) >= 0)
            return Soll;
        return null;
    }

    public static string? Zusammensetzen(string? art, string? versteuerung)
    {
        if (art == Klein)
            return Klein;
        if (art == Regel)
            return versteuerung is Soll or Ist ? $"{Regel}, {versteuerung}" : Regel;
        // Without a known kind, a valid basis is returned on its own, and Art later reads that
        // back as Regel.
        return versteuerung is Soll or Ist ? versteuerung : null;
    }
}
