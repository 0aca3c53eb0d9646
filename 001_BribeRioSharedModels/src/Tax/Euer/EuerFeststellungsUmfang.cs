using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer
{
    /// <summary>
    /// Welche Datensätze zu einer Festschreibung des EÜR-Hauptbuchs gehören.
    /// </summary>
    public static class EuerFeststellungsUmfang
    {
        /// <summary>
        /// Berührt das Anlagegut den Zeitraum? Ja, sobald AfA-Beginn oder Anschaffung
        /// spätestens am letzten Zeitraumtag liegen.
        /// </summary>
        public static bool BeruehrtDiePeriode(Anlagegut gut, DateTime bis)
        {
            // A null asset never belongs to the period.
            if (gut == null)
            {
                return false;
            }
            // Only dates are compared, so an asset acquired at 18:00 on the last day still counts.
            // Either date alone is enough, and there is no lower bound: assets from earlier years
            // also touch the period.
            var grenze = bis.Date;
            return gut.AfaBeginn.Date <= grenze || gut.Anschaffungsdatum.Date <= grenze;
        }

        /// <summary>Die Anlagegüter, die der Feststellung angehören können.</summary>
        public static IReadOnlyList<Anlagegut> Anlagegueter(IReadOnlyList<Anlagegut> register, DateTime bis)
            => (register ?? Array.Empty<Anlagegut>()).Where(g => BeruehrtDiePeriode(g, bis)).ToList();

        /// <summary>
        /// Gehört der Vorgang zur Periode? Vorgänge mit unbekannter Datumsgüte gehören nicht dazu.
        /// </summary>
        public static bool GehoertZurPeriode(PaymentTransaction vorgang)
            => vorgang != null && vorgang.DatumsGuete != DatumsGuete.Unbekannt;

        /// <summary>Die Vorgänge, die der Feststellung angehören.</summary>
        public static IReadOnlyList<PaymentTransaction> Vorgaenge(
            IReadOnlyList<PaymentTransaction> vorgaenge)
            => (vorgaenge ?? Array.Empty<PaymentTransaction>()).Where(GehoertZurPeriode).ToList();

        /// <summary>Die Zuordnungen, die an einem behaltenen Vorgang hängen.</summary>
        public static IReadOnlyList<PaymentAllocation> Zuordnungen(
            IReadOnlyList<PaymentTransaction> vorgaenge,
            IReadOnlyList<PaymentAllocation> zuordnungen)
        {
            // Allocations are filtered against the transactions that survive the transaction
            // filter. Allocations of dropped or unknown transactions are left out even when they
            // are present in the input.
            var behalten = new HashSet<int>(Vorgaenge(vorgaenge).Select(v => v.Id));
            return (zuordnungen ?? Array.Empty<PaymentAllocation>())
                .Where(z => z != null && behalten.Contains(z.PaymentTransactionId))
                .ToList();
        }

        /// <summary>Nur die Belege, die an einem behaltenen Vorgang hängen.</summary>
        public static IReadOnlyList<BelegModel> Belege(
            IReadOnlyList<PaymentTransaction> vorgaenge,
            IReadOnlyList<PaymentAllocation> zuordnungen,
            IReadOnlyList<BelegModel> belege)
        {
            // Only positive receipt ids from kept allocations count. Null and 0 or negative ids
            // never select a receipt, and a receipt referenced twice appears once.
            var gebraucht = new HashSet<int>(
                Zuordnungen(vorgaenge, zuordnungen)
                    .Where(z => z.BelegId.HasValue && z.BelegId.Value > 0)
                    .Select(z => z.BelegId!.Value));
            return (belege ?? Array.Empty<BelegModel>()).Where(b => b != null && gebraucht.Contains(b.Id)).ToList();
        }
    }
}
