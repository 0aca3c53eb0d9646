using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Row of eingangbuch; EntryLines and RowVer are ignored by JSON and never travel with it.
    /// </summary>
    [Table("eingangbuch")]
    public class BelegModel : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Non-nullable enum, so an unset value is the member numbered 0.
        /// </summary>
        [Column("Abzugsart")]
        public EuerAbzugsart Abzugsart { get; set; }

        [Column("AnlageSteuerdatenJson")]
        public string? AnlageSteuerdatenJson { get; set; }

        [Column("archiviert")]
        public bool Archiviert { get; set; }

        [Column("belegnr")]
        public int BelegNr { get; set; }

        [Column("belegtyp")]
        public Belegtyp? Belegtyp { get; set; }

        [Column("BelegUrls")]
        public string BelegUrls { get; set; } = string.Empty;

        [Column("BelegVorhanden")]
        public bool BelegVorhanden { get; set; }

        /// <summary>
        /// The percent fields here are nullable, and null differs from 0.
        /// </summary>
        [Column("BetrieblicherAnteilProzent")]
        public decimal? BetrieblicherAnteilProzent { get; set; }

        [Column("bezahlt")]
        public bool Bezahlt { get; set; }

        /// <summary>
        /// BezahltBetrag, Bezahlt and OffenerBetrag are stored separately; nothing in this class
        /// keeps them in step.
        /// </summary>
        [Column("BezahltBetrag")]
        public decimal BezahltBetrag { get; set; }

        [Column("brutto")]
        public decimal Brutto { get; set; }

        [Column("dokumentid")]
        public int? DokumentId { get; set; }

        [Column("EffektiverStatusText")]
        public string EffektiverStatusText { get; set; } = string.Empty;

        [Column("EinkaufBestellungId")]
        public int? EinkaufBestellungId { get; set; }

        /// <summary>
        /// Ignored by JSON in both directions, so loading a row leaves this null and saving sends
        /// no lines.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<BelegEntryLine>? EntryLines { get; set; }

        [Column("erstelltdatum")]
        public DateTime Erstelltdatum { get; set; }

        [Column("EuerGesetzlicheFaelligkeit")]
        public DateTime? EuerGesetzlicheFaelligkeit { get; set; }

        [Column("EuerWirtschaftlichesJahr")]
        public int? EuerWirtschaftlichesJahr { get; set; }

        [Column("externeRechnungsNr")]
        public string ExterneRechnungsNr { get; set; } = string.Empty;

        /// <summary>
        /// Non-nullable, unlike EuerGesetzlicheFaelligkeit, so an unset value is DateTime.MinValue.
        /// </summary>
        [Column("FaelligAm")]
        public DateTime FaelligAm { get; set; }

        [Column("FaelligkeitAusRechnungsdatum")]
        public bool FaelligkeitAusRechnungsdatum { get; set; }

        [Column("file_name")]
        public string FileName { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("FreigabeStatus")]
        public FreigabeStatus FreigabeStatus { get; set; }

        [Column("FreigegebenAm")]
        public DateTime? FreigegebenAm { get; set; }

        [Column("FreigegebenVon")]
        public Guid? FreigegebenVon { get; set; }

        [Column("FreigegebenVonName")]
        public string? FreigegebenVonName { get; set; }

        [Column("gegenkonto")]
        public string? Gegenkonto { get; set; }

        [Column("geldkonto")]
        public string? Geldkonto { get; set; }

        [Column("GeprueftAm")]
        public DateTime? GeprueftAm { get; set; }

        [Column("GeprueftVon")]
        public Guid? GeprueftVon { get; set; }

        [Column("GeprueftVonName")]
        public string? GeprueftVonName { get; set; }

        [Column("Iban")]
        public string Iban { get; set; } = string.Empty;

        /// <summary>
        /// Three states, and null is distinct from false.
        /// </summary>
        [Column("IstInnergemeinschaftlich")]
        public bool? IstInnergemeinschaftlich { get; set; }

        [Column("IstStorniert")]
        public bool IstStorniert { get; set; }

        [Column("IstWiederkehrend")]
        public bool IstWiederkehrend { get; set; }

        [Column("IstZuPruefen")]
        public bool IstZuPruefen { get; set; }

        [Column("kategorie")]
        public string? Kategorie { get; set; }

        [Column("KategorieId")]
        public int? KategorieId { get; set; }

        [Column("KontierungBestaetigtAm")]
        public DateTime? KontierungBestaetigtAm { get; set; }

        [Column("KontierungBestaetigtVon")]
        public Guid? KontierungBestaetigtVon { get; set; }

        [Column("KontierungQuelle")]
        public KontierungsHerkunft KontierungQuelle { get; set; }

        [Column("kostenstelle1")]
        public string? Kostenstelle1 { get; set; }

        [Column("LandName")]
        public string LandName { get; set; } = string.Empty;

        [Column("Lieferdatum")]
        public DateTime Lieferdatum { get; set; }

        [Column("LieferlandKey")]
        public string LieferlandKey { get; set; } = string.Empty;

        [Column("netto")]
        public decimal Netto { get; set; }

        [Column("NutzungsdauerMonate")]
        public int? NutzungsdauerMonate { get; set; }

        [Column("OffenerBetrag")]
        public decimal OffenerBetrag { get; set; }

        [Column("PruefungAbgeschlossenAm")]
        public DateTime? PruefungAbgeschlossenAm { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value reads as 0.
        /// </summary>
        [Column("rechnung_id")]
        public int RechnungId { get; set; }

        [Column("rechnungsdatum")]
        public DateTime Rechnungsdatum { get; set; }

        [Column("RegelmaessigWiederkehrend")]
        public bool RegelmaessigWiederkehrend { get; set; }

        /// <summary>
        /// Ignored by JSON in both directions, so Postgrest neither fills nor sends it.
        /// </summary>
        [JsonIgnore]
        public byte[]? RowVer { get; set; }

        [Column("sachkonto")]
        public string? Sachkonto { get; set; }

        [Column("SkontoBisDatum")]
        public DateTime? SkontoBisDatum { get; set; }

        [Column("SkontoProzent")]
        public decimal? SkontoProzent { get; set; }

        /// <summary>
        /// SkontoTage is a plain int while SkontoBisDatum is nullable; nothing in this class
        /// derives one from the other.
        /// </summary>
        [Column("SkontoTage")]
        public int SkontoTage { get; set; }

        [Column("SteuerlicheAngabenNachweis")]
        public string? SteuerlicheAngabenNachweis { get; set; }

        [Column("steuersatzprozent")]
        public decimal? SteuersatzProzent { get; set; }

        [Column("UserId")]
        public Guid UserId { get; set; }

        [Column("ust")]
        public decimal Ust { get; set; }

        [Column("ustIdNummer")]
        public string UstIdNummer { get; set; } = string.Empty;

        [Column("VorsteuerAbzugBetrieblichProzent")]
        public decimal? VorsteuerAbzugBetrieblichProzent { get; set; }

        [Column("VorsteuerIstSonstigeLeistung")]
        public bool? VorsteuerIstSonstigeLeistung { get; set; }

        [Column("wirtschaftsgut")]
        public bool Wirtschaftsgut { get; set; }

        [Column("ZahlungsArt")]
        public string? ZahlungsArt { get; set; }

        [Column("zahlungsdatum")]
        public DateTime? Zahlungsdatum { get; set; }

        /// <summary>
        /// The column is LandKey although the property is ZahlungsempfaengerLandKey, so a rename
        /// must keep the attribute.
        /// </summary>
        [Column("LandKey")]
        public string? ZahlungsempfaengerLandKey { get; set; }

        [Column("zahlungsempfaengerName")]
        public string? ZahlungsempfaengerName { get; set; }

        [Column("zahlungsempfaengerOrt")]
        public string ZahlungsempfaengerOrt { get; set; } = string.Empty;

        [Column("ZahlungsempfaengerPlz")]
        public string ZahlungsempfaengerPlz { get; set; } = string.Empty;

        [Column("zahlungsempfaengerStrasse")]
        public string ZahlungsempfaengerStrasse { get; set; } = string.Empty;

        /// <summary>Eine Kopie mit eigenen Buchungszeilen; deren Kopien tragen keine Id.</summary>
        public BelegModel DeepCopy()
        {
            // RowVer keeps pointing at the same byte array as the original.
            var kopie = (BelegModel)MemberwiseClone();
            // Null stays null and an empty list gives a new empty list; the copy never shares the
            // collection with the original.
            kopie.EntryLines = EntryLines == null ? null : new ObservableCollection<BelegEntryLine>(EntryLines.Select(l => l.DeepCopy()));
            return kopie;
        }
    }
}
