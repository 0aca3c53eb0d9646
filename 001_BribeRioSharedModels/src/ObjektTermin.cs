/*
 * Maps rows of the MV_ObjektTermine table to a Supabase Postgrest model and raises change
 * notifications so that bound views can follow edits. Every property setter compares the new value
 * with its backing field and raises PropertyChanged, under the property's own name, only when the
 * value really differs. MaschinenName has no column mapping and is left out of JSON.
 */
using System;
using Supabase.Postgrest.Attributes;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    [Table("MV_ObjektTermine")]
    public class ObjektTermin : Supabase.Postgrest.Models.BaseModel, System.ComponentModel.INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private Guid user_id;
        private int maschineId;
        /// <summary>
        /// Datum starts at today's date at midnight, while ErstelltAm and GeaendertAm take the
        /// clock time when the object is built; the setters never refresh these timestamps on their
        /// own.
        /// </summary>
        private DateTime datum = DateTime.Today;
        private string titel = "";
        private string notiz = "";
        private int kategorie;
        private bool erledigt;
        private DateTime erstelltAm = DateTime.Now;
        private DateTime geaendertAm = DateTime.Now;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional call means that raising the event with no subscribers does nothing.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// The false argument keeps the id out of inserts, so the database has to supply it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        [Column("user_id")]
        public Guid User_Id { get => user_id; set { if (user_id != value) { user_id = value; OnPropertyChanged(nameof(User_Id)); } } }

        [Column("maschine_id")]
        public int MaschineId { get => maschineId; set { if (maschineId != value) { maschineId = value; OnPropertyChanged(nameof(MaschineId)); } } }

        [Column("datum")]
        public DateTime Datum { get => datum; set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } } }

        /// <summary>
        /// String != compares by value, so setting an equal text raises no event.
        /// </summary>
        [Column("titel")]
        public string Titel { get => titel; set { if (titel != value) { titel = value; OnPropertyChanged(nameof(Titel)); } } }

        [Column("notiz")]
        public string Notiz { get => notiz; set { if (notiz != value) { notiz = value; OnPropertyChanged(nameof(Notiz)); } } }

        [Column("kategorie")]
        public int Kategorie { get => kategorie; set { if (kategorie != value) { kategorie = value; OnPropertyChanged(nameof(Kategorie)); } } }

        [Column("erledigt")]
        public bool Erledigt { get => erledigt; set { if (erledigt != value) { erledigt = value; OnPropertyChanged(nameof(Erledigt)); } } }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => erstelltAm; set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendertAm; set { if (geaendertAm != value) { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } } }

        /// <summary>
        /// Has no Column attribute and is ignored by JSON serialization, so it is never read from
        /// or written to the table.
        /// </summary>
        [JsonIgnore]
        private string maschinenName = "";

        [JsonIgnore]
        public string MaschinenName { get => maschinenName; set { if (maschinenName != value) { maschinenName = value; OnPropertyChanged(nameof(MaschinenName)); } } }
    }
}
