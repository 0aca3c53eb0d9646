/*
 * Maps rows of the Supabase table partner_freigaben. Each row releases one product to one partner
 * link, and three flags decide whether that product's stock, price and storage place are shown.
 * Every property set raises PropertyChanged, so a bound UI updates. The product's article number
 * and name are copied into the row so it can be shown without loading the product.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.Partner
{
    /// <summary>
    /// Granulare Artikelfreigabe: welches Produkt wird welche Felder freigegeben?
    /// Tabelle: partner_freigaben
    /// </summary>
    [Table("partner_freigaben")]
    public class PartnerFreigabe : BaseModel, INotifyPropertyChanged
    {
        private int _id;
        private int _verknuepfungId;
        private int _firmaId;
        private int _produktId;
        private string _produktArtikelnr = "";
        private string _produktBezeichnung = "";
        /// <summary>
        /// Stock is visible by default, while price and storage place start hidden, so a new
        /// release shares only the quantity until a flag is set.
        /// </summary>
        private bool _bestandSichtbar = true;
        private bool _preisSichtbar;
        private bool _lagerortSichtbar;
        /// <summary>
        /// Set to the current UTC time at construction; a loaded row overwrites it.
        /// </summary>
        private DateTime _freigegebenAm = DateTime.UtcNow;
        private Guid _freigegebenVonUserId;

        /// <summary>
        /// Raised for every set, including when a flag is set to the value it already has.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [PrimaryKey("id")]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

        [Column("verknuepfung_id")]
        public int VerknuepfungId
        { get => _verknuepfungId; set { _verknuepfungId = value; OnPropertyChanged(); } }

        [Column("firma_id")]
        public int FirmaId
        { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

        [Column("produkt_id")]
        public int ProduktId
        { get => _produktId; set { _produktId = value; OnPropertyChanged(); } }

        /// <summary>
        /// Null is stored as "", so both copied product fields always read as strings.
        /// </summary>
        [Column("produkt_artikelnr")]
        public string ProduktArtikelnr
        { get => _produktArtikelnr; set { _produktArtikelnr = value ?? ""; OnPropertyChanged(); } }

        [Column("produkt_bezeichnung")]
        public string ProduktBezeichnung
        { get => _produktBezeichnung; set { _produktBezeichnung = value ?? ""; OnPropertyChanged(); } }

        [Column("bestand_sichtbar")]
        public bool BestandSichtbar
        { get => _bestandSichtbar; set { _bestandSichtbar = value; OnPropertyChanged(); } }

        [Column("preis_sichtbar")]
        public bool PreisSichtbar
        { get => _preisSichtbar; set { _preisSichtbar = value; OnPropertyChanged(); } }

        [Column("lagerort_sichtbar")]
        public bool LagerortSichtbar
        { get => _lagerortSichtbar; set { _lagerortSichtbar = value; OnPropertyChanged(); } }

        [Column("freigegeben_am")]
        public DateTime FreigegebenAm
        { get => _freigegebenAm; set { _freigegebenAm = value; OnPropertyChanged(); } }

        [Column("freigegeben_von_user_id")]
        public Guid FreigegebenVonUserId
        { get => _freigegebenVonUserId; set { _freigegebenVonUserId = value; OnPropertyChanged(); } }

        /// <summary>
        /// Leaves all fields at their defaults: zero ids, empty strings, a zero Guid and stock
        /// visible.
        /// </summary>
        public PartnerFreigabe() { }
    }
}
