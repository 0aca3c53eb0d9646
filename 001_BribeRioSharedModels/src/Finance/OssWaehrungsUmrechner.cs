using System;
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Finance;

/// <summary>Ergebnis einer Umrechnung in die OSS-Meldewaehrung.</summary>
public sealed class OssUmrechnung
{
    public bool Erfolgreich { get; init; }

    /// <summary>Betraege in der Meldewaehrung (EUR); nur bei <see cref="Erfolgreich"/> belegt.</summary>
    public decimal Netto { get; init; }

    public decimal Ust { get; init; }

    /// <summary>Eingesetzter Kurs, <c>1</c> in Meldewaehrung.</summary>
    public decimal Kurs { get; init; } = 1m;

    public DateTime? KursDatum { get; init; }

    public string FehlerCode { get; init; } = string.Empty;

    public string Fehler { get; init; } = string.Empty;
}

/// <summary>
/// Umrechnung in die Meldewaehrung (§ 18j Abs. 7 Satz 2 UStG, oss-vida-roadmap.md 3.5.7).
/// </summary>
public static class OssWaehrungsUmrechner
{
    /// <summary>Meldewaehrung ist Euro; Betraege in anderen Waehrungen werden umgerechnet.</summary>
    public const string Meldewaehrung = "EUR";

    /// <summary>
    /// Rechnet netto und ust von <paramref name="originalWaehrung"/> in die Meldewaehrung um, mit
    /// dem Kurs zum Quartalsende. Ohne hinterlegten Kurs wird <b>nicht geschaetzt</b>, sondern die
    /// Umrechnung schlaegt belegt fehl.
    /// </summary>
    /// <param name="originalWaehrung">ISO-4217-Code; leer gilt EUR.</param>
    /// <param name="kursSuche">Liefert den Kurssatz der Waehrung im Quartal; <c>null</c> ohne Kurs.</param>
    public static OssUmrechnung InMeldewaehrung(
        string? originalWaehrung,
        decimal netto,
        decimal ust,
        OssQuartal quartal,
        Func<string, OssQuartal, OssExchangeRate?> kursSuche)
    {
        // Null and blank are both read as EUR.
        string waehrung = (originalWaehrung ?? Meldewaehrung).Trim().ToUpperInvariant();
        if (waehrung.Length == 0)
        {
            waehrung = Meldewaehrung;
        }

        if (string.Equals(waehrung, Meldewaehrung, StringComparison.OrdinalIgnoreCase))
        {
            return new OssUmrechnung { Erfolgreich = true, Netto = netto, Ust = ust, Kurs = 1m };
        }

        // A missing lookup delegate is treated like a missing rate and fails instead of throwing.
        OssExchangeRate? kurs = kursSuche?.Invoke(waehrung, quartal);
        // A zero or negative rate is rejected, which keeps the division below from failing and
        // from flipping signs.
        if (kurs is null || kurs.Kurs <= 0m)
        {
            return new OssUmrechnung
            {
                Erfolgreich = false,
                FehlerCode = "OSS_MISSING_EXCHANGE_RATE",
                Fehler = $"Fuer {waehrung} ist kein Wechselkurs zum {quartal.KursStichtag:dd.MM.yyyy} " +
                         $"({quartal}) hinterlegt. Der Kurs wird nicht geschaetzt.",
            };
        }

        return new OssUmrechnung
        {
            Erfolgreich = true,
            Netto = Math.Round(netto / kurs.Kurs, 2, MidpointRounding.AwayFromZero),
            Ust = Math.Round(ust / kurs.Kurs, 2, MidpointRounding.AwayFromZero),
            Kurs = kurs.Kurs,
            KursDatum = kurs.KursDatum,
        };
    }
}
