using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ein OSS/IOSS-Besteuerungszeitraum.
///
/// Kalenderquartal. Abgabe und Zahlung bis zum Ende des auf das Quartal
/// folgenden Monats: bis 30.04., 31.07., 31.10. und 31.01. Bei diesen Tagen
/// handelt es sich um Kalendertage.
///
/// Die Faelligkeit bestimmt die Fristen noch nicht allein: Tatsaechlicher Abgabetag
/// und Zahlungseingang kommen erst beim Export und dem Zahlungsabgleich hinzu. Diese
/// Werte sind deshalb gespeichert (OssReturn) und nicht aus dem Quartal abzuleiten.
/// </summary>
public readonly struct OssQuartal : IEquatable<OssQuartal>
{
    public int Jahr { get; }

    /// <summary>1..4</summary>
    public int Quartal { get; }

    /// <summary>
    /// Jahr is not range-checked. Beginn, Ende and the deadlines throw for years outside 1..9999,
    /// because DateTime rejects them.
    /// </summary>
    public OssQuartal(int jahr, int quartal)
    {
        if (quartal < 1 || quartal > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(quartal), "Quartal muss 1..4 sein.");
        }
        Jahr = jahr;
        Quartal = quartal;
    }

    public static OssQuartal Fuer(DateTime steuerStichtag)
    {
        // Maps the month to its quarter: November gives (11 - 1) / 3 + 1 = 4.
        return new OssQuartal(steuerStichtag.Year, (steuerStichtag.Month - 1) / 3 + 1);
    }

    public DateTime Beginn => new DateTime(Jahr, (Quartal - 1) * 3 + 1, 1);

    /// <summary>
    /// Q1/2024: 01.01 plus three months is 01.04, minus one day is 31.03.
    /// </summary>
    public DateTime Ende => Beginn.AddMonths(3).AddDays(-1);

    /// <summary>
    /// Letzter Tag des auf das Quartalsende folgenden Monats.
    /// </summary>
    public DateTime Abgabefrist
    {
        get
        {
            // Steps via the first of the next month so AddMonths never clamps. Q2: 30.06 + 1 day =
            // 01.07, + 1 month = 01.08, - 1 day = 31.07. Adding a month to 30.06 directly would
            // give 30.07.
            var zweiMonateNachEnde = Ende.AddDays(1).AddMonths(1);
            return zweiMonateNachEnde.AddDays(-1);
        }
    }

    /// <summary>
    /// Die Zahlungsfrist faellt mit der Abgabefrist zusammen, getrennt
    /// gefuehrt, weil die Zahlung eine eigene Quelle hat und der Zahlungsabgleich
    /// diesen Termin prueft.
    /// </summary>
    public DateTime Zahlungsfrist => Abgabefrist;

    /// <summary>
    /// Stichtag fuer den Wechselkurs: letzter Tag des Quartals.
    /// Die EZB veroeffentlicht nur werktags; ein Wochenendtag kann keinen
    /// hinterlegten Kurs haben, der Abruf muss auf den letzten Vortag zurueckgehen.
    /// </summary>
    public DateTime KursStichtag => Ende;

    public bool Enthaelt(DateTime datum)
    {
        // Both bounds are inclusive. Beginn and Ende are midnight, so any time on the last day is
        // still inside.
        return datum.Date >= Beginn && datum.Date <= Ende;
    }

    public OssQuartal Naechstes => Quartal == 4 ? new OssQuartal(Jahr + 1, 1) : new OssQuartal(Jahr, Quartal + 1);

    public OssQuartal Vorheriges => Quartal == 1 ? new OssQuartal(Jahr - 1, 4) : new OssQuartal(Jahr, Quartal - 1);

    /// <summary>
    /// Positive when spaeter is later. Q4/2024 to Q1/2025 is (1 * 4) + (1 - 4) = 1.
    /// </summary>
    public int AbstandZu(OssQuartal spaeter)
    {
        return (spaeter.Jahr - Jahr) * 4 + (spaeter.Quartal - Quartal);
    }

    public override string ToString() => $"Q{Quartal}/{Jahr}";

    public bool Equals(OssQuartal other) => Jahr == other.Jahr && Quartal == other.Quartal;

    public override bool Equals(object? obj) => obj is OssQuartal q && Equals(q);

    /// <summary>
    /// Q3/2024 hashes to 20243. Because Quartal is always 1..4, distinct quarters give distinct
    /// values.
    /// </summary>
    public override int GetHashCode() => Jahr * 10 + Quartal;

    public static bool operator ==(OssQuartal a, OssQuartal b) => a.Equals(b);

    public static bool operator !=(OssQuartal a, OssQuartal b) => !a.Equals(b);
}
