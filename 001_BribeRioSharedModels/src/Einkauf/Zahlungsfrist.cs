/*
 * Condenses an order's paid flag, block flag and open invoice items into one Zahlungsfrist, which
 * carries a ZahlungsLage, the earliest due date, the remaining days, the earliest discount date,
 * the open amount and the number of open invoices. Berechne filters the items and picks the dates.
 * It then has EinkaufFristStandRechner.Bewerte rate the due date against the passed-in day and
 * hands that rating to ErmittleLage, which chooses the final case. Zahlungsfrist only maps that
 * case to flags, a sort key and a text key for display.
 */
namespace BribeRio.SharedModels.Einkauf;

using System.Collections.Generic;
using System.Linq;

/// <summary>Wo wir mit dem Zahlen stehen.</summary>
public enum ZahlungsLage
{
    /// <summary>Es gibt keine offene Rechnung — die Spalte bleibt leer.</summary>
    Unbekannt,
    Bezahlt,
    OhneFrist,
    Offen,
    /// <summary>Skonto ist noch möglich, endet aber vor dem regulären Termin.</summary>
    SkontoLaeuftAb,
    DieseWoche,
    Heute,
    Ueberfaellig,
    /// <summary>Zahlung gesperrt — unabhängig von Fälligkeit und offenem Betrag.</summary>
    Gesperrt
}

/// <summary>
/// Ein einziger Rechner für die Lage UND die nächste Fälligkeit einer Bestellung.
/// Das „heute" ist ein Parameter, damit alle Oberflächen dasselbe Datum benutzen.
/// </summary>
public static class ZahlungsfristRechner
{
    /// <summary>Eine Rechnung hat ein Zahlungsziel, wenn ihre Fälligkeit gesetzt ist
    /// und auf einen anderen Tag fällt als ihr Rechnungsdatum.</summary>
    public static bool HatZahlungsziel(DateTime faelligAm, DateTime rechnungsdatum)
        => faelligAm != DateTime.MinValue && faelligAm.Date != rechnungsdatum.Date;

    public static Zahlungsfrist Berechne(
        bool bestellungIstBezahlt,
        IEnumerable<OffenePosten> posten,
        DateTime heute,
        bool istZahlgesperrt = false)
    {
        // Paid is checked before the block flag, so an order that is both paid and blocked shows
        // as Bezahlt. Neither case carries dates, an amount or a count.
        if (bestellungIstBezahlt)
            return new Zahlungsfrist(ZahlungsLage.Bezahlt, null, null, null, 0m, 0);

        if (istZahlgesperrt)
            return new Zahlungsfrist(ZahlungsLage.Gesperrt, null, null, null, 0m, 0);

        // Only items that are neither cancelled nor paid and still have a positive open amount are
        // counted. A null sequence is treated as empty.
        var nuetzliche = (posten ?? Enumerable.Empty<OffenePosten>())
            .Where(p => !p.Storniert && !p.Bezahlt && p.OffenerBetrag > 0m)
            .ToList();

        // With nothing open the result is Leer, whose Unbekannt case makes Sichtbar false.
        if (nuetzliche.Count == 0)
            return Zahlungsfrist.Leer;

        var offenerBetrag = nuetzliche.Sum(p => p.OffenerBetrag);

        // The due date is the earliest calendar day among items that have a payment term. An item
        // due on its own invoice day, or with no due date set, does not count, and if no item
        // qualifies, FirstOrDefault yields null.
        DateTime? faellig = nuetzliche
            .Where(p => HatZahlungsziel(p.FaelligAm, p.Rechnungsdatum))
            .Select(p => (DateTime?)p.FaelligAm.Date)
            .OrderBy(d => d)
            .FirstOrDefault();

        // Nur gesetzte Skontodaten zählen.
        DateTime? skontoBis = nuetzliche
            .Where(p => p.SkontoBis is { } d && d != DateTime.MinValue)
            .Select(p => (DateTime?)p.SkontoBis!.Value.Date)
            .OrderBy(d => d)
            .FirstOrDefault();

        // Without any due date the case is OhneFrist, but the open amount, the count and the
        // earliest discount date are still reported.
        if (faellig is null)
            return new Zahlungsfrist(ZahlungsLage.OhneFrist, null, null, skontoBis, offenerBetrag, nuetzliche.Count);

        var frist = EinkaufFristStandRechner.Bewerte(faellig, heute);
        var lage = ErmittleLage(frist, faellig.Value, skontoBis, heute);

        return new Zahlungsfrist(lage, faellig, frist.TageVerbleibend, skontoBis,
                                 offenerBetrag, nuetzliche.Count);
    }

    private static ZahlungsLage ErmittleLage(
        EinkaufFristStand frist, DateTime faelligAm, DateTime? skontoBis, DateTime heute)
    {
        if (frist.IstAbgelaufen) return ZahlungsLage.Ueberfaellig;
        if (frist.IstLetzterTag) return ZahlungsLage.Heute;

        // A discount date from today up to the day before the due date wins over DieseWoche
        // because it is checked first. For example, today the 10th, discount until the 12th and
        // due on the 15th gives SkontoLaeuftAb, even though the due date lies within
        // TageDieseWoche days.
        if (skontoBis is { } s && s >= heute.Date && s < faelligAm.Date)
            return ZahlungsLage.SkontoLaeuftAb;

        // Remaining days up to and including TageDieseWoche give DieseWoche. A null day count
        // falls through to Offen.
        if (frist.TageVerbleibend is { } t && t <= TageDieseWoche)
            return ZahlungsLage.DieseWoche;

        return ZahlungsLage.Offen;
    }

    public const int TageDieseWoche = 7;
    public readonly struct OffenePosten
    {
        public OffenePosten(DateTime faelligAm, DateTime rechnungsdatum,
                            DateTime? skontoBis, decimal offenerBetrag,
                            bool bezahlt, bool storniert)
        {
            FaelligAm = faelligAm;
            Rechnungsdatum = rechnungsdatum;
            SkontoBis = skontoBis;
            OffenerBetrag = offenerBetrag;
            Bezahlt = bezahlt;
            Storniert = storniert;
        }

        public DateTime FaelligAm { get; }
        public DateTime Rechnungsdatum { get; }
        public DateTime? SkontoBis { get; }
        public decimal OffenerBetrag { get; }
        public bool Bezahlt { get; }
        public bool Storniert { get; }
    }
}

/// <summary>Die fertig geformte Antwort — die Oberfläche liest nur noch.</summary>
public sealed class Zahlungsfrist
{
    public static readonly Zahlungsfrist Leer = new(
        ZahlungsLage.Unbekannt, null, null, null, 0m, 0);

    public Zahlungsfrist(
        ZahlungsLage lage, DateTime? faelligAm, int? tageVerbleibend,
        DateTime? skontoBis, decimal offenerBetrag, int offeneRechnungen)
    {
        Lage = lage;
        FaelligAm = faelligAm;
        TageVerbleibend = tageVerbleibend;
        SkontoBis = skontoBis;
        OffenerBetrag = offenerBetrag;
        OffeneRechnungen = offeneRechnungen;
    }

    public ZahlungsLage Lage { get; }
    public DateTime? FaelligAm { get; }
    public int? TageVerbleibend { get; }
    public DateTime? SkontoBis { get; }
    public decimal OffenerBetrag { get; }
    public int OffeneRechnungen { get; }

    public bool Sichtbar => Lage != ZahlungsLage.Unbekannt;
    public bool IstGesperrt => Lage == ZahlungsLage.Gesperrt;
    /// <summary>
    /// IstOffen covers every case with something left to pay, OhneFrist included, and excludes
    /// Bezahlt, Gesperrt and Unbekannt.
    /// </summary>
    public bool IstOffen => Lage is ZahlungsLage.Offen or ZahlungsLage.DieseWoche
        or ZahlungsLage.Heute or ZahlungsLage.Ueberfaellig
        or ZahlungsLage.SkontoLaeuftAb or ZahlungsLage.OhneFrist;
    public bool IstUeberfaellig => Lage == ZahlungsLage.Ueberfaellig;
    public bool IstDringend => Lage is ZahlungsLage.SkontoLaeuftAb
        or ZahlungsLage.Heute or ZahlungsLage.Ueberfaellig;

    /// <summary>
    /// In an ascending sort, results without a due date come after all dated ones.
    /// </summary>
    public DateTime Sortierschluessel => FaelligAm ?? DateTime.MaxValue;

    public string TextSchluessel => Lage switch
    {
        ZahlungsLage.Ueberfaellig => "Purchasing.Payment.Overdue",
        ZahlungsLage.Heute => "Purchasing.Payment.DueToday",
        ZahlungsLage.DieseWoche => "Purchasing.Payment.DueInDays",
        ZahlungsLage.SkontoLaeuftAb => "Purchasing.Payment.DiscountEnding",
        ZahlungsLage.Offen => "Purchasing.Payment.DueOn",
        ZahlungsLage.OhneFrist => "Purchasing.Payment.NoDueDate",
        ZahlungsLage.Bezahlt => "Purchasing.Payment.Paid",
        ZahlungsLage.Gesperrt => "Purchasing.Payment.Blocked",
        _ => ""
    };
}
