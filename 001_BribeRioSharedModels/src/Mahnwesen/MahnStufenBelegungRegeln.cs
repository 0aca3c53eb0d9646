using System;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Regeln zur Stufen-Belegung, die schon ohne Datenbank gelten.</summary>
public static class MahnStufenBelegungRegeln
{
    public const string Tabelle = "mahn_stufen_belegung";

    public const int MaxText = 120;

    public const int Durchlaeufe = 4;

    /// <summary>
    /// Was an der Eingabe schon ohne Datenbank ungültig ist.
    /// </summary>
    public static void PruefeEingaben(int rechnungId, int stufe, int mahnbelegId,
        int? bisherigerHalter, int? version)
    {
        // Level 0 is allowed here; only negative levels are rejected.
        if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));
        if (stufe < 0) throw new ArgumentOutOfRangeException(nameof(stufe));
        if (mahnbelegId <= 0) throw new ArgumentOutOfRangeException(nameof(mahnbelegId));

        // Eine Übernahme nennt beides. Einer alleine genügt nicht: ohne den Halter weiß
        // der Server nicht, was „der bisherige" heißen soll, ohne die Version nicht,
        // woran erkannt wird, dass sich die Zeile inzwischen woanders bewegt hat.
        if (bisherigerHalter.HasValue != version.HasValue)
            throw new ArgumentException(
                "Eine Übernahme nennt den bisherigen Halter UND die gelesene Version.");

        if (bisherigerHalter.HasValue)
        {
            // A takeover needs a positive previous holder that differs from the new voucher, so a
            // voucher can never take a level over from itself.
            if (bisherigerHalter.Value <= 0 || bisherigerHalter.Value == mahnbelegId)
                throw new ArgumentOutOfRangeException(nameof(bisherigerHalter));
        }
        // A read version below 1 is rejected.
        if (version is { } v && v < 1)
            throw new ArgumentOutOfRangeException(nameof(version));
    }

    /// <summary>
    /// Der Kurztext zur Zeile: an den Rändern getrimmt, leer zählt als keiner, und auf
    /// <see cref="MaxText"/> Zeichen abgeschnitten.
    /// </summary>
    public static string? Kurz(string? text)
    {
        var sauber = text?.Trim();
        if (string.IsNullOrEmpty(sauber)) return null;
        // Example: a 150-character text keeps its first 120 characters, and text of only
        // whitespace becomes null.
        return sauber.Length <= MaxText ? sauber : sauber[..MaxText];
    }
}
