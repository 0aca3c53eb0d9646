/*
 * Plain data holder for a snapshot of an installment or final invoice: its basis document,
 * percentage and amount, running totals, tax groups and earlier documents credited against it. The
 * nested group and credit types are plain property bags too, with no checks between their fields.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    public class AbschlagsrechnungSnapshot
    {
        /// <summary>
        /// Holds 2, while SnapshotVersion defaults to 1; nothing in these types links the two or
        /// fills the nullable Forderung fields automatically.
        /// </summary>
        public const int VersionMitForderung = 2;

        public int SnapshotVersion { get; set; } = 1;
        public long BasisdokumentId { get; set; }
        public string Abschlagsart { get; set; } = "Einfach";
        public int AbschlagsNummer { get; set; } = 1;
        public decimal AbschlagsProzent { get; set; }
        public decimal AbschlagsBetrag { get; set; }
        public string Leistungsbeschreibung { get; set; } = "";
        public decimal GesamtsummeBasis { get; set; }
        public decimal BereitsAbgerechnet { get; set; }
        public decimal KumulierteZwischensumme { get; set; }
        public decimal AktuellFaellig { get; set; }
        public decimal UstProzent { get; set; }
        public int ZahlungszielTage { get; set; }
        public decimal RestbetragNachAbschlag { get; set; }

        public bool IstSchlussrechnung { get; set; }

        // SummeAbschlaege: Summe aller gebuchten Abschlags-Brutto-Partial-Payments
        //   bzw. alle Abschlaege dieses Auftrags bei Aufsummation.
        // SchlussrechnungRestbetrag: Brutto der Schlussrechnung abzgl.
        //   gebuchter Abschlags-Zahlungen (kann negativ sein, wenn
        //   Abschlaege den Rechnungsbetrag uebersteigen).
        public decimal SummeAbschlaege { get; set; }
        public decimal SchlussrechnungRestbetrag { get; set; }

        // Vertragssumme der Grundrechnung zum Ausstellungszeitpunkt.
        public decimal? ForderungBrutto { get; set; }
        public decimal? ForderungNetto { get; set; }
        public decimal? ForderungUst { get; set; }
        /// <summary>
        /// Each list is null unless set, so readers must handle a missing list as well as an empty
        /// one.
        /// </summary>
        public List<AbschlagsSteuergruppe>? BasisGruppen { get; set; }
        public List<AbschlagsSteuergruppe>? ForderungGruppen { get; set; }
        public List<AbschlagsAnrechnung>? Anrechnungen { get; set; }
    }

    /// <summary>
    /// One tax-rate bucket; Netto, Ust and Brutto are stored separately and are not kept consistent
    /// with each other here.
    /// </summary>
    public class AbschlagsSteuergruppe
    {
        public decimal UstProzent { get; set; }
        public int Kategorie { get; set; }
        public decimal Netto { get; set; }
        public decimal Ust { get; set; }
        public decimal Brutto { get; set; }
    }

    /// <summary>
    /// One earlier document counted against this invoice, with its own optional tax buckets.
    /// </summary>
    public class AbschlagsAnrechnung
    {
        public int DokumentId { get; set; }
        public int Nr { get; set; }
        public DateTime Datum { get; set; }
        public string? Belegart { get; set; }
        /// <summary>
        /// Nullable, unlike Brutto, so an absent document gross is distinct from zero.
        /// </summary>
        public decimal? BelegBrutto { get; set; }
        public decimal Netto { get; set; }
        public decimal Ust { get; set; }
        public decimal Brutto { get; set; }
        /// <summary>
        /// Kept apart from Brutto, so a credited document can have been only partly received.
        /// </summary>
        public decimal Erhalten { get; set; }
        public List<AbschlagsSteuergruppe>? Gruppen { get; set; }
    }
}
