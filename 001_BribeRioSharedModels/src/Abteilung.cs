/*
 * Maps rows of the Supabase "abteilungen" table to objects through Postgrest column attributes.
 * Every property setter stores its backing field and then raises PropertyChanged, even when the
 * value is unchanged, so bound views refresh.
 */
using Newtonsoft.Json;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    /// Represents an organizational department (Abteilung) that belongs to a specific Firma.
    [Supabase.Postgrest.Attributes.Table("abteilungen")]
    public class Abteilung : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter can call this
        /// without passing a name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The false argument leaves the id out of inserts, so the database supplies it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }
        private int _id;

        /// <summary>
        /// Holds the id of the Firma this department belongs to.
        /// </summary>
        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }
        private int _firmaId;

        [Column("name")]
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        private string _name = "";

        [Column("kuerzel")]
        public string Kuerzel { get => _kuerzel; set { _kuerzel = value; OnPropertyChanged(); } }
        private string _kuerzel = "";

        [Column("beschreibung")]
        public string Beschreibung { get => _beschreibung; set { _beschreibung = value; OnPropertyChanged(); } }
        private string _beschreibung = "";

        [Column("standort")]
        public string Standort { get => _standort; set { _standort = value; OnPropertyChanged(); } }
        private string _standort = "";

        [Column("leiter_name")]
        public string LeiterName { get => _leiterName; set { _leiterName = value; OnPropertyChanged(); } }
        private string _leiterName = "";

        [Column("kontakt_email")]
        public string KontaktEmail { get => _kontaktEmail; set { _kontaktEmail = value; OnPropertyChanged(); } }
        private string _kontaktEmail = "";

        /// <summary>
        /// Nullable, so a department without a sort position stores null rather than zero.
        /// </summary>
        [Column("sort_order")]
        public int? SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(); } }
        private int? _sortOrder;

        [Column("aktiv")]
        public bool Aktiv { get => _aktiv; set { _aktiv = value; OnPropertyChanged(); } }
        /// <summary>
        /// New instances start active unless the loaded row says otherwise.
        /// </summary>
        private bool _aktiv = true;

        /// <summary>
        /// With Kuerzel "HR" and Name "Personal" this yields "HR – Personal". A blank or
        /// whitespace-only Kuerzel yields just the Name.
        /// </summary>
        public override string ToString()
            => string.IsNullOrWhiteSpace(Kuerzel) ? Name : $"{Kuerzel} – {Name}";
    }
}
