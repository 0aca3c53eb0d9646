/*
 * Maps a row of DokumentAutomatisierungLaeufe to a Postgrest model that raises PropertyChanged on
 * every property set. Each run carries FirmaId, the owning AutomatisierungId, a
 * PeriodenSchluessel, a due date, an int Status, optional document and order ids, and who
 * completed it and when. StatusEnum is a typed view over the Status column and is not stored
 * separately.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Supabase.Postgrest.Attributes;
using TableAttribute = Supabase.Postgrest.Attributes.TableAttribute;
using ColumnAttribute = Supabase.Postgrest.Attributes.ColumnAttribute;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    [Table("DokumentAutomatisierungLaeufe")]
    public class DokumentAutomatisierungLauf : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int _id;
        private int _firmaId;
        private int _automatisierungId;
        /// <summary>
        /// The field starts empty, and the setter turns null into an empty string, so the key is
        /// never null.
        /// </summary>
        private string _periodenSchluessel = "";
        private DateTime _faelligAm;
        private int _status;
        private int? _dokumentId;
        private int? _bestellungId;
        private string? _erledigtVon;
        /// <summary>
        /// ErledigtAm is not nullable and defaults to the UTC time at construction, so a new run
        /// already has a completion time before one is assigned.
        /// </summary>
        private DateTime _erledigtAm = DateTime.UtcNow;

        /// <summary>
        /// The key is excluded from inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("Id", shouldInsert: false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
        [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
        [Column("AutomatisierungId")] public int AutomatisierungId { get => _automatisierungId; set { _automatisierungId = value; OnPropertyChanged(nameof(AutomatisierungId)); } }
        [Column("PeriodenSchluessel")] public string PeriodenSchluessel { get => _periodenSchluessel; set { _periodenSchluessel = value ?? ""; OnPropertyChanged(nameof(PeriodenSchluessel)); } }
        [Column("FaelligAm")] public DateTime FaelligAm { get => _faelligAm; set { _faelligAm = value; OnPropertyChanged(nameof(FaelligAm)); } }
        /// <summary>
        /// Also raises StatusEnum, which reads the same field.
        /// </summary>
        [Column("Status")] public int Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusEnum)); } }
        [Column("DokumentId")] public int? DokumentId { get => _dokumentId; set { _dokumentId = value; OnPropertyChanged(nameof(DokumentId)); } }
        [Column("BestellungId")] public int? BestellungId { get => _bestellungId; set { _bestellungId = value; OnPropertyChanged(nameof(BestellungId)); } }
        [Column("ErledigtVon")] public string? ErledigtVon { get => _erledigtVon; set { _erledigtVon = value; OnPropertyChanged(nameof(ErledigtVon)); } }
        [Column("ErledigtAm")] public DateTime ErledigtAm { get => _erledigtAm; set { _erledigtAm = value; OnPropertyChanged(nameof(ErledigtAm)); } }

        /// <summary>
        /// The enum is cast from the int without a range check. Writing it goes through Status so
        /// that both change notifications fire.
        /// </summary>
        [NotMapped, JsonIgnore] public AutomatisierungLaufStatus StatusEnum { get => (AutomatisierungLaufStatus)_status; set => Status = (int)value; }
    }
}
