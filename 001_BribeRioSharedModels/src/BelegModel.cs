using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels
{
    [Table("eingangbuch")]
    public class BelegModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("abzugsart")]
        public EuerAbzugsart Abzugsart { get; set; }

        [Column("anlage_steuerdaten_json")]
        public string? AnlageSteuerdatenJson { get; set; }

        [Column("archiviert")]
        public bool Archiviert { get; set; }

        [Column("belegnr")]
        public int BelegNr { get; set; }

        [Column("belegtyp")]
        public Belegtyp? Belegtyp { get; set; }

        [Column("BelegUrls")]
        public string BelegUrls { get; set; } = string.Empty;

        [Column("beleg_vorhanden")]
        public bool BelegVorhanden { get; set; }

        [Column("betrieblicher_anteil_prozent")]
        public decimal? BetrieblicherAnteilProzent { get; set; }

        [Column("bezahlt")]
        public bool Bezahlt { get; set; }

        [Column("bezahlt_betrag")]
        public decimal BezahltBetrag { get; set; }

        [Column("brutto")]
        public decimal Brutto { get; set; }

        [Column("dokumentid")]
        public int? DokumentId { get; set; }

        [Column("effektiver_status_text")]
        public string EffektiverStatusText { get; set; } = string.Empty;

        [Column("EinkaufBestellungId")]
        public int? EinkaufBestellungId { get; set; }

        [Column("entry_lines")]
        public ObservableCollection<BelegEntryLine>? EntryLines { get; set; }

        [Column("erstelltdatum")]
        public DateTime Erstelltdatum { get; set; }

        [Column("euer_gesetzliche_faelligkeit")]
        public DateTime? EuerGesetzlicheFaelligkeit { get; set; }

        [Column("euer_wirtschaftliches_jahr")]
        public int? EuerWirtschaftlichesJahr { get; set; }

        [Column("externeRechnungsNr")]
        public string ExterneRechnungsNr { get; set; } = string.Empty;

        [Column("faellig_am")]
        public DateTime FaelligAm { get; set; }

        [Column("faelligkeit_aus_rechnungsdatum")]
        public bool FaelligkeitAusRechnungsdatum { get; set; }

        [Column("file_name")]
        public string FileName { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("freigabe_status")]
        public FreigabeStatus FreigabeStatus { get; set; }

        [Column("freigegeben_am")]
        public DateTime? FreigegebenAm { get; set; }

        [Column("freigegeben_von")]
        public Guid? FreigegebenVon { get; set; }

        [Column("freigegeben_von_name")]
        public string? FreigegebenVonName { get; set; }

        [Column("gegenkonto")]
        public string? Gegenkonto { get; set; }

        [Column("geldkonto")]
        public string? Geldkonto { get; set; }

        [Column("geprueft_am")]
        public DateTime? GeprueftAm { get; set; }

        [Column("geprueft_von")]
        public Guid? GeprueftVon { get; set; }

        [Column("geprueft_von_name")]
        public string? GeprueftVonName { get; set; }

        [Column("iban")]
        public string Iban { get; set; } = string.Empty;

        [Column("ist_innergemeinschaftlich")]
        public bool? IstInnergemeinschaftlich { get; set; }

        [Column("ist_storniert")]
        public bool IstStorniert { get; set; }

        [Column("ist_wiederkehrend")]
        public bool IstWiederkehrend { get; set; }

        [Column("ist_zu_pruefen")]
        public bool IstZuPruefen { get; set; }

        [Column("kategorie")]
        public string? Kategorie { get; set; }

        [Column("kategorie_id")]
        public int? KategorieId { get; set; }

        [Column("kontierung_bestaetigt_am")]
        public DateTime? KontierungBestaetigtAm { get; set; }

        [Column("kontierung_bestaetigt_von")]
        public Guid? KontierungBestaetigtVon { get; set; }

        [Column("kontierung_quelle")]
        public KontierungsHerkunft KontierungQuelle { get; set; }

        [Column("kostenstelle1")]
        public string? Kostenstelle1 { get; set; }

        [Column("land_name")]
        public string LandName { get; set; } = string.Empty;

        [Column("lieferdatum")]
        public DateTime Lieferdatum { get; set; }

        [Column("lieferland_key")]
        public string LieferlandKey { get; set; } = string.Empty;

        [Column("netto")]
        public decimal Netto { get; set; }

        [Column("nutzungsdauer_monate")]
        public int? NutzungsdauerMonate { get; set; }

        [Column("offener_betrag")]
        public decimal OffenerBetrag { get; set; }

        [Column("pruefung_abgeschlossen_am")]
        public DateTime? PruefungAbgeschlossenAm { get; set; }

        [Column("rechnung_id")]
        public int RechnungId { get; set; }

        [Column("rechnungsdatum")]
        public DateTime Rechnungsdatum { get; set; }

        [Column("regelmaessig_wiederkehrend")]
        public bool RegelmaessigWiederkehrend { get; set; }

        [Column("sachkonto")]
        public string? Sachkonto { get; set; }

        [Column("skonto_bis_datum")]
        public DateTime? SkontoBisDatum { get; set; }

        [Column("skonto_prozent")]
        public decimal? SkontoProzent { get; set; }

        [Column("skonto_tage")]
        public int SkontoTage { get; set; }

        [Column("steuerliche_angaben_nachweis")]
        public string? SteuerlicheAngabenNachweis { get; set; }

        [Column("steuersatz_prozent")]
        public decimal? SteuersatzProzent { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        [Column("ust")]
        public decimal Ust { get; set; }

        [Column("ust_id_nummer")]
        public string UstIdNummer { get; set; } = string.Empty;

        [Column("vorsteuer_abzug_betrieblich_prozent")]
        public decimal? VorsteuerAbzugBetrieblichProzent { get; set; }

        [Column("vorsteuer_ist_sonstige_leistung")]
        public bool? VorsteuerIstSonstigeLeistung { get; set; }

        [Column("wirtschaftsgut")]
        public bool Wirtschaftsgut { get; set; }

        [Column("zahlungs_art")]
        public string? ZahlungsArt { get; set; }

        [Column("zahlungsdatum")]
        public DateTime? Zahlungsdatum { get; set; }

        [Column("zahlungsempfaenger_land_key")]
        public string? ZahlungsempfaengerLandKey { get; set; }

        [Column("zahlungsempfaengerName")]
        public string? ZahlungsempfaengerName { get; set; }

        [Column("zahlungsempfaenger_ort")]
        public string ZahlungsempfaengerOrt { get; set; } = string.Empty;

        [Column("zahlungsempfaenger_plz")]
        public string ZahlungsempfaengerPlz { get; set; } = string.Empty;

        [Column("zahlungsempfaenger_strasse")]
        public string ZahlungsempfaengerStrasse { get; set; } = string.Empty;

        /// <summary>Eine Kopie mit eigenen Buchungszeilen; deren Kopien tragen keine Id.</summary>
        public BelegModel DeepCopy()
        {
            var kopie = (BelegModel)MemberwiseClone();
            kopie.EntryLines = EntryLines == null ? null : new ObservableCollection<BelegEntryLine>(EntryLines.Select(l => l.DeepCopy()));
            return kopie;
        }
    }
}
