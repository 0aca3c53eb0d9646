/*
 * Flattens a BelegModel into a lightweight bindable record with one backing field per value and
 * change notification through Setze. AusBeleg copies each value once and renames several on the
 * way, such as ZahlungsempfaengerName to Kontakt, EffektiverStatusText to Status, Kostenstelle1 to
 * Kostenstelle and Erstelltdatum to ErfasstAm. The result is a snapshot: later changes to the
 * BelegModel are not reflected unless AusBeleg is called again or the properties are set directly.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels
{
    public class BelegLight : INotifyPropertyChanged
    {
        private long id;
        public long Id { get => id; set => Setze(ref id, value); }

        private int belegNr;
        public int BelegNr { get => belegNr; set => Setze(ref belegNr, value); }

        private string externeRechnungsNr;
        public string ExterneRechnungsNr { get => externeRechnungsNr; set => Setze(ref externeRechnungsNr, value); }

        private DateTime rechnungsdatum;
        public DateTime Rechnungsdatum { get => rechnungsdatum; set => Setze(ref rechnungsdatum, value); }

        private Belegtyp? art;
        public Belegtyp? Art { get => art; set => Setze(ref art, value); }

        private string kontakt;
        public string Kontakt { get => kontakt; set => Setze(ref kontakt, value); }

        private string land;
        public string Land { get => land; set => Setze(ref land, value); }

        private string ustIdNummer;
        public string UstIdNummer { get => ustIdNummer; set => Setze(ref ustIdNummer, value); }

        private bool storniert;
        public bool Storniert { get => storniert; set => Setze(ref storniert, value); }

        private decimal netto;
        public decimal Netto { get => netto; set => Setze(ref netto, value); }

        private decimal mwSt;
        public decimal MwSt { get => mwSt; set => Setze(ref mwSt, value); }

        private decimal brutto;
        public decimal Brutto { get => brutto; set => Setze(ref brutto, value); }

        private decimal? steuersatzProzent;
        public decimal? SteuersatzProzent { get => steuersatzProzent; set => Setze(ref steuersatzProzent, value); }

        private decimal bezahltBetrag;
        public decimal BezahltBetrag { get => bezahltBetrag; set => Setze(ref bezahltBetrag, value); }

        private decimal offenerBetrag;
        public decimal OffenerBetrag { get => offenerBetrag; set => Setze(ref offenerBetrag, value); }

        /// <summary>
        /// Three-valued, so null is kept apart from false and is not coerced by Setze.
        /// </summary>
        private bool? bezahlt;
        public bool? Bezahlt { get => bezahlt; set => Setze(ref bezahlt, value); }

        private DateTime? faelligAm;
        public DateTime? FaelligAm { get => faelligAm; set => Setze(ref faelligAm, value); }

        private DateTime? zahlungsdatum;
        public DateTime? Zahlungsdatum { get => zahlungsdatum; set => Setze(ref zahlungsdatum, value); }

        private string zahlungsart;
        public string Zahlungsart { get => zahlungsart; set => Setze(ref zahlungsart, value); }

        private decimal? skontoProzent;
        public decimal? SkontoProzent { get => skontoProzent; set => Setze(ref skontoProzent, value); }

        private int? skontoTage;
        public int? SkontoTage { get => skontoTage; set => Setze(ref skontoTage, value); }

        private string iban;
        public string Iban { get => iban; set => Setze(ref iban, value); }

        private string status;
        public string Status { get => status; set => Setze(ref status, value); }

        private string kategorie;
        public string Kategorie { get => kategorie; set => Setze(ref kategorie, value); }

        private string sachkonto;
        public string Sachkonto { get => sachkonto; set => Setze(ref sachkonto, value); }

        private string gegenkonto;
        public string Gegenkonto { get => gegenkonto; set => Setze(ref gegenkonto, value); }

        private string kostenstelle;
        public string Kostenstelle { get => kostenstelle; set => Setze(ref kostenstelle, value); }

        private string geldkonto;
        public string Geldkonto { get => geldkonto; set => Setze(ref geldkonto, value); }

        private bool istZuPruefen;
        public bool IstZuPruefen { get => istZuPruefen; set => Setze(ref istZuPruefen, value); }

        private DateTime? erfasstAm;
        public DateTime? ErfasstAm { get => erfasstAm; set => Setze(ref erfasstAm, value); }

        /// <summary>
        /// Filled from BelegVorhanden; a null there is passed through and not turned into false.
        /// </summary>
        private bool? dateiVorhanden;
        public bool? DateiVorhanden { get => dateiVorhanden; set => Setze(ref dateiVorhanden, value); }

        private string dateiname;
        public string Dateiname { get => dateiname; set => Setze(ref dateiname, value); }

        private int? einkaufNr;
        public int? EinkaufNr { get => einkaufNr; set => Setze(ref einkaufNr, value); }

        private bool wirtschaftsgut;
        public bool Wirtschaftsgut { get => wirtschaftsgut; set => Setze(ref wirtschaftsgut, value); }

        private bool wiederkehrend;
        public bool Wiederkehrend { get => wiederkehrend; set => Setze(ref wiederkehrend, value); }

        private bool archiviert;
        public bool Archiviert { get => archiviert; set => Setze(ref archiviert, value); }

        /// <summary>
        /// Returns null for null input instead of throwing. Because the object initializer runs
        /// before anyone can subscribe, the setter calls raise no events during construction.
        /// </summary>
        public static BelegLight AusBeleg(BelegModel beleg)
        {
            if (beleg == null)
            {
                return null;
            }

            // Further renames: Art comes from Belegtyp, Land from LandName, MwSt from Ust,
            // EinkaufNr from EinkaufBestellungId and Dateiname from FileName.
            return new BelegLight
            {
                Id = beleg.Id,
                BelegNr = beleg.BelegNr,
                ExterneRechnungsNr = beleg.ExterneRechnungsNr,
                Rechnungsdatum = beleg.Rechnungsdatum,
                Art = beleg.Belegtyp,
                Kontakt = beleg.ZahlungsempfaengerName,
                Land = beleg.LandName,
                UstIdNummer = beleg.UstIdNummer,
                Storniert = beleg.IstStorniert,
                Netto = beleg.Netto,
                MwSt = beleg.Ust,
                Brutto = beleg.Brutto,
                SteuersatzProzent = beleg.SteuersatzProzent,
                BezahltBetrag = beleg.BezahltBetrag,
                OffenerBetrag = beleg.OffenerBetrag,
                Bezahlt = beleg.Bezahlt,
                FaelligAm = beleg.FaelligAm,
                Zahlungsdatum = beleg.Zahlungsdatum,
                Zahlungsart = beleg.ZahlungsArt,
                SkontoProzent = beleg.SkontoProzent,
                SkontoTage = beleg.SkontoTage,
                Iban = beleg.Iban,
                Status = beleg.EffektiverStatusText,
                Kategorie = beleg.Kategorie,
                Sachkonto = beleg.Sachkonto,
                Gegenkonto = beleg.Gegenkonto,
                Kostenstelle = beleg.Kostenstelle1,
                Geldkonto = beleg.Geldkonto,
                IstZuPruefen = beleg.IstZuPruefen,
                ErfasstAm = beleg.Erstelltdatum,
                DateiVorhanden = beleg.BelegVorhanden,
                Dateiname = beleg.FileName,
                EinkaufNr = beleg.EinkaufBestellungId,
                Wirtschaftsgut = beleg.Wirtschaftsgut,
                Wiederkehrend = beleg.IstWiederkehrend,
                Archiviert = beleg.Archiviert
            };
        }

        /// <summary>
        /// Raised by Setze with the property name; no event fires for an assignment that leaves the
        /// value unchanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so each setter passes only
        /// the field and the value.
        /// </summary>
        protected void Setze<T>(ref T feld, T wert, [CallerMemberName] string name = null)
        {
            // Static object.Equals boxes value types and treats two nulls as equal. Decimal
            // equality ignores scale: 1.0m and 1.00m are equal, so that assignment is neither
            // stored nor notified.
            if (Equals(feld, wert))
                return;
            // The field is written before the event, so handlers that read the property already
            // see the new value.
            feld = wert;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
