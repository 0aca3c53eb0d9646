/*
 * Records one change to a plan as a row of HR_PlanAenderungen: which employee and day it touched,
 * which object and action, the old and new value, who made it and whether it came from KI. Setters
 * notify only on a real change, except GeaendertAm. WertAnzeige joins the two values for display.
 * Both present gives old → new, only the old gives the old value, and otherwise it gives the new
 * value or an empty string.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("HR_PlanAenderungen")]
    public class HrPlanAenderung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        /// <summary>
        /// Starts empty, and the setter turns null into empty, so MitarbeiterName never returns
        /// null.
        /// </summary>
        private string mitarbeiter_name = "";
        private DateTime? datum;
        /// <summary>
        /// Objekt and Aktion start with these defaults; assigning null later stores an empty
        /// string, not the default.
        /// </summary>
        private string objekt = "Schicht";
        private string aktion = "Erstellt";
        /// <summary>
        /// Old and new value may stay null; WertAnzeige treats null and blank alike.
        /// </summary>
        private string alter_wert;
        private string neuer_wert;
        private string benutzer = "";
        private bool durch_ki = false;
        private DateTime geaendert_am = DateTime.Now;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string n)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The false flag keeps id out of inserts so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        [Column("mitarbeiter_name")]
        public string MitarbeiterName
        {
            get => mitarbeiter_name;
            set { if (mitarbeiter_name != value) { mitarbeiter_name = value ?? ""; OnPropertyChanged(nameof(MitarbeiterName)); } }
        }

        [Column("datum")]
        public DateTime? Datum
        {
            get => datum;
            set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } }
        }

        [Column("objekt")]
        public string Objekt
        {
            get => objekt;
            set { if (objekt != value) { objekt = value ?? ""; OnPropertyChanged(nameof(Objekt)); } }
        }

        [Column("aktion")]
        public string Aktion
        {
            get => aktion;
            set { if (aktion != value) { aktion = value ?? ""; OnPropertyChanged(nameof(Aktion)); } }
        }

        [Column("alter_wert")]
        public string AlterWert
        {
            get => alter_wert;
            set { if (alter_wert != value) { alter_wert = value; OnPropertyChanged(nameof(AlterWert)); } }
        }

        [Column("neuer_wert")]
        public string NeuerWert
        {
            get => neuer_wert;
            set { if (neuer_wert != value) { neuer_wert = value; OnPropertyChanged(nameof(NeuerWert)); } }
        }

        [Column("benutzer")]
        public string Benutzer
        {
            get => benutzer;
            set { if (benutzer != value) { benutzer = value ?? ""; OnPropertyChanged(nameof(Benutzer)); } }
        }

        [Column("durch_ki")]
        public bool DurchKi
        {
            get => durch_ki;
            set { if (durch_ki != value) { durch_ki = value; OnPropertyChanged(nameof(DurchKi)); } }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the same time is
        /// assigned again.
        /// </summary>
        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } }

        // ── Anzeige-Hilfsfelder ──
        [JsonIgnore] public string WertAnzeige => !string.IsNullOrWhiteSpace(AlterWert)
            ? (!string.IsNullOrWhiteSpace(NeuerWert) ? $"{AlterWert} → {NeuerWert}" : AlterWert)
            : NeuerWert ?? "";

        /// <summary>
        /// Maps the DurchKi flag to a display label and, like WertAnzeige, is excluded from JSON.
        /// </summary>
        [JsonIgnore] public string QuelleAnzeige => DurchKi ? "KI" : "Manuell";
    }
}
