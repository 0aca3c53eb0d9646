/*
 * Holds one text block stored in beleg_konditions_bausteine for a company and document kind, with
 * a title, content, sort position and active flag. Every property assignment is reported through
 * INotifyPropertyChanged so bound views refresh. Setters raise the event unconditionally, even
 * when the new value equals the old one.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("beleg_konditions_bausteine")]
    public class BelegKonditionsBaustein : BaseModel, INotifyPropertyChanged
    {
        private int id;

        /// <summary>
        /// With the second argument false, the Postgrest client leaves id out of inserts, so the
        /// database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int ID
        {
            get => id;
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        private int firmaId;

        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaId;
            set { firmaId = value; OnPropertyChanged(nameof(FirmaID)); }
        }

        private Guid userId;

        [Column("user_id")]
        public Guid User_Id
        {
            get => userId;
            set { userId = value; OnPropertyChanged(nameof(User_Id)); }
        }

        private int dokumentArt;

        [Column("dokument_art")]
        public int DokumentArt
        {
            get => dokumentArt;
            set { dokumentArt = value; OnPropertyChanged(nameof(DokumentArt)); }
        }

        private string titel = "";

        [Column("titel")]
        public string Titel
        {
            get => titel;
            set { titel = value; OnPropertyChanged(nameof(Titel)); }
        }

        private string inhalt = "";

        [Column("inhalt")]
        public string Inhalt
        {
            get => inhalt;
            set { inhalt = value; OnPropertyChanged(nameof(Inhalt)); }
        }

        private int reihenfolge;

        [Column("reihenfolge")]
        public int Reihenfolge
        {
            get => reihenfolge;
            set { reihenfolge = value; OnPropertyChanged(nameof(Reihenfolge)); }
        }

        private bool aktiv = true;

        [Column("aktiv")]
        public bool Aktiv
        {
            get => aktiv;
            set { aktiv = value; OnPropertyChanged(nameof(Aktiv)); }
        }

        /// <summary>
        /// Whether a block is stored is judged by FirmaID, not ID: a positive company id counts as
        /// stored, and 0 or a negative value means new. JsonIgnore keeps this out of the serialized
        /// payload.
        /// </summary>
        [JsonIgnore]
        public bool IsInDatabase => firmaId > 0;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Produces an unsaved duplicate: ID and FirmaID are zero, so IsInDatabase is false on the
        /// copy, and User_Id is not carried over and stays Guid.Empty.
        /// </summary>
        public BelegKonditionsBaustein Kopie() => new BelegKonditionsBaustein
        {
            ID = 0,
            FirmaID = 0,
            DokumentArt = DokumentArt,
            Titel = Titel,
            Inhalt = Inhalt,
            Reihenfolge = Reihenfolge,
            Aktiv = Aktiv
        };
    }
}
