using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Ein Wirkpaar aus wirksamer Zahlung und deren Zuordnung — die eigentliche
/// Rechenbeziehung, die die Zahlungsseite pflegt und der Forderungsstand später
/// misst.
/// </summary>
public sealed class ZahlungsZuordnung
{
    /// <summary>
    /// Both are set by Verbinde; created directly, an unset pair makes Wirksamkeitsdatum null and
    /// Zahlbetrag 0.
    /// </summary>
    public PaymentTransaction Transaktion { get; set; } = null!;
    public PaymentAllocation Zuordnung { get; set; } = null!;

    /// <summary>
    /// Wirksamkeitsdatum einer wirksamen Zahlung: brauchbarer Valutatag, sonst
    /// der brauchbare Buchungstag. Null bei <see cref="DatumsGuete.Unbekannt"/>.
    /// </summary>
    public DateTime? Wirksamkeitsdatum => ZahlungsLedger.Wirksamkeitsdatum(Transaktion);
}

/// <summary>
/// Abgeleiteter Forderungsstand. Reine Messung — nichts daran wird entschieden.
/// </summary>
public sealed class ForderungsStand
{
    /// <summary>Bezahlter Betrag.</summary>
    public decimal BezahltBetrag { get; set; }

    /// <summary>Offener Betrag; nie negativ.</summary>
    public decimal OffenerBetrag { get; set; }

    /// <summary>Guthaben, falls zu viel zugeordnet wurde; sonst 0.</summary>
    public decimal GuthabenBetrag { get; set; }

    /// <summary>Voll bezahlt.</summary>
    public bool Bezahlt { get; set; }

    /// <summary>Teilweise bezahlt.</summary>
    public bool Teilbezahlt { get; set; }

    /// <summary>
    /// Zahlungsdatum. Null solange nicht voll bezahlt. Bei mehreren Zahlungen das
    /// Datum, zu dem die Gesamtsumme erreicht wurde.
    /// </summary>
    public DateTime? Zahlungsdatum { get; set; }
}

public static class ZahlungsLedger
{
    /// <summary>
    /// Picks the valuta date first, then the booking date; null when the date quality is Unbekannt
    /// or neither date is usable.
    /// </summary>
    public static DateTime? Wirksamkeitsdatum(PaymentTransaction? t)
    {
        if (t is null) return null;
        // Ohne gesetzte Güteklasse keine Schlussfolgerung: beobachtet ist nicht gestattet.
        if (t.DatumsGuete == DatumsGuete.Unbekannt) return null;
        if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(t.Wertstellungsdatum))
            return t.Wertstellungsdatum;
        if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(t.Buchungsdatum))
            return t.Buchungsdatum;
        return null;
    }

    /// <summary>
    /// Der Zahlbetrag einer Zuordnung mit dem Vorzeichen der Richtung. Ein
    /// Abgang ist ein Minus.
    /// </summary>
    public static decimal Zahlbetrag(ZahlungsZuordnung z)
    {
        // A pair without allocation or transaction contributes 0 instead of throwing.
        if (z?.Zuordnung is null || z.Transaktion is null) return 0;
        // The stored sign is discarded so only Richtung sets it: -50 with direction Ausgang gives
        // -50, and so does +50.
        var betrag = Math.Abs(z.Zuordnung.Betrag);
        return z.Transaktion.Richtung == PaymentDirection.Ausgang ? -betrag : betrag;
    }

    /// <summary>
    /// Baut die Wirkpaare einer Zahlung und ihrer Zuordnungen. Eine Zuordnung
    /// zählt, wenn ihre Transaktion wirksam ist: weder storniert noch Storno
    /// einer anderen Transaktion.
    /// </summary>
    public static List<ZahlungsZuordnung> Verbinde(
        IEnumerable<PaymentTransaction> transaktionen,
        IEnumerable<PaymentAllocation> zuordnungen)
    {
        // Null sequences count as empty and null entries are skipped, so callers may pass partial
        // data.
        var transaktionen_ = (transaktionen ?? [])
            .Where(t => t != null)
            .ToList();

        var zuordnungen_ = (zuordnungen ?? [])
            .Where(z => z != null)
            .ToList();

        // ToDictionary throws on a duplicate transaction Id among the effective transactions.
        var wirksam = transaktionen_
            .Where(t => t.Status != PaymentTransactionStatus.Storniert)
            .Where(t => t.StorniertTransaktionId == null)
            .ToDictionary(t => t.Id);

        // Allocations whose transaction is cancelled, is a reversal or is absent are dropped
        // silently.
        return zuordnungen_
            .Where(z => wirksam.ContainsKey(z.PaymentTransactionId))
            .Select(z => new ZahlungsZuordnung { Transaktion = wirksam[z.PaymentTransactionId], Zuordnung = z })
            .ToList();
    }

    /// <summary>
    /// Der Forderungsstand einer Forderung. Gebühr mindert die Forderung nicht
    /// und zählt nicht als Zahlung (V3); <see cref="PaymentAllocationType.NochNichtZugeordnet"/>
    /// ebenso wenig.
    /// </summary>
    /// <remarks>
    /// Das Zahlungsdatum ist bei mehreren Schritten das Datum des Schritts, der
    /// die Gesamtsumme erreicht — nicht der letzte.
    /// </remarks>
    public static ForderungsStand BerechneStand(
        decimal forderungsbetrag,
        IEnumerable<ZahlungsZuordnung> zuordnungen)
    {
        var relevant = (zuordnungen ?? [])
            .Where(z => z?.Zuordnung != null)
            .Where(z => z.Zuordnung.Typ != PaymentAllocationType.Gebuehr)
            .Where(z => z.Zuordnung.Typ != PaymentAllocationType.NochNichtZugeordnet)
            .ToList();

        // Sums the stored amounts with their own signs, unlike Zahlbetrag, which signs by
        // direction.
        var bezahltBetrag = relevant.Sum(z => z.Zuordnung.Betrag);
        var offen = Math.Max(0m, forderungsbetrag - bezahltBetrag);
        var guthaben = Math.Max(0m, bezahltBetrag - forderungsbetrag);
        // A receivable of 0 or less never counts as paid, even when nothing is open.
        var bezahlt = bezahltBetrag >= forderungsbetrag && forderungsbetrag > 0m;

        DateTime? zahlungsdatum = null;
        if (bezahlt)
        {
            var kumuliert = 0m;
            // Entries without a date sort last, and the Id breaks ties so the result does not
            // depend on input order.
            foreach (var eintrag in relevant
                         .OrderBy(z => z.Wirksamkeitsdatum ?? DateTime.MaxValue)
                         .ThenBy(z => z.Zuordnung.Id))
            {
                kumuliert += eintrag.Zuordnung.Betrag;
                // Example: receivable 100, steps 40 on 1 March, 60 on 5 March, 10 on 9 March; the
                // date is 5 March, not 9 March.
                if (kumuliert >= forderungsbetrag)
                {
                    // Can stay null when the step that reaches the total has no usable date.
                    zahlungsdatum = eintrag.Wirksamkeitsdatum;
                    break;
                }
            }
        }

        return new ForderungsStand
        {
            BezahltBetrag = bezahltBetrag,
            OffenerBetrag = offen,
            GuthabenBetrag = guthaben,
            Bezahlt = bezahlt,
            Teilbezahlt = !bezahlt && bezahltBetrag > 0m,
            Zahlungsdatum = zahlungsdatum,
        };
    }

    /// <summary>
    /// Teilt einen gezahlten Bruttobetrag im Verhältnis von Netto zu Brutto der
    /// Forderung. Ist das Forderungsbrutto 0, bleibt der ganze Betrag auf der
    /// Nettoseite.
    /// </summary>
    /// <returns>Die auf Cent gerundete Nettoseite und der Rest für die
    /// Korrekturseite.</returns>
    public static (decimal Netto, decimal Gutuntentrag) TeileBetrag(decimal gezahltesBrutto, decimal forderungNetto, decimal forderungBrutto)
    {
        if (forderungBrutto == 0m) return (gezahltesBrutto, 0m);
        // Example: paid 59.50 on net 100 and gross 119 gives 50.00 net and 9.50 remaining.
        var netto = Math.Round(forderungNetto * (gezahltesBrutto / forderungBrutto), 2, MidpointRounding.AwayFromZero);
        // The remainder is taken by subtraction, so both parts always add up to the paid amount
        // exactly.
        return (netto, gezahltesBrutto - netto);
    }
}
