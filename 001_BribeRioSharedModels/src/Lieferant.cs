/*
 * Maps one row of the Lieferanten table to an observable object for data binding and Postgrest
 * access. Each column is a backing field plus a property whose setter stores the value and then
 * raises PropertyChanged without an equality check, so re-assigning the same value still notifies
 * listeners. Name, Firmaname and IsAktiv also announce DisplayName and StatusText, which are
 * computed on each read rather than cached. Clone builds a detached copy through the same setters,
 * and members marked JsonIgnore stay out of Newtonsoft.Json output.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Utils;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Runtime.CompilerServices;

/// Funktion: Tabelle „Lieferanten“: Stammdaten, Zahlungsziel/Skonto, Logistik/Gewährleistung, Einkaufskonditionen, System
namespace BribeRio.SharedModels
{
    [Table("Lieferanten")]
    public class Lieferant : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so code outside the class can raise a notification for any name, including the
        /// computed properties; the null-conditional call does nothing while no handler is
        /// attached.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Nullable, so an unsaved object can carry no key at all; with the PrimaryKey flag set to
        /// false, the Postgrest model leaves this column out of insert payloads.
        /// </summary>
        private int? _id;
        [PrimaryKey("Id", false)]
        public int? Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(nameof(Id)); }
        }

        /// <summary>
        /// Maps to the snake-case column firma_id, unlike the other columns here, whose names match
        /// their properties; renaming either side breaks the mapping.
        /// </summary>
        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        /// <summary>
        /// String fields start as empty strings rather than null, so a new object formats cleanly
        /// in DisplayName and Adresszeile; the setters still accept null from a caller or the
        /// database and store it unchanged.
        /// </summary>
        private string _lieferantenNr = "";
        [Column("LieferantenNr")]
        public string LieferantenNr
        {
            get => _lieferantenNr;
            set { _lieferantenNr = value; OnPropertyChanged(nameof(LieferantenNr)); }
        }

        private string _name = "";
        [Column("Name")]
        public string Name
        {
            get => _name;
            // Also raises DisplayName, because DisplayName falls back to Name when Firmaname is
            // blank.
            set { _name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(DisplayName)); }
        }

        private string _firmaname = "";
        [Column("Firmaname")]
        public string Firmaname
        {
            get => _firmaname;
            // Firmaname takes priority over Name in DisplayName, so a change here must refresh
            // DisplayName too.
            set { _firmaname = value; OnPropertyChanged(nameof(Firmaname)); OnPropertyChanged(nameof(DisplayName)); }
        }

        private string _firmanameZusatz = "";
        [Column("FirmanameZusatz")]
        public string FirmanameZusatz
        {
            get => _firmanameZusatz;
            set { _firmanameZusatz = value; OnPropertyChanged(nameof(FirmanameZusatz)); }
        }

        private string _ansprechpartner = "";
        [Column("Ansprechpartner")]
        public string Ansprechpartner
        {
            get => _ansprechpartner;
            set { _ansprechpartner = value; OnPropertyChanged(nameof(Ansprechpartner)); }
        }

        private string _email = "";
        [Column("Email")]
        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(nameof(Email)); }
        }

        private string _telefon = "";
        [Column("Telefon")]
        public string Telefon
        {
            get => _telefon;
            set { _telefon = value; OnPropertyChanged(nameof(Telefon)); }
        }

        private string _mobil = "";
        [Column("Mobil")]
        public string Mobil
        {
            get => _mobil;
            set { _mobil = value; OnPropertyChanged(nameof(Mobil)); }
        }

        private string _webseite = "";
        [Column("Webseite")]
        public string Webseite
        {
            get => _webseite;
            set { _webseite = value; OnPropertyChanged(nameof(Webseite)); }
        }

        private string _steuerNr = "";
        [Column("SteuerNr")]
        public string SteuerNr
        {
            get => _steuerNr;
            set { _steuerNr = value; OnPropertyChanged(nameof(SteuerNr)); }
        }

        private string _uStId = "";
        [Column("UStId")]
        public string UStId
        {
            get => _uStId;
            set { _uStId = value; OnPropertyChanged(nameof(UStId)); }
        }

        private string _strasse = "";
        [Column("Strasse")]
        public string Strasse
        {
            get => _strasse;
            set { _strasse = value; OnPropertyChanged(nameof(Strasse)); }
        }

        private string _hausnummer = "";
        [Column("Hausnummer")]
        public string Hausnummer
        {
            get => _hausnummer;
            set { _hausnummer = value; OnPropertyChanged(nameof(Hausnummer)); }
        }

        private string _plz = "";
        [Column("Plz")]
        public string Plz
        {
            get => _plz;
            set { _plz = value; OnPropertyChanged(nameof(Plz)); }
        }

        private string _ort = "";
        [Column("Ort")]
        public string Ort
        {
            get => _ort;
            set { _ort = value; OnPropertyChanged(nameof(Ort)); }
        }

        private string _land = "";
        [Column("Land")]
        public string Land
        {
            get => _land;
            set { _land = value; OnPropertyChanged(nameof(Land)); }
        }

        /// <summary>
        /// Day, month, percentage and amount fields are stored as given; no setter here checks
        /// ranges, so zero or negative values pass through unchanged.
        /// </summary>
        private int _zahlungszielTage;
        [Column("ZahlungszielTage")]
        public int ZahlungszielTage
        {
            get => _zahlungszielTage;
            set { _zahlungszielTage = value; OnPropertyChanged(nameof(ZahlungszielTage)); }
        }

        private decimal _skontoProzent;
        [Column("SkontoProzent")]
        public decimal SkontoProzent
        {
            get => _skontoProzent;
            set { _skontoProzent = value; OnPropertyChanged(nameof(SkontoProzent)); }
        }

        private int _skontoTage;
        [Column("SkontoTage")]
        public int SkontoTage
        {
            get => _skontoTage;
            set { _skontoTage = value; OnPropertyChanged(nameof(SkontoTage)); }
        }

        private int _lieferzeitTage;
        [Column("LieferzeitTage")]
        public int LieferzeitTage
        {
            get => _lieferzeitTage;
            set { _lieferzeitTage = value; OnPropertyChanged(nameof(LieferzeitTage)); }
        }

        private int _rueckgabefristTage;
        [Column("RueckgabefristTage")]
        public int RueckgabefristTage
        {
            get => _rueckgabefristTage;
            set { _rueckgabefristTage = value; OnPropertyChanged(nameof(RueckgabefristTage)); }
        }

        private int _garantieMonate;
        [Column("GarantieMonate")]
        public int GarantieMonate
        {
            get => _garantieMonate;
            set { _garantieMonate = value; OnPropertyChanged(nameof(GarantieMonate)); }
        }

        private decimal _mindestbestellwert;
        [Column("Mindestbestellwert")]
        public decimal Mindestbestellwert
        {
            get => _mindestbestellwert;
            set { _mindestbestellwert = value; OnPropertyChanged(nameof(Mindestbestellwert)); }
        }

        private decimal _versandkostenfreiAb;
        [Column("VersandkostenfreiAb")]
        public decimal VersandkostenfreiAb
        {
            get => _versandkostenfreiAb;
            set { _versandkostenfreiAb = value; OnPropertyChanged(nameof(VersandkostenfreiAb)); }
        }

        private decimal _rabattProzent;
        [Column("RabattProzent")]
        public decimal RabattProzent
        {
            get => _rabattProzent;
            set { _rabattProzent = value; OnPropertyChanged(nameof(RabattProzent)); }
        }

        private string _kreditorNr = "";
        [Column("KreditorNr")]
        public string KreditorNr
        {
            get => _kreditorNr;
            set { _kreditorNr = value; OnPropertyChanged(nameof(KreditorNr)); }
        }

        private string _externeNr = "";
        [Column("ExterneNr")]
        public string ExterneNr
        {
            get => _externeNr;
            set { _externeNr = value; OnPropertyChanged(nameof(ExterneNr)); }
        }

        private bool _isAktiv;
        [Column("IsAktiv")]
        public bool IsAktiv
        {
            get => _isAktiv;
            // StatusText is derived from IsAktiv, so both names are raised on every assignment.
            set { _isAktiv = value; OnPropertyChanged(nameof(IsAktiv)); OnPropertyChanged(nameof(StatusText)); }
        }

        private bool _isBevorzugt;
        [Column("IsBevorzugt")]
        public bool IsBevorzugt
        {
            get => _isBevorzugt;
            set { _isBevorzugt = value; OnPropertyChanged(nameof(IsBevorzugt)); }
        }

        private string _notiz = "";
        [Column("Notiz")]
        public string Notiz
        {
            get => _notiz;
            set { _notiz = value; OnPropertyChanged(nameof(Notiz)); }
        }

        private DateTime _erstelltAm;
        [Column("ErstelltAm")]
        public DateTime ErstelltAm
        {
            get => _erstelltAm;
            set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); }
        }

        private DateTime _geaendertAm;
        [Column("GeaendertAm")]
        public DateTime GeaendertAm
        {
            get => _geaendertAm;
            set { _geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); }
        }

        private string _erstelltVon = "";
        [Column("ErstelltVon")]
        public string ErstelltVon
        {
            get => _erstelltVon;
            set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); }
        }

        private string _geaendertVon = "";
        [Column("GeaendertVon")]
        public string GeaendertVon
        {
            get => _geaendertVon;
            set { _geaendertVon = value; OnPropertyChanged(nameof(GeaendertVon)); }
        }

        /// <summary>
        /// The bytes pass through SafeByteArrayJsonConverter during JSON (de)serialization. The
        /// setter keeps the array reference it is given, so if a caller later mutates that array,
        /// this object's value changes too.
        /// </summary>
        private byte[] _rowVer;
        [Column("RowVer")]
        [JsonConverter(typeof(SafeByteArrayJsonConverter))]
        public byte[] RowVer
        {
            get => _rowVer;
            set { _rowVer = value; OnPropertyChanged(nameof(RowVer)); }
        }

        /// <summary>
        /// Stored and notified independently of RowVer; neither setter touches the other property.
        /// </summary>
        private string _rowVerJson;
        [Column("RowVerJson")]
        public string RowVerJson
        {
            get => _rowVerJson;
            set { _rowVerJson = value; OnPropertyChanged(nameof(RowVerJson)); }
        }

        /// <summary>
        /// UI-only selection flag: JsonIgnore keeps it out of Newtonsoft.Json output, and Clone
        /// does not copy it, so a clone starts unselected.
        /// </summary>
        private bool _isSelected;
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        /// <summary>
        /// Returns Firmaname unless it is null, empty or whitespace, otherwise Name, with a null
        /// Name turned into "". Example: Firmaname "  " with Name "Alpha" gives "Alpha"; Firmaname
        /// "Alpha GmbH" gives "Alpha GmbH" whatever Name holds.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Firmaname) ? (Name ?? "") : Firmaname;

        /// <summary>
        /// Fixed German labels; a binding to this property refreshes through the IsAktiv setter.
        /// </summary>
        [JsonIgnore]
        public string StatusText => IsAktiv ? "Aktiv" : "Inaktiv";

        /// <summary>
        /// Trim strips commas and spaces only at the ends, so missing leading or trailing parts
        /// vanish but gaps inside remain. Example: with only Plz "12345" and Ort "Stadt" set, " ,
        /// 12345 Stadt" trims to "12345 Stadt"; all parts empty give ""; a street without
        /// Hausnummer gives "Weg , 12345 Stadt", keeping the inner space.
        /// </summary>
        [JsonIgnore]
        public string Adresszeile => $"{Strasse} {Hausnummer}, {Plz} {Ort}".Trim(',', ' ');

        /// <summary>
        /// Copies every mapped column into a new object through the property setters; the new
        /// object has no handlers yet, so those notifications reach no one. Id is copied too, so
        /// the clone refers to the same row, and RowVer is assigned by reference, so both objects
        /// share one byte array. IsSelected and CustomFieldValues are not copied: the clone gets
        /// the default false and a newly created dictionary.
        /// </summary>
        public Lieferant Clone()
            => new()
            {
                Id = Id,
                FirmaId = FirmaId,
                LieferantenNr = LieferantenNr,
                Name = Name,
                Firmaname = Firmaname,
                FirmanameZusatz = FirmanameZusatz,
                Ansprechpartner = Ansprechpartner,
                Email = Email,
                Telefon = Telefon,
                Mobil = Mobil,
                Webseite = Webseite,
                SteuerNr = SteuerNr,
                UStId = UStId,
                Strasse = Strasse,
                Hausnummer = Hausnummer,
                Plz = Plz,
                Ort = Ort,
                Land = Land,
                ZahlungszielTage = ZahlungszielTage,
                SkontoProzent = SkontoProzent,
                SkontoTage = SkontoTage,
                LieferzeitTage = LieferzeitTage,
                RueckgabefristTage = RueckgabefristTage,
                GarantieMonate = GarantieMonate,
                Mindestbestellwert = Mindestbestellwert,
                VersandkostenfreiAb = VersandkostenfreiAb,
                RabattProzent = RabattProzent,
                KreditorNr = KreditorNr,
                ExterneNr = ExterneNr,
                IsAktiv = IsAktiv,
                IsBevorzugt = IsBevorzugt,
                Notiz = Notiz,
                ErstelltAm = ErstelltAm,
                GeaendertAm = GeaendertAm,
                ErstelltVon = ErstelltVon,
                GeaendertVon = GeaendertVon,
                RowVer = RowVer,
                RowVerJson = RowVerJson
            };

        /// <summary>
        /// Kept out of JSON by JsonIgnore and marked NotMapped for mappers that honour
        /// DataAnnotations. The initializer gives each instance its own dictionary, so the property
        /// is non-null after construction unless a caller assigns null.
        /// </summary>
        [JsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public ObservableCustomValuesDictionary CustomFieldValues { get; set; } = new();
    }
}
