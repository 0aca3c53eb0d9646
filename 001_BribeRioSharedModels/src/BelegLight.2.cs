/*
 * Holds a flat, bindable copy of a Beleg's key data: identification, amounts, payment state,
 * accounting assignment and meta flags. AusBeleg fills a new instance from a BelegModel and
 * renames several fields along the way, such as Kontakt from ZahlungsempfaengerName and ErfasstAm
 * from Erstelltdatum. Every property setter goes through Setze. Setze writes the backing field and
 * raises PropertyChanged only when the new value differs from the stored one. The instance keeps
 * no link to the source model afterwards, so it is a snapshot.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Leichtgewichtiges Beleg-Modell mit INotifyPropertyChanged.
    /// </summary>
    public class BelegLight : INotifyPropertyChanged
    {
        // ── Identifikation ──
        private long id;
        /// <summary>
        /// All properties share one pattern: a private backing field and a setter routed through
        /// Setze. Until a property is assigned it holds its type's default, for example 0 for Id
        /// and DateTime.MinValue for Rechnungsdatum.
        /// </summary>
        public long Id { get => id; set => Setze(ref id, value); }

        private int belegNr;
        public int BelegNr { get => belegNr; set => Setze(ref belegNr, value); }

        private string? externeRechnungsNr;
        public string? ExterneRechnungsNr { get => externeRechnungsNr; set => Setze(ref externeRechnungsNr, value); }

        private DateTime rechnungsdatum;
        public DateTime Rechnungsdatum { get => rechnungsdatum; set => Setze(ref rechnungsdatum, value); }

        private Belegtyp? art;
        /// <summary>
        /// Nullable, so a Beleg without a type keeps null rather than the enum's default value.
        /// AusBeleg fills it from BelegModel.Belegtyp.
        /// </summary>
        public Belegtyp? Art { get => art; set => Setze(ref art, value); }

        private string? kontakt;
        /// <summary>
        /// AusBeleg fills this with the payee name from ZahlungsempfaengerName.
        /// </summary>
        public string? Kontakt { get => kontakt; set => Setze(ref kontakt, value); }

        private string? land;
        public string? Land { get => land; set => Setze(ref land, value); }

        private string? ustIdNummer;
        public string? UstIdNummer { get => ustIdNummer; set => Setze(ref ustIdNummer, value); }

        private bool storniert;
        public bool Storniert { get => storniert; set => Setze(ref storniert, value); }

        // ── Beträge ──
        private decimal netto;
        /// <summary>
        /// Netto, MwSt and Brutto are stored independently. Setting one never recalculates the
        /// others, so whoever assigns them keeps them consistent.
        /// </summary>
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
        /// <summary>
        /// Copied as is rather than derived from Brutto minus BezahltBetrag, so it changes only
        /// when assigned directly.
        /// </summary>
        public decimal OffenerBetrag { get => offenerBetrag; set => Setze(ref offenerBetrag, value); }

        // ── Status & Zahlung ──
        private bool? bezahlt;
        /// <summary>
        /// Three states: null is distinct from false here, unlike the plain bool Storniert.
        /// </summary>
        public bool? Bezahlt { get => bezahlt; set => Setze(ref bezahlt, value); }

        private DateTime? faelligAm;
        public DateTime? FaelligAm { get => faelligAm; set => Setze(ref faelligAm, value); }

        private DateTime? zahlungsdatum;
        public DateTime? Zahlungsdatum { get => zahlungsdatum; set => Setze(ref zahlungsdatum, value); }

        private string? zahlungsart;
        public string? Zahlungsart { get => zahlungsart; set => Setze(ref zahlungsart, value); }

        private decimal? skontoProzent;
        public decimal? SkontoProzent { get => skontoProzent; set => Setze(ref skontoProzent, value); }

        private int? skontoTage;
        public int? SkontoTage { get => skontoTage; set => Setze(ref skontoTage, value); }

        private string? iban;
        public string? Iban { get => iban; set => Setze(ref iban, value); }

        // ── Buchhalterisches ──
        private string? status;
        /// <summary>
        /// Receives EffektiverStatusText at conversion time and does not follow later changes to
        /// the model.
        /// </summary>
        public string? Status { get => status; set => Setze(ref status, value); }

        private string? kategorie;
        public string? Kategorie { get => kategorie; set => Setze(ref kategorie, value); }

        private string? sachkonto;
        public string? Sachkonto { get => sachkonto; set => Setze(ref sachkonto, value); }

        private string? gegenkonto;
        public string? Gegenkonto { get => gegenkonto; set => Setze(ref gegenkonto, value); }

        private string? kostenstelle;
        /// <summary>
        /// AusBeleg fills this only from Kostenstelle1.
        /// </summary>
        public string? Kostenstelle { get => kostenstelle; set => Setze(ref kostenstelle, value); }

        private string? geldkonto;
        public string? Geldkonto { get => geldkonto; set => Setze(ref geldkonto, value); }

        private FreigabeStatus freigabe;
        /// <summary>
        /// Not nullable, so a fresh instance starts at default(FreigabeStatus) until assigned.
        /// </summary>
        public FreigabeStatus Freigabe { get => freigabe; set => Setze(ref freigabe, value); }

        private bool istZuPruefen;
        public bool IstZuPruefen { get => istZuPruefen; set => Setze(ref istZuPruefen, value); }

        private string? geprueftVon;
        public string? GeprueftVon { get => geprueftVon; set => Setze(ref geprueftVon, value); }

        private string? freigegebenVon;
        public string? FreigegebenVon { get => freigegebenVon; set => Setze(ref freigegebenVon, value); }

        // ── Meta ──
        private DateTime? erfasstAm;
        public DateTime? ErfasstAm { get => erfasstAm; set => Setze(ref erfasstAm, value); }

        private bool? dateiVorhanden;
        public bool? DateiVorhanden { get => dateiVorhanden; set => Setze(ref dateiVorhanden, value); }

        private string? dateiname;
        public string? Dateiname { get => dateiname; set => Setze(ref dateiname, value); }

        private int? einkaufNr;
        public int? EinkaufNr { get => einkaufNr; set => Setze(ref einkaufNr, value); }

        private bool wirtschaftsgut;
        public bool Wirtschaftsgut { get => wirtschaftsgut; set => Setze(ref wirtschaftsgut, value); }

        private bool wiederkehrend;
        public bool Wiederkehrend { get => wiederkehrend; set => Setze(ref wiederkehrend, value); }

        private bool archiviert;
        public bool Archiviert { get => archiviert; set => Setze(ref archiviert, value); }

        // ── Konvertierung aus vollem Modell ──
        public static BelegLight AusBeleg(BelegModel beleg)
        {
            // A null input yields null despite the non-nullable return type. The null-forgiving
            // operator only silences the compiler warning, so callers must check the result
            // themselves.
            if (beleg == null) return null!;

            // The object initializer runs every setter and therefore Setze. No handler can be
            // attached to the new object yet, so no PropertyChanged events fire during conversion.
            return new BelegLight
            {
                Id                      = beleg.Id,
                BelegNr                 = beleg.BelegNr,
                ExterneRechnungsNr      = beleg.ExterneRechnungsNr,
                Rechnungsdatum          = beleg.Rechnungsdatum,
                Art                     = beleg.Belegtyp,
                Kontakt                 = beleg.ZahlungsempfaengerName,
                Land                    = beleg.LandName,
                UstIdNummer             = beleg.UstIdNummer,
                Storniert               = beleg.IstStorniert,
                Netto                   = beleg.Netto,
                MwSt                    = beleg.Ust,
                Brutto                  = beleg.Brutto,
                SteuersatzProzent       = beleg.SteuersatzProzent,
                BezahltBetrag           = beleg.BezahltBetrag,
                OffenerBetrag           = beleg.OffenerBetrag,
                Bezahlt                 = beleg.Bezahlt,
                FaelligAm               = beleg.FaelligAm,
                Zahlungsdatum           = beleg.Zahlungsdatum,
                Zahlungsart             = beleg.ZahlungsArt,
                SkontoProzent           = beleg.SkontoProzent,
                SkontoTage              = beleg.SkontoTage,
                Iban                    = beleg.Iban,
                Status                  = beleg.EffektiverStatusText,
                Kategorie               = beleg.Kategorie,
                Sachkonto               = beleg.Sachkonto,
                Gegenkonto              = beleg.Gegenkonto,
                Kostenstelle            = beleg.Kostenstelle1,
                Geldkonto               = beleg.Geldkonto,
                Freigabe                = beleg.FreigabeStatus,
                IstZuPruefen            = beleg.IstZuPruefen,
                GeprueftVon             = beleg.GeprueftVonName,
                FreigegebenVon          = beleg.FreigegebenVonName,
                ErfasstAm               = beleg.Erstelltdatum,
                DateiVorhanden          = beleg.BelegVorhanden,
                Dateiname               = beleg.FileName,
                EinkaufNr               = beleg.EinkaufBestellungId,
                Wirtschaftsgut          = beleg.Wirtschaftsgut,
                Wiederkehrend           = beleg.IstWiederkehrend,
                Archiviert              = beleg.Archiviert,
            };
        }

        // ── INotifyPropertyChanged ──
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so value types are boxed and their own equality applies.
        /// Strings compare by content, and null equals null. Decimals compare numerically, so 10.0m
        /// and 10.00m count as equal and raise nothing. CallerMemberName supplies the calling
        /// property's name, for example "Netto" when called from the Netto setter.
        /// </summary>
        protected void Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
        {
            // Unchanged assignments return here without notifying listeners.
            if (Equals(feld, wert)) return;
            feld = wert;
            // The field is written before the event fires, so a handler that reads the property
            // sees the new value. The null-conditional call makes this a no-op when nobody has
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
