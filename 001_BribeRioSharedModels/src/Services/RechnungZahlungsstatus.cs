/*
 * Recomputes an invoice's open item from its payment entries and writes the outcome back to the
 * document's sums, Bezahlt flag, DokumentStatus and payment date. NachZahlungen and NachKorrektur
 * split the entries into customer payments and correction bookings and store both sums. They then
 * derive the latest payment date and the skonto reference date and call BerechneOffenePosten,
 * which reads skonto, cancellation, draft and goodwill data from the document. Both re-check the
 * result with OhneVerspaetetesSkonto, so a remainder written off by skonto reopens after a late
 * payment. NachZahlungen finishes through ApplyToDokument; NachKorrektur sets the fields itself.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Zentrale Neuberechnung: Ursprungsbetrag − (Kundenzahlungen + Korrekturen).
    /// </summary>
    public static class RechnungZahlungsstatus
    {
        /// <summary>
        /// Marks an empty payment date: it is written when nothing is paid, and null or any value
        /// up to and including it counts as empty.
        /// </summary>
        public static readonly DateTime ZahlungseingangLeerDatum = new DateTime(1800, 1, 1);

        /// <summary>
        /// Geaendert reports whether Bezahlt, DokumentStatus or the payment date changed; Op is the
        /// result after the late-skonto check.
        /// </summary>
        public readonly record struct Nachlauf(bool Geaendert, OffenePostenErgebnis Op);

        public static OffenePostenErgebnis BerechneOffenePosten(
            Dokument dokument,
            decimal summeZahlungen,
            decimal summeKorrekturen,
            DateTime? letzteZahlung = null)
        {
            ArgumentNullException.ThrowIfNull(dokument);

            var skontoSpielraum = 0m;
            // The margin is only set when skonto is active; a used skonto whose stored real amount
            // is 0 falls back to the calculated amount.
            if (dokument.SkontoAktiv)
            {
                // Gespeicherter Skontobetrag, wenn genutzt, sonst berechneter Betrag.
                skontoSpielraum = dokument.SkontoGenutzt && dokument.SkontoBetragReal > 0
                    ? dokument.SkontoBetragReal
                    : dokument.SkontoBetragBerechnet;
            }

            var ursprungsbetrag = OffenePostenBasis.Ursprungsbetrag(dokument);

            // Without an explicit date, the stored ZahlungseingangDatum decides whether the
            // payment counts as on time.
            return RechnungOffenePostenService.Berechne(
                ursprungsbetrag,
                summeZahlungen,
                summeKorrekturen,
                istStorniert: dokument.Storniert,
                istEntwurf: BelegentwurfRegel.Ist(dokument),
                skontoSpielraum,
                istKulanz: dokument.IstKulanzErledigt,
                letzteZahlung: letzteZahlung ?? dokument.ZahlungseingangDatum,
                skontoFaelligBis: dokument.SkontoFaelligBis);
        }

        public static (bool Bezahlt, bool TeilweiseBezahlt, OffenePostenErgebnis Op) StatusNachZahlungserfassung(
            Dokument dokument,
            decimal summeZahlungen,
            DateTime? letzteZahlung = null)
        {
            // Corrections are passed as 0, so a claim already reduced by corrections is not
            // reflected here.
            var op = BerechneOffenePosten(dokument, summeZahlungen, 0m, letzteZahlung);
            var hatZahlung = summeZahlungen > RechnungOffenePostenService.Tolerance;
            // Needs a payment above tolerance: a cancelled or goodwill result counts as settled,
            // but without payments it is neither paid nor partly paid.
            var bezahlt = hatZahlung && (op.IstAusgeglichen || op.IstGuthaben);
            var teilweise = hatZahlung && !bezahlt;
            return (bezahlt, teilweise, op);
        }

        /// <summary>In-Memory-Summen wie nach Erfassung.</summary>
        public static void ApplyZahlungSummenToDokument(Dokument dokument, decimal summeZahlungen, decimal summeKorrekturen)
        {
            ArgumentNullException.ThrowIfNull(dokument);
            // Only the stored sums change; status and Bezahlt are left to ApplyToDokument or
            // NachKorrektur.
            dokument.GesamtBezahltBetrag = summeZahlungen;
            dokument.GesamtKorrekturBetrag = summeKorrekturen;
        }

        /// <param name="setAbgeschlossen">
        /// null oder true = bei Ausgleich „Abgeschlossen“.
        /// false = bei Ausgleich bisherigen Status behalten (ohne Status „Offen“).
        /// </param>
        /// <param name="letztesZahlungsdatum">Datum der letzten Kundenzahlung (ohne Korrekturbuchungen); für Abgeschlossen/Guthaben.</param>
        /// <param name="skontoStichtag">Stichtag der Skonto-Frist; null → <paramref name="letztesZahlungsdatum"/>.</param>
        public static bool ApplyToDokument(
            Dokument dokument,
            OffenePostenErgebnis op,
            bool? setAbgeschlossen,
            DateTime? letztesZahlungsdatum = null,
            DateTime? skontoStichtag = null)
        {
            ArgumentNullException.ThrowIfNull(dokument);

            // op is a struct copy, so this adjustment does not reach the caller; NachZahlungen
            // repeats it for its return value.
            op = OhneVerspaetetesSkonto(dokument, op, skontoStichtag ?? letztesZahlungsdatum);
            var zaehltAlsVollstaendigBezahlt = op.IstAusgeglichen || op.IstGuthaben;
            // Cancelled or goodwill invoices without customer payments are not marked paid even
            // though their result counts as settled; with payments, they are.
            var bezahlt = (op.IstKulanz || op.IstStorniert)
                && op.SummeZahlungen <= RechnungOffenePostenService.Tolerance
                ? false
                : zaehltAlsVollstaendigBezahlt;
            // Reads the old DokumentStatus, so it must run before the status field is overwritten
            // below.
            var neuerStatus = RechnungStatusService.ResolveDokumentStatusAfterZahlung(
                dokument.DokumentStatus,
                op,
                setAbgeschlossen);

            var zahlungsdatumVorher = dokument.ZahlungseingangDatum;

            // Sind Bezahlt- und Statusfeld bereits so gesetzt, zählt nur noch eine Änderung
            // des Zahlungseingangsdatums als Änderung.
            var doubleApplyAbgewendet = dokument.Bezahlt == bezahlt
                && string.Equals(dokument.DokumentStatus, neuerStatus, StringComparison.Ordinal);
            dokument.Bezahlt = bezahlt;
            dokument.DokumentStatus = neuerStatus;
            ApplyZahlungseingangDatum(dokument, op, letztesZahlungsdatum);
            // A changed flag or status always reports a change; otherwise only a moved payment
            // date does.
            if (doubleApplyAbgewendet)
                return dokument.ZahlungseingangDatum != zahlungsdatumVorher;
            return true;
        }

        /// <summary>
        /// Filtert Roh-Zahlungen, berechnet Summen, OP und Belegfelder in einem Lauf.
        /// </summary>
        public static Nachlauf NachZahlungen(
            Dokument dokument,
            IEnumerable<ZahlungseingangModel> zahlungen,
            bool? setAbgeschlossen)
        {
            ArgumentNullException.ThrowIfNull(dokument);

            // A null collection and null entries are skipped, so both sums may end up 0.
            var liste = (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>()).Where(z => z != null).ToList();
            // Correction entries are summed and negated: bookings of −20 and −5 give
            // summeKorrekturen 25, which reduces the claim in Berechne.
            var summeKorrekturen = -liste.Where(IstKorrektur).Sum(z => z.Betrag);
            // Every entry whose Zahlungsart is not Rechnungskorrektur counts as a customer
            // payment, with its sign kept.
            var summeZahlungen = liste.Where(z => !IstKorrektur(z)).Sum(z => z.Betrag);

            ApplyZahlungSummenToDokument(dokument, summeZahlungen, summeKorrekturen);

            // Latest customer payment date, ignoring corrections; null when there is none.
            var letztesZahlungsdatum = liste
                .Where(z => !IstKorrektur(z))
                .OrderByDescending(z => z.Zahlungsdatum)
                .Select(z => (DateTime?)z.Zahlungsdatum)
                .FirstOrDefault();

            var skontoStichtag = SkontoAnrechnung.Stichtag(dokument, liste);

            // The skonto reference date is passed as letzteZahlung; when it is null,
            // BerechneOffenePosten falls back to the stored ZahlungseingangDatum.
            var op = BerechneOffenePosten(dokument, summeZahlungen, summeKorrekturen, letzteZahlung: skontoStichtag);
            var geaendert = ApplyToDokument(dokument, op, setAbgeschlossen, letztesZahlungsdatum, skontoStichtag);
            // Returns the same adjusted result that ApplyToDokument used internally, so callers
            // see the values that were applied.
            return new Nachlauf(geaendert, OhneVerspaetetesSkonto(dokument, op, skontoStichtag ?? letztesZahlungsdatum));
        }

        /// <summary>
        /// Nach dem Sichern/Aktualisieren einer Rechnungskorrektur: offener Betrag und Originalstatus neu ableiten.
        /// </summary>
        public static bool NachKorrektur(Dokument rechnung, IEnumerable<ZahlungseingangModel> zahlungen)
        {
            ArgumentNullException.ThrowIfNull(rechnung);

            var liste = (zahlungen ?? Enumerable.Empty<ZahlungseingangModel>()).Where(z => z != null).ToList();
            // Einheitliches Vorzeichen: wie NachZahlungen – Korrektur = − Summe der Korrekturbuchungen.
            var summeKorrekturen = -liste.Where(IstKorrektur).Sum(z => z.Betrag);
            var summeZahlungen = liste.Where(z => !IstKorrektur(z)).Sum(z => z.Betrag);
            ApplyZahlungSummenToDokument(rechnung, summeZahlungen, summeKorrekturen);

            // The sums are already stored, so a cancelled invoice still gets updated sums while
            // the method reports no change.
            if (rechnung.Storniert)
                return false;

            var letztesZahlungsdatum = liste
                .Where(z => !IstKorrektur(z))
                .OrderByDescending(z => z.Zahlungsdatum)
                .Select(z => (DateTime?)z.Zahlungsdatum)
                .FirstOrDefault();

            var skontoStichtag = SkontoAnrechnung.Stichtag(rechnung, liste);
            // The late-skonto check is applied here directly, because this path does not go
            // through ApplyToDokument.
            var op = OhneVerspaetetesSkonto(
                rechnung,
                BerechneOffenePosten(rechnung, summeZahlungen, summeKorrekturen, letzteZahlung: skontoStichtag),
                skontoStichtag ?? letztesZahlungsdatum);
            var hatZahlungen = summeZahlungen > RechnungOffenePostenService.Tolerance;
            var zaehltBezahlt = op.IstAusgeglichen || op.IstGuthaben;

            // Als bezahlt markierte Rechnungen ohne erfasste Zahlungen nach Korrektur nicht wieder öffnen.
            if (!zaehltBezahlt && rechnung.Bezahlt && !hatZahlungen)
                return false;

            // Settling by corrections alone keeps Bezahlt false unless it was already true:
            // original 100 with corrections 100 and no payments gives Abgeschlossen, with Bezahlt
            // still false.
            var neuerBezahlt = zaehltBezahlt && (hatZahlungen || rechnung.Bezahlt);
            // An unsettled invoice is only re-derived if its status is blank, Offen, Teilweise
            // bezahlt or Abgeschlossen; other texts such as Abgemahnt are kept.
            var neuerStatus = zaehltBezahlt
                ? RechnungStatusService.TextAbgeschlossen
                : IstAusZahlungenAbgeleitet(rechnung.DokumentStatus)
                    ? RechnungStatusService.ToDokumentStatusText(op)
                    : rechnung.DokumentStatus;

            var geaendert = rechnung.Bezahlt != neuerBezahlt
                || !string.Equals(rechnung.DokumentStatus, neuerStatus, StringComparison.Ordinal);
            rechnung.Bezahlt = neuerBezahlt;
            rechnung.DokumentStatus = neuerStatus;
            return geaendert;
        }

        private static bool IstAusZahlungenAbgeleitet(string? status)
            => string.IsNullOrWhiteSpace(status)
               || string.Equals(status, RechnungStatusService.TextOffen, StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, RechnungStatusService.TextTeilweiseBezahlt, StringComparison.OrdinalIgnoreCase)
               || RechnungStatusService.IsAbgeschlossenStatus(status);

        /// <summary>
        /// Matches on the payment type text, ignoring case; every other type counts as a customer
        /// payment.
        /// </summary>
        private static bool IstKorrektur(ZahlungseingangModel z)
            => string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase);

        private static void ApplyZahlungseingangDatum(
            Dokument dokument,
            OffenePostenErgebnis op,
            DateTime? letztesZahlungsdatum)
        {
            var ausgeglichen = op.IstAusgeglichen || op.IstGuthaben;
            // teilweise means any customer payment above tolerance; the settled case is checked
            // first, so here it only covers remaining partial payments.
            var teilweise = op.SummeZahlungen > RechnungOffenePostenService.Tolerance;

            // Storniertes Dokument ohne Kundenzahlung: Datum bleibt unverändert.
            if (op.IstStorniert && !teilweise)
                return;

            if (ausgeglichen)
            {
                // Prefers the latest payment date, then a non-empty stored date, and otherwise the
                // current time.
                dokument.ZahlungseingangDatum = letztesZahlungsdatum
                    ?? (IsLeerZahlungseingangDatum(dokument.ZahlungseingangDatum)
                        ? DateTime.Now
                        : dokument.ZahlungseingangDatum);
                return;
            }

            if (teilweise)
            {
                // A partial payment without a known date keeps the stored date.
                if (letztesZahlungsdatum.HasValue)
                    dokument.ZahlungseingangDatum = letztesZahlungsdatum;
                return;
            }

            // Nothing paid and nothing settled resets the date to the empty marker.
            dokument.ZahlungseingangDatum = ZahlungseingangLeerDatum;
        }

        private static bool IsLeerZahlungseingangDatum(DateTime? dt)
            => !dt.HasValue || dt.Value <= ZahlungseingangLeerDatum;

        /// <summary>
        /// Rechnet ein nur über den Skonto-Spielraum ausgeglichenes Ergebnis ohne Spielraum neu,
        /// wenn die letzte Zahlung nicht fristgerecht war.
        /// </summary>
        public static OffenePostenErgebnis OhneVerspaetetesSkonto(Dokument? dokument, OffenePostenErgebnis op, DateTime? letztesZahlungsdatum)
        {
            // Only settled results that are not cancelled, goodwill or draft can owe their balance
            // to the skonto margin.
            if (dokument == null || !op.IstAusgeglichen || op.IstStorniert || op.IstKulanz || op.IstEntwurf)
                return op;

            // If payments alone cover the claim within tolerance, skonto did not matter.
            // Otherwise, for example with claim 90 and payments 88, a late payment is recomputed
            // with margin 0 and leaves 2 open; no dates are passed, because with no margin left
            // there is nothing to check.
            if (op.EffektiveForderung - op.SummeZahlungen <= RechnungOffenePostenService.Tolerance)
                return op;

            // Fristgerecht gezahlt: Skonto bleibt angerechnet.
            if (SkontoAnrechnung.IstFristgerecht(letztesZahlungsdatum, dokument.SkontoFaelligBis))
                return op;

            // Frist überschritten: der Spielraum entfällt, der Rest bleibt offen.
            return RechnungOffenePostenService.Berechne(
                op.Ursprungsbetrag,
                op.SummeZahlungen,
                op.SummeKorrekturen,
                istStorniert: op.IstStorniert,
                istEntwurf: op.IstEntwurf,
                skontoSpielraum: 0m,
                istKulanz: op.IstKulanz);
        }
    }
}
