using System;

namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>Kopf-Angaben laut aktuellem USt1A (Stand 12/2025).</summary>
    public sealed class UStVaFormularKopf
    {
        public string Steuernummer { get; set; } = string.Empty; // 13-stellig (Länderkz., FA-Nr., Bearbeitungskz., Lfd. Nr.)
        /// <summary>
        /// Text fields default to empty rather than null, so they can be compared or concatenated
        /// without null checks.
        /// </summary>
        public string Finanzamt { get; set; } = string.Empty;
        public string Unternehmer { get; set; } = string.Empty;
        public string Anschrift { get; set; } = string.Empty;
        /// <summary>Wirtschafts-Identifikationsnummer: Gittermuster DE-999-999-999-99 (Nr. 8).</summary>
        public string WirtschaftsId { get; set; } = string.Empty;
        /// <summary>Telefonnummer für Rückfragen (Nr. 55).</summary>
        public string Telefon { get; set; } = string.Empty;
        /// <summary>E-Mail-Adresse für Rückfragen (Nr. 56).</summary>
        public string Email { get; set; } = string.Empty;

        // Checkboxen
        public bool Berichtigung { get; set; }
        /// <summary>
        /// Checkboxes default to false, so an unset box stays unticked.
        /// </summary>
        public bool BelegeBeigefuegt { get; set; }
        public bool Verrechnung { get; set; }
        public bool SepaAussetzen { get; set; } // "Bankeinzug nach § 18 Abs. 1 Satz 2 UStG aussetzen"
        /// <summary>Festgesetzte Sondervorauszahlung (Nr. 33).</summary>
        public decimal? FestgesetzteSondervorauszahlung { get; set; }
        /// <summary>Nachweis: Antrag/FA-Bescheid (Nr. 34).</summary>
        public string SondervorauszahlungNachweis { get; set; } = string.Empty;

        // Dauerfristverlängerung
        /// <summary>Letzter Monat der Dauerfristverlängerung 1-12 (Nr. 35).</summary>
        public int? LetzterDauerfristMonat { get; set; }

        /// <summary>Datum des Wechsels zur Regelbesteuerung bei Übernahme eines Teilbetriebs (Nr. 36).</summary>
        public DateTime? WechselRegelbesteuerung { get; set; }

        // Ergänzende Angaben (Nr. 57-59)
        /// <summary>Art der ergänzenden Angaben 1-9 (Nr. 57).</summary>
        public int? ErgaenzendeAngabenArt { get; set; }
        /// <summary>
        /// Stays an empty string, not null, even while ErgaenzendeAngabenArt is null.
        /// </summary>
        public string ErgaenzendeAngabenText { get; set; } = string.Empty;
    }
}
