/*
 * Maps one row of the belegekategorien table and notifies bound views on every property
 * assignment. Most properties are columns, while MeistBenutzt, SortOrder and KategorieNameFull are
 * kept out of JSON and exist only on the client object. KategorieNameFull is computed from
 * Kapitel, Nummer and KategorieName, so the Nummer and KategorieName setters also raise its change
 * notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    [Table("belegekategorien")]
    public class AusgabenKategorie : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firmaId;
        private Guid userId;
        private string nummer;
        private string kapitel;
        private string kategorieName;
        private bool wirdschaftsgut;
        private int eurZId;
        private int nutzungsdauerJahr;
        private string beschreibung;
        private bool meistBenutzt;
        private int sortOrder;


        [PrimaryKey("id")]
        public int ID { get => id; set { id = value; OnPropertyChanged(nameof(ID)); } }

        /// <summary>
        /// Because it is marked JsonIgnore, a value set here is neither sent with the row nor
        /// filled from it.
        /// </summary>
        [JsonIgnore]
        public bool MeistBenutzt { get => meistBenutzt; set { meistBenutzt = value; OnPropertyChanged(nameof(MeistBenutzt)); } }

        [JsonIgnore]
        public int SortOrder { get => sortOrder; set { sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

        [Column("firma_id")]
        public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("userId")]
        public Guid UserId { get => userId; set { userId = value; OnPropertyChanged(nameof(UserId)); } }

        [Column("nummer")]
        public string Nummer { get => nummer; set { nummer = value; OnPropertyChanged(nameof(Nummer)); OnPropertyChanged(nameof(KategorieNameFull)); } }

        [Column("kapitel")]
        public string Kapitel { get => kapitel; set { kapitel = value; OnPropertyChanged(nameof(Kapitel)); } }

        [Column("kategorieName")]
        public string KategorieName { get => kategorieName; set { kategorieName = value; OnPropertyChanged(nameof(KategorieName)); OnPropertyChanged(nameof(KategorieNameFull)); } }

        /// <summary>
        /// With a non-empty Kapitel, the display name is Nummer, a space and KategorieName. For
        /// example, Nummer 4930 with KategorieName Porto gives 4930 Porto. With Kapitel null or
        /// empty, it is KategorieName alone.
        /// </summary>
        [JsonIgnore]
        public string KategorieNameFull => !string.IsNullOrEmpty(Kapitel) ? Nummer + " " + KategorieName : KategorieName;

        /// <summary>
        /// Maps to the column wirtschaftsgut, so the database name comes from this attribute, not
        /// from the property name.
        /// </summary>
        [Column("wirtschaftsgut")]
        public bool Wirtchaftsgut { get => wirdschaftsgut; set { wirdschaftsgut = value; OnPropertyChanged(nameof(Wirtchaftsgut)); } }

        /// <summary>
        /// Stored in the column eurIndex, whatever the property is called.
        /// </summary>
        [Column("eurIndex")]
        public int EurZId { get => eurZId; set { eurZId = value; OnPropertyChanged(nameof(EurZId)); } }

        [Column("nutzungsdauerJahr")]
        public int NutzungsdauerJahr { get => nutzungsdauerJahr; set { nutzungsdauerJahr = value; OnPropertyChanged(nameof(NutzungsdauerJahr)); } }

        [Column("beschreibung")]
        public string Beschreibung { get => beschreibung; set { beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }


        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
