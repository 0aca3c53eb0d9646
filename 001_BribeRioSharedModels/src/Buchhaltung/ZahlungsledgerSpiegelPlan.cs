using System;
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Plan zur Spiegelung einer alten <see cref="ZahlungseingangModel"/>-Zahlung in den Zahlungs-Ledger;
    /// Schlüssel ist <see cref="ZahlungseingangModel.Id"/>.
    /// </summary>
    public sealed class ZahlungsledgerSpiegelPlan
    {
        /// <summary><see cref="ZahlungseingangModel.Id"/> der gespiegelten Altzahlung.</summary>
        public int AltZahlungId { get; init; }

        public int FirmaId { get; init; }

        /// <summary>user_id; null bei leerer Guid.</summary>
        public Guid? UserId { get; init; }

        /// <summary>dokument_id nur bei positivem Dokumentbezug; sonst null.</summary>
        public int? DokumentId { get; init; }

        /// <summary>beleg_id nur bei positivem Eingangsbuch-Bezug und fehlendem Dokumentbezug; sonst null.</summary>
        public int? BelegId { get; init; }

        /// <summary>Betrag der Altzahlung.</summary>
        public decimal Betrag { get; init; }

        /// <summary>Mit Beleg Ausgang, ohne Beleg Eingang; bei negativem Betrag umgekehrt.</summary>
        public PaymentDirection Richtung { get; init; }

        /// <summary>Bankverbindung der Firma, sofern positiv; sonst null.</summary>
        public int? GeldkontoId { get; init; }

        /// <summary>Zahlungsdatum, sofern gesetzt; sonst null.</summary>
        public DateTime? Buchungsdatum { get; init; }

        /// <summary>Zahlungsdatum, sofern gesetzt; sonst null.</summary>
        public DateTime? Wertstellungsdatum { get; init; }

        /// <summary>Datumsgüte: mit Zahlungsdatum exakt, sonst unbekannt.</summary>
        public DatumsGuete DatumsGuete { get; init; }

        /// <summary>Mit Zahlungsdatum bestätigt, sonst offen.</summary>
        public PaymentTransactionStatus Status { get; init; }

        /// <summary><see cref="ZahlungseingangModel.Zahlungsart"/> unverändert.</summary>
        public string Verwendungszweck { get; init; }

        /// <summary>false, wenn weder dokument_id noch eingangbuch_id gesetzt ist.</summary>
        public bool IstSpiegelbar { get; init; }

        /// <summary>Aus der Zahlungsart abgeleiteter Zuordnungstyp.</summary>
        public PaymentAllocationType Typ { get; init; } = PaymentAllocationType.Zahlung;

        /// <summary>Herkunft der gespiegelten Transaktion.</summary>
        public PaymentSource Quelle { get; init; } = PaymentSource.Altledgerspiegel;

        /// <summary>Begründung bei <see cref="IstSpiegelbar"/> = false; sonst leer.</summary>
        public string Grund { get; init; } = string.Empty;

        /// <summary>
        /// Ableitungsregeln:
        /// <list type="bullet">
        ///   <item>DokumentId bzw. BelegId nur bei positivem Bezug; beide leer: nicht spiegelbar mit Grund,</item>
        ///   <item>GeldkontoId aus der Bankverbindung der Firma, sonst null,</item>
        ///   <item>mit Zahlungsdatum: Buchungs-/Wertstellungsdatum = Zahlungsdatum, Status bestätigt; sonst ohne Datum und offen,</item>
        ///   <item>Richtung: mit Beleg Ausgang, ohne Beleg Eingang, bei negativem Betrag umgekehrt,</item>
        ///   <item>Typ: "Rechnungskorrektur"/"Verrechnung" Forderungsminderung, "Guthaben-Rückzahlung" Rückzahlung, sonst Zahlung.</item>
        /// </list>
        /// </summary>
        public static ZahlungsledgerSpiegelPlan Aus(ZahlungseingangModel alt)
        {
            // A null input throws instead of producing a non-mirrorable plan.
            if (alt == null) throw new ArgumentNullException(nameof(alt));

            //Bezug: dokument_id (positiver Dokumentbezug) oder eingangbuch_id (positiver Eingangsbuch-Bezug); nie beide belegt

            int? dokumentId = alt.DokumentId > 0 ? alt.DokumentId : (int?)null;
            // The document reference wins. The receipt id is taken only when there is no document
            // id, so at most one of them is set. Zero and negative ids count as absent.
            int? belegId = dokumentId.HasValue ? null
                : (alt.EingangbuchId > 0 ? alt.EingangbuchId : (int?)null);

            // This single check drives the two dates, the date quality and the status together.
            // Without a date the quality is Unbekannt, so ZahlungsLedger.Wirksamkeitsdatum later
            // returns null for the transaction.
            bool hatZahlungsdatum = TaxDatum.IstGesetzt(alt.Zahlungsdatum);

            // The plan is built even when it is not mirrorable, so callers must check
            // IstSpiegelbar. Betrag keeps its sign. The sign only flips the direction here, and
            // ZahlungsLedger.Zahlbetrag later uses the absolute value.
            var plan = new ZahlungsledgerSpiegelPlan
            {
                AltZahlungId = alt.Id,
                FirmaId = alt.FirmaId,
                UserId = alt.UserId == Guid.Empty ? (Guid?)null : alt.UserId,
                DokumentId = dokumentId,
                BelegId = belegId,
                Betrag = alt.Betrag,
                Richtung = RichtungAus(belegId, alt.Betrag),
                Typ = TypAus(alt.Zahlungsart),
                GeldkontoId = alt.FirmaBankverbindungId is > 0 ? alt.FirmaBankverbindungId : (int?)null,
                Buchungsdatum = hatZahlungsdatum ? alt.Zahlungsdatum : null,
                Wertstellungsdatum = hatZahlungsdatum ? alt.Zahlungsdatum : null,
                DatumsGuete = hatZahlungsdatum ? DatumsGuete.Bestaetigt : DatumsGuete.Unbekannt,
                Status = hatZahlungsdatum ? PaymentTransactionStatus.Bestaetigt : PaymentTransactionStatus.Erfasst,
                Verwendungszweck = alt.Zahlungsart,
                IstSpiegelbar = dokumentId.HasValue || belegId.HasValue,
                Grund = (dokumentId.HasValue || belegId.HasValue)
                    ? string.Empty
                    : "keine Zuordnung: weder dokument_id noch eingangbuch_id gesetzt"
            };

            return plan;
        }

        private static PaymentAllocationType TypAus(string zahlungsart)
        {
            string wert = zahlungsart?.Trim();
            // Null, empty and whitespace-only text all count as an ordinary payment.
            if (string.IsNullOrEmpty(wert)) return PaymentAllocationType.Zahlung;

            // Matching uses the trimmed text and ignores case. Any text not listed here becomes an
            // ordinary payment.
            return wert.Equals("Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)
                || wert.Equals("Verrechnung", StringComparison.OrdinalIgnoreCase)
                ? PaymentAllocationType.Forderungsminderung
                : wert.Equals("Guthaben-Rückzahlung", StringComparison.OrdinalIgnoreCase)
                    ? PaymentAllocationType.Rueckzahlung
                    : PaymentAllocationType.Zahlung;
        }

        private static PaymentDirection RichtungAus(int? belegId, decimal betrag)
        {
            // Zero counts as non-negative. Example: with a receipt, -20 gives incoming and +20
            // outgoing. Without a receipt, -20 gives outgoing.
            var vonKategorie = belegId.HasValue ? PaymentDirection.Ausgang : PaymentDirection.Eingang;
            if (betrag >= 0) return vonKategorie;
            return vonKategorie == PaymentDirection.Eingang ? PaymentDirection.Ausgang : PaymentDirection.Eingang;
        }
    }
}
