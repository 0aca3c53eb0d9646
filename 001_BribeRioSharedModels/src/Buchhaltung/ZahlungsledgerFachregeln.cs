using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>Eine Zuordnung zusammen mit ihrer Bankbewegung; das Wirksamkeitsdatum leitet sich von der Transaktion ab.</summary>
    public sealed class ZahlungsZuordnung
    {
        public PaymentTransaction Transaktion { get; set; }
        public PaymentAllocation Zuordnung { get; set; }

        /// <summary>Datum, an dem die Zahlung wirksam wird; null, wenn kein brauchbarer Datumsanker vorliegt.</summary>
        public DateTime? Wirksamkeitsdatum => ZahlungsLedger.Wirksamkeitsdatum(Transaktion);
    }

    /// <summary>Aus dem Ledger berechneter Zahlungsstand einer Forderung (Gebühren neutral).</summary>
    public sealed class ForderungsStand
    {
        public decimal BezahltBetrag { get; set; }
        public decimal OffenerBetrag { get; set; }
        public decimal GuthabenBetrag { get; set; }
        public bool Bezahlt { get; set; }
        public bool Teilbezahlt { get; set; }
        public DateTime? Zahlungsdatum { get; set; }
    }

    /// <summary>
    /// Reine Fachregeln des Zahlungs-Ledgers: Wirksamkeitsdatum je Datumsgüte, Zahlbetrag mit Vorzeichen,
    /// Verknüpfung von Zuordnungen mit wirksamen Transaktionen, Forderungsstand sowie die Netto/Steuer-Aufteilung.
    /// </summary>
    public static class ZahlungsLedger
    {
        /// <summary>
        /// Wirksamkeitsdatum einer Bankbewegung: bei unbekannter Datumsgüte null, sonst die Wertstellung,
        /// ersatzweise das Buchungsdatum, sofern brauchbar; andernfalls null.
        /// </summary>
        public static DateTime? Wirksamkeitsdatum(PaymentTransaction t)
        {
            if (t == null) return null;
            // Unknown date quality yields null even if dates are filled in. Such entries then sort
            // last in BerechneStand and cannot supply a payment date.
            if (t.DatumsGuete == DatumsGuete.Unbekannt) return null;
            // The value date takes precedence over the booking date. The booking date is used only
            // when the value date is not usable.
            if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(t.Wertstellungsdatum)) return t.Wertstellungsdatum;
            if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(t.Buchungsdatum)) return t.Buchungsdatum;
            return null;
        }

        /// <summary>
        /// Zahlbetrag mit Vorzeichen: Eingang wirkt positiv, Ausgang negativ.
        /// </summary>
        public static decimal Zahlbetrag(ZahlungsZuordnung z)
        {
            if (z?.Zuordnung == null || z.Transaktion == null) return 0m;
            // The stored sign of the allocation is ignored and only the direction decides it. For
            // example, Betrag -50 gives -50 on an outgoing transaction and +50 on an incoming one.
            decimal betrag = Math.Abs(z.Zuordnung.Betrag);
            return z.Transaktion.Richtung == PaymentDirection.Ausgang ? -betrag : betrag;
        }

        /// <summary>
        /// Verknüpft Zuordnungen mit ihren Transaktionen; nur Transaktionen, die weder storniert sind noch selbst
        /// eine andere Transaktion stornieren, werden berücksichtigt.
        /// </summary>
        public static List<ZahlungsZuordnung> Verbinde(IEnumerable<PaymentTransaction> transaktionen, IEnumerable<PaymentAllocation> zuordnungen)
        {
            var tx = (transaktionen ?? Enumerable.Empty<PaymentTransaction>()).Where(t => t != null).ToList();
            var zu = (zuordnungen ?? Enumerable.Empty<PaymentAllocation>()).Where(z => z != null).ToList();
            // Both a cancelled transaction and the transaction that cancels it are excluded, so a
            // cancellation pair drops out completely. ToDictionary throws if two remaining
            // transactions share an Id.
            var wirksam = tx
                .Where(t => t.Status != PaymentTransactionStatus.Storniert)
                .Where(t => !t.StorniertTransaktionId.HasValue)
                .ToDictionary(t => t.Id);
            // Allocations whose transaction is missing, cancelled or a cancellation are silently
            // dropped.
            return zu.Where(z => wirksam.ContainsKey(z.PaymentTransactionId))
                     .Select(z => new ZahlungsZuordnung { Transaktion = wirksam[z.PaymentTransactionId], Zuordnung = z })
                     .ToList();
        }

        /// <summary>
        /// Stand einer Forderung aus dem Ledger: Gebühren und noch nicht zugeordnete Beträge zählen nicht,
        /// Bezahlt-Betrag = Summe der Zuordnungsbeträge, offen/Guthaben getrennt; vollbezahlt erst ab Gleichheit.
        /// Das Zahlungsdatum ergibt sich aus dem chronologischen Durchlauf bis zum Erreichen des Forderungsbetrags.
        /// </summary>
        public static ForderungsStand BerechneStand(decimal forderungsbetrag, IEnumerable<ZahlungsZuordnung> zuordnungen)
        {
            var relevant = (zuordnungen ?? Enumerable.Empty<ZahlungsZuordnung>())
                .Where(z => z?.Zuordnung != null)
                .Where(z => z.Zuordnung.Typ != PaymentAllocationType.Gebuehr)
                .Where(z => z.Zuordnung.Typ != PaymentAllocationType.NochNichtZugeordnet)
                .ToList();
            // This sums the raw allocation amounts, not Zahlbetrag, so direction is not applied
            // here. A negative allocation lowers the paid amount.
            decimal bezahlt = relevant.Sum(z => z.Zuordnung.Betrag);
            decimal offen = Math.Max(0m, forderungsbetrag - bezahlt);
            decimal guthaben = Math.Max(0m, bezahlt - forderungsbetrag);
            // A claim of zero or less never counts as paid, even if a credit remains. Example:
            // claim 100 and paid 120 give open 0, credit 20 and paid true.
            bool bezahltVoll = bezahlt >= forderungsbetrag && forderungsbetrag > 0m;
            DateTime? datum = null;
            if (bezahltVoll)
            {
                decimal kumuliert = 0m;
                // Entries without an effective date sort last. The allocation Id breaks ties so
                // the result is repeatable. If an undated entry is the one that reaches the claim,
                // the payment date stays null.
                foreach (var z in relevant.OrderBy(z => z.Wirksamkeitsdatum ?? DateTime.MaxValue).ThenBy(z => z.Zuordnung.Id))
                {
                    kumuliert += z.Zuordnung.Betrag;
                    // Example: claim 100 with 60 on the 3rd and 50 on the 10th gives the 10th as
                    // payment date.
                    if (kumuliert >= forderungsbetrag) { datum = z.Wirksamkeitsdatum; break; }
                }
            }
            return new ForderungsStand
            {
                BezahltBetrag = bezahlt,
                OffenerBetrag = offen,
                GuthabenBetrag = guthaben,
                Bezahlt = bezahltVoll,
                Teilbezahlt = !bezahltVoll && bezahlt > 0m,
                Zahlungsdatum = datum
            };
        }

        /// <summary>
        /// Netto/Steuer-Aufteilung einer Zahlung anteilig zur Forderung:
        /// gerundeter Netto-Teil = Forderungsnetto x (gezahltesBrutto / Forderungsbrutto), Steuer = Zahlung - Netto-Teil.
        /// Bei Forderungsbrutto 0 bleibt die ganze Zahlung Netto.
        /// </summary>
        public static (decimal Netto, decimal Steuer) TeileBetrag(decimal gezahltesBrutto, decimal forderungNetto, decimal forderungBrutto)
        {
            // This guard avoids dividing by zero.
            if (forderungBrutto == 0m) return (gezahltesBrutto, 0m);
            // Only the net part is rounded, and tax is the remainder, so net plus tax always
            // equals the payment. Example: net 100, gross 119 and payment 59.50 give ratio 0.5,
            // net 50.00 and tax 9.50.
            decimal netto = Math.Round(forderungNetto * (gezahltesBrutto / forderungBrutto), 2, MidpointRounding.AwayFromZero);
            return (netto, gezahltesBrutto - netto);
        }
    }
}
