/*
 * Maps one row of MV_Kategorien onto a bindable object. A Postgrest attribute ties each property
 * to a column, and each setter raises PropertyChanged only when the value actually changes.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Kategorien")]
    public class MaschineKategorie : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// The false flag keeps id out of insert payloads, so the database assigns the key for new
        /// categories left at 0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        private int firma_id;
        /// <summary>
        /// Firma_Id is non-nullable and starts at 0 until it is assigned.
        /// </summary>
        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } }
        }

        private string name = "";
        [Column("name")]
        public string Name
        {
            get => name;
            set { if (name != value) { name = value; OnPropertyChanged(nameof(Name)); } }
        }

        private string beschreibung = "";
        [Column("beschreibung")]
        public string Beschreibung
        {
            get => beschreibung;
            set { if (beschreibung != value) { beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }
        }

        private string icon = "";
        /// <summary>
        /// Icon is stored as plain text, and this class does not check its format.
        /// </summary>
        [Column("icon")]
        public string Icon
        {
            get => icon;
            set { if (icon != value) { icon = value; OnPropertyChanged(nameof(Icon)); } }
        }

        private DateTime erstelltAm = DateTime.Now;
        /// <summary>
        /// ErstelltAm defaults to the local time at which the object is constructed.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstelltAm;
            set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }
    }
}
