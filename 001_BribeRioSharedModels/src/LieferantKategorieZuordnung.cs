/*
 * Maps one row of LieferantKategorieZuordnungen, linking a supplier to a category within a firm
 * and recording the source, time and author of that link. Mapped setters raise PropertyChanged.
 * The Quelle column is stored as an integer and exposed through an enum view and a display label.
 * The row itself stores only KategorieId, so two JSON-ignored fields carry the category's name and
 * colour for display.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Supabase.Postgrest.Attributes.Table("LieferantKategorieZuordnungen")]
    public class LieferantKategorieZuordnung : Supabase.Postgrest.Models.BaseModel,
        INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private int _lieferantId;
        private int _kategorieId;
        private int _quelle = 0;
        private DateTime _zugeordnetAm;
        private string _zugeordnetVon = "";

        // UI-only
        private string _kategorieName = "";
        /// <summary>
        /// This is the same hex default as a new LieferantenKategorie, so a link whose colour was
        /// never filled still shows a colour.
        /// </summary>
        private string _kategorieFarbe = "#2563EB";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false argument keeps Id out of inserts, leaving the value to the database.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("LieferantId")]
        public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }

        [Column("KategorieId")]
        public int KategorieId { get => _kategorieId; set { _kategorieId = value; OnPropertyChanged(nameof(KategorieId)); } }

        /// <summary>
        /// Setting Quelle routes through this setter, so QuelleValue, Quelle and QuelleAnzeige are
        /// always announced together.
        /// </summary>
        [Column("Quelle")]
        public int QuelleValue { get => _quelle; set { _quelle = value; OnPropertyChanged(nameof(QuelleValue)); OnPropertyChanged(nameof(Quelle)); OnPropertyChanged(nameof(QuelleAnzeige)); } }
        /// <summary>
        /// The cast is unchecked: an integer outside the enum's named values makes QuelleAnzeige
        /// show "?".
        /// </summary>
        [JsonIgnore] public KategorieZuordnungsQuelle Quelle { get => (KategorieZuordnungsQuelle)_quelle; set => QuelleValue = (int)value; }

        [Column("ZugeordnetAm")]
        public DateTime ZugeordnetAm { get => _zugeordnetAm; set { _zugeordnetAm = value; OnPropertyChanged(nameof(ZugeordnetAm)); } }

        [Column("ZugeordnetVon")]
        public string ZugeordnetVon { get => _zugeordnetVon; set { _zugeordnetVon = value; OnPropertyChanged(nameof(ZugeordnetVon)); } }

        /// <summary>UI-only — wird beim Laden befüllt</summary>
        [JsonIgnore]
        public string KategorieName
        {
            get => _kategorieName;
            set { _kategorieName = value; OnPropertyChanged(nameof(KategorieName)); }
        }

        /// <summary>UI-only — wird beim Laden befüllt</summary>
        [JsonIgnore]
        public string KategorieFarbe
        {
            get => _kategorieFarbe;
            set { _kategorieFarbe = value; OnPropertyChanged(nameof(KategorieFarbe)); }
        }

        [JsonIgnore]
        public string QuelleAnzeige => Quelle switch
        {
            KategorieZuordnungsQuelle.Manuell => "✋ Manuell",
            KategorieZuordnungsQuelle.KiVorschlag => "🤖 KI-Vorschlag",
            _ => "?"
        };
    }
}
