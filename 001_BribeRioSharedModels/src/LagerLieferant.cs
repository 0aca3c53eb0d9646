/*
 * Maps one row of the lager_lieferanten table to an object that the Supabase Postgrest client can
 * read and write, and notifies bound views of changes. Each property writes its backing field and
 * then raises PropertyChanged under its own name. This happens on every assignment, even when the
 * new value equals the old one. All columns are plain strings or ints with no validation, so any
 * value passes through to the database unchanged.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Gives the table name that Postgrest queries and inserts for this model are sent to.
    /// </summary>
    [Table("lager_lieferanten")]
    public class LagerLieferant : BaseModel, INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        /// <summary>
        /// The null-forgiving initializer only silences the nullable warning; Name stays null until
        /// a setter or the client's deserialization assigns it.
        /// </summary>
        private string _name = null!;
        private string? _email;
        private string? _telefon;
        private string? _ansprechpartner;
        private int _standardLieferzeitTage;
        private string? _strasse;
        private string? _plz;
        private string? _ort;
        private string? _land;
        private string? _notiz;

        /// <summary>
        /// The false argument keeps the id out of insert payloads, so a new row gets its id from
        /// the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(nameof(Id)); }
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        [Column("name")]
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        [Column("email")]
        public string? Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(nameof(Email)); }
        }

        [Column("telefon")]
        public string? Telefon
        {
            get => _telefon;
            set { _telefon = value; OnPropertyChanged(nameof(Telefon)); }
        }

        [Column("ansprechpartner")]
        public string? Ansprechpartner
        {
            get => _ansprechpartner;
            set { _ansprechpartner = value; OnPropertyChanged(nameof(Ansprechpartner)); }
        }

        /// <summary>
        /// Non-nullable, so a supplier with no value set carries 0 days rather than null.
        /// </summary>
        [Column("standard_lieferzeit_tage")]
        public int StandardLieferzeitTage
        {
            get => _standardLieferzeitTage;
            set { _standardLieferzeitTage = value; OnPropertyChanged(nameof(StandardLieferzeitTage)); }
        }

        [Column("strasse")]
        public string? Strasse
        {
            get => _strasse;
            set { _strasse = value; OnPropertyChanged(nameof(Strasse)); }
        }

        [Column("plz")]
        public string? Plz
        {
            get => _plz;
            set { _plz = value; OnPropertyChanged(nameof(Plz)); }
        }

        [Column("ort")]
        public string? Ort
        {
            get => _ort;
            set { _ort = value; OnPropertyChanged(nameof(Ort)); }
        }

        [Column("land")]
        public string? Land
        {
            get => _land;
            set { _land = value; OnPropertyChanged(nameof(Land)); }
        }

        [Column("notiz")]
        public string? Notiz
        {
            get => _notiz;
            set { _notiz = value; OnPropertyChanged(nameof(Notiz)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The caller passes the name explicitly through nameof; with no subscribers the
        /// null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
