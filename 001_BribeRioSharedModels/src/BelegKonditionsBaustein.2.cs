/*
 * Maps a row of the beleg_konditions_bausteine table to an object for Supabase Postgrest. Every
 * property setter stores its value and then raises PropertyChanged with that property's name, so
 * bound views see each assignment, even when the value does not change. Kopie builds a detached
 * duplicate whose zeroed keys make IsInDatabase report false.
 */
using System;
using System.ComponentModel;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// The Table, PrimaryKey and Column attributes tie the class and its properties to the table
    /// and column names Postgrest reads and writes.
    /// </summary>
    [Table("beleg_konditions_bausteine")]
    public class BelegKonditionsBaustein : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firmaId;
        private Guid userId;
        private int dokumentArt;
        /// <summary>
        /// Text fields start as empty strings rather than null, and a new block starts active.
        /// </summary>
        private string titel = "";
        private string inhalt = "";
        private int reihenfolge;
        private bool aktiv = true;

        [PrimaryKey("id")]
        public int ID
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaID));
            }
        }

        [Column("user_id")]
        public Guid User_Id  // Spalte in der DB heißt "user_id"
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(User_Id));
            }
        }

        [Column("dokument_art")]
        public int DokumentArt
        {
            get => dokumentArt;
            set
            {
                dokumentArt = value;
                OnPropertyChanged(nameof(DokumentArt));
            }
        }
                   
        [Column("titel")]
        public string Titel
        {
            get => titel;
            set
            {
                titel = value;
                OnPropertyChanged(nameof(Titel));
            }
        }

        [Column("inhalt")]
        public string Inhalt
        {
            get => inhalt;
            set
            {
                inhalt = value;
                OnPropertyChanged(nameof(Inhalt));
            }
        }

        [Column("reihenfolge")]
        public int Reihenfolge
        {
            get => reihenfolge;
            set
            {
                reihenfolge = value;
                OnPropertyChanged(nameof(Reihenfolge));
            }
        }

        [Column("aktiv")]
        public bool Aktiv
        {
            get => aktiv;
            set
            {
                aktiv = value;
                OnPropertyChanged(nameof(Aktiv));
            }
        }

        /// <summary>
        /// JsonIgnore keeps this computed flag out of the serialized JSON. It is true only when
        /// FirmaID is positive; ID is not checked, so an object with FirmaID 0 counts as not
        /// stored.
        /// </summary>
        [JsonIgnore]
        public bool IsInDatabase => firmaId > 0;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets ID and FirmaID to 0 so the copy reads as not in the database; User_Id is not
        /// assigned and stays at Guid.Empty.
        /// </summary>
        public BelegKonditionsBaustein Kopie()
        {
            return new BelegKonditionsBaustein
            {
                ID = 0,
                FirmaID = 0,
                DokumentArt = this.DokumentArt,
                Titel = this.Titel,
                Inhalt = this.Inhalt,
                Reihenfolge = this.Reihenfolge,
                Aktiv = this.Aktiv
            };
        }
    }
}
