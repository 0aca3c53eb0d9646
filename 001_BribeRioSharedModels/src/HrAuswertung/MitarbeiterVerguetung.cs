/*
 * Maps one compensation row of the Supabase table HR_MitarbeiterVerguetung, with company,
 * employee, amount, currency, interval, validity range and bookkeeping fields. Each setter stores
 * a new value and raises PropertyChanged only when it differs from the stored one, so bound views
 * refresh without redundant events. MonatsBetrag turns the amount into a monthly figure and stays
 * out of JSON.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.HrAuswertung
{
    [Table("HR_MitarbeiterVerguetung")]
    public class MitarbeiterVerguetung : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// The false argument keeps the id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        private VerguetungsTyp typ;
        [Column("typ")]
        public VerguetungsTyp Typ { get => typ; set { if (typ != value) { typ = value; OnPropertyChanged(nameof(Typ)); } } }

        private VerguetungsIntervall intervall;
        [Column("intervall")]
        public VerguetungsIntervall Intervall { get => intervall; set { if (intervall != value) { intervall = value; OnPropertyChanged(nameof(Intervall)); } } }

        private decimal betrag;
        [Column("betrag")]
        public decimal Betrag { get => betrag; set { if (betrag != value) { betrag = value; OnPropertyChanged(nameof(Betrag)); } } }

        /// <summary>
        /// New records default to EUR, and the setter stores any string without checking it.
        /// </summary>
        private string waehrung = "EUR";

        [Column("waehrung")]
        public string Waehrung { get => waehrung; set { if (waehrung != value) { waehrung = value; OnPropertyChanged(nameof(Waehrung)); } } }

        private DateTime gueltig_ab;
        [Column("gueltig_ab")]
        public DateTime GueltigAb { get => gueltig_ab; set { if (gueltig_ab != value) { gueltig_ab = value; OnPropertyChanged(nameof(GueltigAb)); } } }

        private DateTime? gueltig_bis;
        /// <summary>
        /// Null means the compensation has no end date; lifted equality makes null to null raise no
        /// event.
        /// </summary>
        [Column("gueltig_bis")]
        public DateTime? GueltigBis { get => gueltig_bis; set { if (gueltig_bis != value) { gueltig_bis = value; OnPropertyChanged(nameof(GueltigBis)); } } }

        private string bemerkung = "";
        [Column("bemerkung")]
        public string Bemerkung { get => bemerkung; set { if (bemerkung != value) { bemerkung = value; OnPropertyChanged(nameof(Bemerkung)); } } }

        private string erstellt_von = "";

        [Column("erstellt_von")]
        public string ErstelltVon { get => erstellt_von; set { if (erstellt_von != value) { erstellt_von = value; OnPropertyChanged(nameof(ErstelltVon)); } } }

        /// <summary>
        /// Both timestamps default to local DateTime.Now at construction, and loading a row
        /// overwrites them through the setters.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

        private DateTime geaendert_am = DateTime.Now;
        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } } }

        private bool ist_aktiv = true;
        [Column("ist_aktiv")]
        public bool IstAktiv { get => ist_aktiv; set { if (ist_aktiv != value) { ist_aktiv = value; OnPropertyChanged(nameof(IstAktiv)); } } }

        /// <summary>
        /// Not serialized, so the computed value is never written to the table. Monthly returns
        /// Betrag unchanged, and yearly divides by 12 and rounds to cents with the default to-even
        /// rounding, so 1000 gives 83.33 and 30000 gives 2500.00. Hourly and one-off amounts count
        /// as 0, and any other enum value falls back to Betrag.
        /// </summary>
        [JsonIgnore]
        public decimal MonatsBetrag => Intervall switch
        {
            VerguetungsIntervall.Monatlich => Betrag,
            VerguetungsIntervall.Jaehrlich => Math.Round(Betrag / 12m, 2),
            VerguetungsIntervall.ProStunde => 0m,
            VerguetungsIntervall.Einmalig => 0m,
            _ => Betrag
        };
    }
}
