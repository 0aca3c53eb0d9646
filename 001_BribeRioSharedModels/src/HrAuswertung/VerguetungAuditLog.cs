/*
 * Maps one entry of the Supabase table HR_VerguetungAuditLog, which records a single change with
 * company, employee, the referenced compensation id, the action, the field, its old and new value
 * as text, and who changed it and when. As in the compensation model, setters raise
 * PropertyChanged only when the value actually changes.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.HrAuswertung
{
    [Table("HR_VerguetungAuditLog")]
    public class VerguetungAuditLog : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// With false, the id is not sent on insert and the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        private int verguetung_id;
        [Column("verguetung_id")]
        public int VerguetungId { get => verguetung_id; set { if (verguetung_id != value) { verguetung_id = value; OnPropertyChanged(nameof(VerguetungId)); } } }

        private string aktion = "";
        [Column("aktion")]
        public string Aktion { get => aktion; set { if (aktion != value) { aktion = value; OnPropertyChanged(nameof(Aktion)); } } }

        private string feld = "";
        [Column("feld")]
        public string Feld { get => feld; set { if (feld != value) { feld = value; OnPropertyChanged(nameof(Feld)); } } }

        /// <summary>
        /// Old and new values are plain strings, so numbers and dates keep whatever text format the
        /// writer chose, and both default to empty rather than null.
        /// </summary>
        private string alter_wert = "";
        [Column("alter_wert")]
        public string AlterWert { get => alter_wert; set { if (alter_wert != value) { alter_wert = value; OnPropertyChanged(nameof(AlterWert)); } } }

        private string neuer_wert = "";
        [Column("neuer_wert")]
        public string NeuerWert { get => neuer_wert; set { if (neuer_wert != value) { neuer_wert = value; OnPropertyChanged(nameof(NeuerWert)); } } }

        private string geaendert_von = "";
        [Column("geaendert_von")]
        public string GeaendertVon { get => geaendert_von; set { if (geaendert_von != value) { geaendert_von = value; OnPropertyChanged(nameof(GeaendertVon)); } } }

        /// <summary>
        /// Defaults to local DateTime.Now when the object is built, not to a database time, and a
        /// loaded row replaces it.
        /// </summary>
        private DateTime geaendert_am = DateTime.Now;
        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } } }
    }
}
