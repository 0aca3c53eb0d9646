/*
 * Maps one row of LieferantenDokumente, the record of a file attached to a supplier within a firm:
 * its name, stored path, type and description, plus who uploaded it and when. Each property is a
 * column whose setter writes its field and raises PropertyChanged, with no validation or derived
 * values. Text fields default to empty strings, and the two id-free dates keep DateTime's default
 * until set.
 */
using Supabase.Postgrest.Attributes;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Supabase.Postgrest.Attributes.Table("LieferantenDokumente")]
    public class LieferantenDokument : Supabase.Postgrest.Models.BaseModel,
        INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private int _lieferantId;
        private string _dateiname = "";
        private string _dateipfad = "";
        private string _dokumentTyp = "";
        private string _beschreibung = "";
        private DateTime _hochgeladenAm;
        private string _hochgeladenVon = "";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// This method is public, unlike in some sibling models, so outside code can raise
        /// notifications directly.
        /// </summary>
        public void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false flag keeps Id out of inserts, leaving the value to the database.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("LieferantId")]
        public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }

        [Column("Dateiname")]
        public string Dateiname { get => _dateiname; set { _dateiname = value; OnPropertyChanged(nameof(Dateiname)); } }

        /// <summary>
        /// The path is stored separately from Dateiname, and nothing here checks that the two
        /// agree.
        /// </summary>
        [Column("Dateipfad")]
        public string Dateipfad { get => _dateipfad; set { _dateipfad = value; OnPropertyChanged(nameof(Dateipfad)); } }

        [Column("DokumentTyp")]
        public string DokumentTyp { get => _dokumentTyp; set { _dokumentTyp = value; OnPropertyChanged(nameof(DokumentTyp)); } }

        [Column("Beschreibung")]
        public string Beschreibung { get => _beschreibung; set { _beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }

        [Column("HochgeladenAm")]
        public DateTime HochgeladenAm { get => _hochgeladenAm; set { _hochgeladenAm = value; OnPropertyChanged(nameof(HochgeladenAm)); } }

        [Column("HochgeladenVon")]
        public string HochgeladenVon { get => _hochgeladenVon; set { _hochgeladenVon = value; OnPropertyChanged(nameof(HochgeladenVon)); } }
    }
}
