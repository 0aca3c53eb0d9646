/*
 * Maps one row of MV_Dokumente, a named file path with a category, tags and a description, onto a
 * bindable object. Its int maschine_id column ties each entry to a machine. Postgrest attributes
 * map every property to a column. Each setter compares before assigning and raises PropertyChanged
 * only on a real change.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("MV_Dokumente")]
    public class MaschinenDokument : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// With the false flag the key is left out of inserts and comes from the database instead.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } }
        }

        private int maschineId;
        /// <summary>
        /// MaschineId is an int column of the same type as Maschine.Id. It starts at 0 until set,
        /// and nothing here checks that the id exists.
        /// </summary>
        [Column("maschine_id")]
        public int MaschineId
        {
            get => maschineId;
            set { if (maschineId != value) { maschineId = value; OnPropertyChanged(nameof(MaschineId)); } }
        }

        private string dateiName = "";
        [Column("datei_name")]
        public string DateiName
        {
            get => dateiName;
            set { if (dateiName != value) { dateiName = value; OnPropertyChanged(nameof(DateiName)); } }
        }

        /// <summary>
        /// DateiName and DateiPfad are separate columns, and neither setter derives one from the
        /// other.
        /// </summary>
        private string dateiPfad = "";
        [Column("datei_pfad")]
        public string DateiPfad
        {
            get => dateiPfad;
            set { if (dateiPfad != value) { dateiPfad = value; OnPropertyChanged(nameof(DateiPfad)); } }
        }

        private MaschinenDokumentKategorie kategorie = MaschinenDokumentKategorie.Sonstiges;
        /// <summary>
        /// The default is Sonstiges, so a new entry holds a defined category before one is chosen.
        /// </summary>
        [Column("kategorie")]
        public MaschinenDokumentKategorie Kategorie
        {
            get => kategorie;
            set { if (kategorie != value) { kategorie = value; OnPropertyChanged(nameof(Kategorie)); } }
        }

        private string tags = "";
        /// <summary>
        /// Tags are kept as one raw string. Unlike Maschine.BesetzungSchichtIds, no parsed view of
        /// them is offered here.
        /// </summary>
        [Column("tags")]
        public string Tags
        {
            get => tags;
            set { if (tags != value) { tags = value; OnPropertyChanged(nameof(Tags)); } }
        }

        private string beschreibung = "";
        [Column("beschreibung")]
        public string Beschreibung
        {
            get => beschreibung;
            set { if (beschreibung != value) { beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }
        }

        private DateTime erstelltAm = DateTime.Now;
        /// <summary>
        /// ErstelltAm defaults to the local time at construction and is only replaced when
        /// assigned.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstelltAm;
            set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }
    }
}
