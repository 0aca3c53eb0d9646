/*
 * Decides, for one payment allocation, whether the income-expense calculation counts it, reports
 * it as lacking a valid reference, or skips it. Beurteile first sorts by allocation type and then
 * hands money movements to a document check or a receipt check. A positive document id takes
 * precedence over the receipt id. Both checks look up data in an EuerZuordnungsUmfeld built
 * beforehand. A document or receipt that the context does not hold is counted rather than
 * reported.
 */
using System;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung
{
    public static class EuerZuordnungsRegel
    {
        /// <summary>Zahlung, Gutschrift und Rückzahlung bewegen Geld und zählen für die EÜR.</summary>
        internal static bool IstGeldbewegung(PaymentAllocationType typ)
            => typ == PaymentAllocationType.Zahlung
            || typ == PaymentAllocationType.Gutschrift
            || typ == PaymentAllocationType.Rueckzahlung;

        /// <param name="umfeld">
        /// Nicht null. Wer nichts weiß, gibt
        /// <see cref="EuerZuordnungsUmfeld.Ohne"/> und verzichtet explizit auf die
        /// prüfbaren Vorgänge.
        /// </param>
        public static ZuordnungsBefund Beurteile(ZahlungsZuordnung zuordnung, EuerZuordnungsUmfeld umfeld)
        {
            // Incomplete allocations are skipped before umfeld is checked, so a null umfeld only
            // throws for allocations that have both the allocation record and the transaction.
            if (zuordnung?.Zuordnung == null || zuordnung.Transaktion == null)
                return ZuordnungsBefund.Uebergehen;

            if (umfeld == null)
                throw new ArgumentNullException(nameof(umfeld));

            var z = zuordnung.Zuordnung;

            // Three types are settled here. Any other type that is not a money movement is
            // reported, with its enum name as the label. Zahlung, Gutschrift and Rueckzahlung
            // break out of the switch and go on to the reference checks.
            switch (z.Typ)
            {
                case PaymentAllocationType.Forderungsminderung:
                    // Ausbuchung, keine Einnahme: weder rechnen noch melden.
                    return ZuordnungsBefund.Uebergehen;
                case PaymentAllocationType.Gebuehr:
                    return ZuordnungsBefund.Melde(EuerHinweisGrund.GebuehrNichtGerechnet);
                case PaymentAllocationType.NochNichtZugeordnet:
                    return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungOhneForderung);
                default:
                    if (!IstGeldbewegung(z.Typ))
                        return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart, z.Typ.ToString());
                    break;
            }

            // Null, zero or negative ids count as absent. An allocation with neither a document
            // nor a receipt reference is counted as it stands.
            if (z.DokumentId is int dok && dok > 0)
                return BeurteileDokument(dok, umfeld);
            if (z.BelegId is int beleg && beleg > 0)
                return BeurteileBeleg(zuordnung, beleg, umfeld);

            return ZuordnungsBefund.Rechnen;
        }

        /// <summary>
        /// A mirror receipt never counts on its own, because the money is counted on the document
        /// side. Outside the period it is skipped silently. Inside the period it is reported when
        /// the two sides' sums differ, and otherwise skipped.
        /// </summary>
        private static ZuordnungsBefund BeurteileBeleg(ZahlungsZuordnung zuordnung, int belegId, EuerZuordnungsUmfeld umfeld)
        {
            if (!umfeld.KennstDuDenBeleg(belegId, out var beleg))
                return ZuordnungsBefund.Rechnen; // Beleg nicht im geladenen Ausschnitt.

            if (beleg.IstStorniert || beleg.Archiviert)
                return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufStorniertemBeleg);

            if (!EuerZuordnungsUmfeld.SpiegeltEinDokument(beleg, out var dokId))
                return ZuordnungsBefund.Rechnen;

            // The period check comes before the coverage check, so allocations outside the
            // reporting period never produce a coverage report.
            if (!umfeld.ZaehltImBericht(zuordnung))
                return ZuordnungsBefund.Uebergehen;
            if (!umfeld.DokumentseiteDeckt(dokId))
                return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufSpiegelbelegOhneDeckung);

            return ZuordnungsBefund.Uebergehen;
        }

        /// <summary>
        /// The checks run in a fixed order: belegart first, then draft, then cancellation. A
        /// cancelled draft of a type that is not counted is therefore reported as the wrong
        /// belegart.
        /// </summary>
        private static ZuordnungsBefund BeurteileDokument(int dokumentId, EuerZuordnungsUmfeld umfeld)
        {
            if (!umfeld.KennstDuDasDokument(dokumentId, out var dokument))
                return ZuordnungsBefund.Rechnen; // Dokument nicht im geladenen Ausschnitt.

            if (!IstGerechneteBelegart(dokument))
                return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufNichtGerechneterBelegart, Belegartname(dokument));

            if (EuerVorgangMapper.IstEntwurf(dokument))
                return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufEntwurfsdokument);

            if (dokument.Storniert)
                return ZuordnungsBefund.Melde(EuerHinweisGrund.ZahlungAufStorniertemDokument);

            return ZuordnungsBefund.Rechnen;
        }

        /// <summary>Rechnung, Gutschrift, Rechnungskorrektur und abschlagsartige Belege werden gerechnet.</summary>
        private static bool IstGerechneteBelegart(Dokument d)
        {
            // Trimmed and compared case-insensitively, so " RECHNUNG " matches. A null type fails
            // the three comparisons and is passed to IstAbschlagsartig as null.
            var art = d.DokumentTyp?.Trim();
            return string.Equals(art, "Rechnung", StringComparison.OrdinalIgnoreCase)
                || string.Equals(art, "Gutschrift", StringComparison.OrdinalIgnoreCase)
                || string.Equals(art, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)
                || AnzahlungsBetragRegel.IstAbschlagsartig(art);
        }

        private static string Belegartname(Dokument d)
        {
            var art = d.DokumentTyp?.Trim();
            // Null, empty or whitespace-only types get the label "ohne Belegart", so the report
            // text always names something.
            return string.IsNullOrWhiteSpace(art) ? "ohne Belegart" : art;
        }
    }
}
