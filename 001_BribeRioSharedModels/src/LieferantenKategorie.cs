/*
 * Maps one row of LieferantenKategorien: a firm's named, coloured and ordered supplier category
 * with creation and change stamps. Mapped setters raise PropertyChanged for binding. IsSelected is
 * extra UI state that is excluded from JSON and has no column attribute. ToString returns the
 * name, so controls that display an object's text show the category name.
 */
using Supabase.Postgrest.Attributes;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Supabase.Postgrest.Attributes.Table("LieferantenKategorien")]
    public class LieferantenKategorie : Supabase.Postgrest.Models.BaseModel,
        INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private string _name = "";
        private string _beschreibung = "";
        /// <summary>
        /// This hex colour is used until a stored value replaces it; LieferantKategorieZuordnung
        /// uses the same value as its default colour.
        /// </summary>
        private string _farbe = "#2563EB";
        /// <summary>
        /// Nothing in this class sorts by this value or keeps it unique.
        /// </summary>
        private int _sortOrder = 0;
        private DateTime _erstelltAm;
        private string _erstelltVon = "";
        private DateTime _geaendertAm;
        private string _geaendertVon = "";
        /// <summary>
        /// Starts false on every new or loaded instance, because it is never read from a column.
        /// </summary>
        private bool _isSelected = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("Name")]
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }

        [Column("Beschreibung")]
        public string Beschreibung { get => _beschreibung; set { _beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }

        [Column("Farbe")]
        public string Farbe { get => _farbe; set { _farbe = value; OnPropertyChanged(nameof(Farbe)); } }

        [Column("SortOrder")]
        public int SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        [Column("ErstelltVon")]
        public string ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); } }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get => _geaendertAm; set { _geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }

        [Column("GeaendertVon")]
        public string GeaendertVon { get => _geaendertVon; set { _geaendertVon = value; OnPropertyChanged(nameof(GeaendertVon)); } }

        /// <summary>
        /// Nicht aus DB laden — nur für UI-Zustand (Checkbox in der Liste)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>
        /// Falls back to an empty string if Name was set to null, so a display never receives null.
        /// </summary>
        public override string ToString()
            => Name ?? "";
    }
}
