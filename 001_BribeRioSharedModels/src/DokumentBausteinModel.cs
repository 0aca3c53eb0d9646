/*
 * Maps one row of the "TextBausteine" table: a named text block with an intro text and a closing
 * text, tied to a company and a user. Each persisted property keeps its value in a private field
 * and raises PropertyChanged, so bound views refresh. FassungSprache, IsVisible, IsInDatabase and
 * GetDokumentTypToCombobox carry JsonIgnore and exist only at runtime. CloneForDocument turns a
 * stored block into an editable copy that no longer counts as stored.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Collections.Generic;
using System.ComponentModel;



namespace BribeRio.SharedModels
{
    [Table("TextBausteine")]
    public class DokumentBausteinModel : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// CloneForDocument sets "id" to 0 on every copy, so a copy never carries the key of its
        /// source row.
        /// </summary>
        [PrimaryKey("id")]
        public int ID { get => id; set { id = value; OnPropertyChanged(nameof(ID)); } }

        int id;

        [Column("user_id")]
        public Guid User_Id { get => user_id; set { user_id = value; OnPropertyChanged(nameof(User_Id)); } }
        Guid user_id;

        [Column("firma_id")]
        public int FirmaID { get => firmaID; set { firmaID = value; OnPropertyChanged(nameof(FirmaID)); } }
        int firmaID;

        [Column("Name")]
        public string Name { get => name; set { name = value; OnPropertyChanged(nameof(Name)); } }
        string name;

                [Column("Title")]
        public string Title { get => title; set { title = value; OnPropertyChanged(nameof(Title)); } }
        string title;

        /// <summary>
        /// Unlike the other setters, this one compares first, so assigning the current value raises
        /// no PropertyChanged.
        /// </summary>
        [Column("Standard")]
        public bool Standard { get => standard; set { if (standard != value) { standard = value; OnPropertyChanged(nameof(Standard)); } } }
        bool standard;

        [Column("Einleitungstext")]
        public string? Einleitungstext { get => einleitungstext; set { einleitungstext = value; OnPropertyChanged(nameof(Einleitungstext)); } }
        string? einleitungstext;

        [Column("Schlusstext")]
        public string? Schlusstext { get => schlusstext; set { schlusstext = value; OnPropertyChanged(nameof(Schlusstext)); } }
        string? schlusstext;

        /// <summary>
        /// Persisted flag; CloneForDocument always resets it to false, so a copy is editable even
        /// when its source is read-only.
        /// </summary>
        [Column("IsReadOnly")]
        public bool IsReadOnly          // → Name + Text sind fest (nicht editierbar)
        {
            get => isReadOnly;
            set { isReadOnly = value; OnPropertyChanged(nameof(IsReadOnly)); }
        }
        bool isReadOnly;

       

        [JsonIgnore]
        bool isVisible = false;

        /// <summary>
        /// Read from the column, but skipped on insert and update, so a value set here is not
        /// written back by the Postgrest insert or update.
        /// </summary>
        [Column("Uebersetzungen", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public string? Uebersetzungen
        {
            get => uebersetzungen; set
            {
                uebersetzungen = value; OnPropertyChanged(nameof(Uebersetzungen));
            }
        }
        string? uebersetzungen;

        /// <summary>
        /// Sprachcode der temporären Fassung (wird von TextBausteinManager gesetzt)
        /// Wird NICHT in die DB gespeichert – nur zur Laufzeit
        /// </summary>
        [JsonIgnore]
        public string? FassungSprache
        {
            get => fassungSprache;
            set { fassungSprache = value; OnPropertyChanged(nameof(FassungSprache)); }
        }
        string? fassungSprache;

        

        /// <summary>
        /// Backed by the isVisible field declared above, which starts as false; CloneForDocument
        /// sets it to true.
        /// </summary>
        [JsonIgnore]
        public bool IsVisible { get => isVisible; set { isVisible = value; OnPropertyChanged(nameof(IsVisible)); } }

        [JsonIgnore]
        public bool IsInDatabase
        {
            // Depends only on FirmaID. A stored block with FirmaID 7 gives true; a copy from
            // CloneForDocument (FirmaID 0) gives false. Changing FirmaID raises no PropertyChanged
            // for this property.
            get=> firmaID > 0;
        }

        [JsonIgnore]
        public List<string> GetDokumentTypToCombobox
        {
            get
            {
                // Alle Dokumenttypen als Liste ihrer Anzeige-Bezeichnungen
                List<string> dokumenteTypen = new List<string>();

                // Enum.GetValues returns the values in ascending order of their numbers, and each
                // one adds one description entry. Every read builds a new list.
                foreach (DokumentArt art in Enum.GetValues(typeof(DokumentArt)))
                {
                    dokumenteTypen.Add(art.GetDescription());
                }
                return dokumenteTypen;
            }
        }

        /// <summary>
        /// Erstellt eine dokument-spezifische Kopie dieses Bausteins.
        /// ID = 0, FirmaID = 0, Title = "Dokument-spezifisch (temporär)", IsReadOnly = false
        /// Wird vom TextBausteinManager aufgerufen und direkt dem Dokument zugewiesen.
        /// </summary>
        public DokumentBausteinModel CloneForDocument()
        {
            // Only Name, Einleitungstext and Schlusstext come from the source. Uebersetzungen and
            // FassungSprache stay null, and User_Id becomes Guid.Empty.
            return new DokumentBausteinModel
            {
                ID = 0,
                FirmaID = 0,
                User_Id = Guid.Empty,
                Name = this.Name,
                Title = "Dokument-spezifisch (temporär)",
                Standard = false,
                Einleitungstext = this.Einleitungstext,
                Schlusstext = this.Schlusstext,
                IsReadOnly = false,         // temporär → immer editierbar
                IsVisible = true,
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Setters pass their name through nameof. The method is virtual, so a subclass can add
        /// work on each change.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
