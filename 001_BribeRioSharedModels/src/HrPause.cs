/*
 * Holds one break record of an employee as a row of the HR_Pausen table, mapped through the
 * Supabase Postgrest attributes and raising PropertyChanged for bindings. Each setter stores and
 * notifies only when the value differs. The start and end setters also notify DauerMinuten, which
 * is computed from them rather than stored.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("HR_Pausen")]
    public class HrPause : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private DateTime datum;
        private Enums.Pausenart pausenart;
        private DateTime start_zeit;
        /// <summary>
        /// Null while the break is still open; DauerMinuten then reports null as well.
        /// </summary>
        private DateTime? ende_zeit;
        private bool bezahlt;
        private string notiz;
        /// <summary>
        /// Set to the current UTC time when the object is constructed.
        /// </summary>
        private DateTime erstellt_am = DateTime.UtcNow;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false flag of PrimaryKey keeps id out of inserts so the database assigns it; a new
        /// object holds 0 until then.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        [Column("datum")]
        public DateTime Datum { get => datum; set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } } }

        [Column("pausenart")]
        public Enums.Pausenart Pausenart { get => pausenart; set { if (pausenart != value) { pausenart = value; OnPropertyChanged(nameof(Pausenart)); } } }

        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("start_zeit")]
        public DateTime StartZeit
        {
            get => start_zeit;
            // Also notifies DauerMinuten, because the derived duration changes with the start even
            // though it has no setter of its own.
            set { if (start_zeit != value) { start_zeit = value; OnPropertyChanged(nameof(StartZeit)); OnPropertyChanged(nameof(DauerMinuten)); } }
        }

        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("ende_zeit")]
        public DateTime? EndeZeit
        {
            get => ende_zeit;
            set { if (ende_zeit != value) { ende_zeit = value; OnPropertyChanged(nameof(EndeZeit)); OnPropertyChanged(nameof(DauerMinuten)); } }
        }

        [Column("bezahlt")]
        public bool Bezahlt { get => bezahlt; set { if (bezahlt != value) { bezahlt = value; OnPropertyChanged(nameof(Bezahlt)); } } }

        [Column("notiz")]
        public string Notiz { get => notiz; set { if (notiz != value) { notiz = value; OnPropertyChanged(nameof(Notiz)); } } }

        [Newtonsoft.Json.JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstellt_am;
            set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }

        /// <summary>
        /// Excluded from JSON so the computed value is never written as a column. For example,
        /// start 12:00 and end 12:45 give 45.0, and an open break gives null.
        /// </summary>
        [JsonIgnore]
        public double? DauerMinuten => EndeZeit.HasValue
            ? (EndeZeit.Value - StartZeit).TotalMinutes
            : null;
    }
}
