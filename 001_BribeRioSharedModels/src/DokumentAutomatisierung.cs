/*
 * Maps a row of DokumentAutomatisierungen to a Postgrest model that also implements
 * INotifyPropertyChanged. Every mapped property stores into a private field and raises its own
 * name, so bound views refresh on each set. The enum properties read and write through the int
 * columns Typ and Intervall, so those ints are the only stored state. The display strings are
 * derived on read from the enums and from the status flags.
 */
using BribeRio.SharedModels.EnumExtensions;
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
    [Table("DokumentAutomatisierungen")]
    public class DokumentAutomatisierung : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the event without comparing old and new values, so assigning an unchanged value
        /// still notifies listeners.
        /// </summary>
        public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int _id;
        private int _firmaId;
        private int _typ;
        private string _titel = "";
        private int? _quelleDokumentId;
        private int? _quelleBestellungId;
        private int _intervall;
        private DateTime _startAb = DateTime.Today;
        private DateTime? _endeAm;
        /// <summary>
        /// StartAb and NaechsteFaelligkeit default to the local date at construction, while
        /// ErstelltAm uses UTC time.
        /// </summary>
        private DateTime _naechsteFaelligkeit = DateTime.Today;
        private int? _gueltigkeitsTage;
        private bool _aktiv = true;
        private string? _notiz;
        private string? _erstelltVon;
        private DateTime _erstelltAm = DateTime.UtcNow;

        /// <summary>
        /// With shouldInsert false, Id is left out of insert payloads, so the database supplies the
        /// key.
        /// </summary>
        [PrimaryKey("Id", shouldInsert: false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
        [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
        /// <summary>
        /// Also raises TypEnum, because that property is computed from the same field.
        /// </summary>
        [Column("Typ")] public int Typ { get => _typ; set { _typ = value; OnPropertyChanged(nameof(Typ)); OnPropertyChanged(nameof(TypEnum)); } }
        [Column("QuelleDokumentId")] public int? QuelleDokumentId { get => _quelleDokumentId; set { _quelleDokumentId = value; OnPropertyChanged(nameof(QuelleDokumentId)); } }
        [Column("QuelleBestellungId")] public int? QuelleBestellungId { get => _quelleBestellungId; set { _quelleBestellungId = value; OnPropertyChanged(nameof(QuelleBestellungId)); } }
        [Column("Titel")] public string Titel { get => _titel; set { _titel = value ?? ""; OnPropertyChanged(nameof(Titel)); } }
        [Column("Intervall")] public int Intervall { get => _intervall; set { _intervall = value; OnPropertyChanged(nameof(Intervall)); OnPropertyChanged(nameof(IntervallEnum)); } }
        [Column("StartAb")] public DateTime StartAb { get => _startAb; set { _startAb = value; OnPropertyChanged(nameof(StartAb)); } }
        [Column("EndeAm")] public DateTime? EndeAm { get => _endeAm; set { _endeAm = value; OnPropertyChanged(nameof(EndeAm)); } }
        [Column("NaechsteFaelligkeit")] public DateTime NaechsteFaelligkeit { get => _naechsteFaelligkeit; set { _naechsteFaelligkeit = value; OnPropertyChanged(nameof(NaechsteFaelligkeit)); } }
        [Column("GueltigkeitsTage")] public int? GueltigkeitsTage { get => _gueltigkeitsTage; set { _gueltigkeitsTage = value; OnPropertyChanged(nameof(GueltigkeitsTage)); } }
        /// <summary>
        /// Also raises StatusAnzeige, because its text depends on Aktiv.
        /// </summary>
        [Column("Aktiv")] public bool Aktiv { get => _aktiv; set { _aktiv = value; OnPropertyChanged(nameof(Aktiv)); OnPropertyChanged(nameof(StatusAnzeige)); } }
        [Column("Notiz")] public string? Notiz { get => _notiz; set { _notiz = value; OnPropertyChanged(nameof(Notiz)); } }
        [Column("ErstelltVon")] public string? ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); } }
        [Column("ErstelltAm")] public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        /// <summary>
        /// The enum is cast from the stored int without a range check. The setter goes through Typ
        /// so that notifications fire. NotMapped and JsonIgnore keep it out of the column payload.
        /// </summary>
        [NotMapped, JsonIgnore] public AutomatisierungTyp TypEnum { get => (AutomatisierungTyp)_typ; set => Typ = (int)value; }
        [NotMapped, JsonIgnore] public AutomatisierungIntervall IntervallEnum { get => (AutomatisierungIntervall)_intervall; set => Intervall = (int)value; }
        /// <summary>
        /// Compares dates only. For example, an EndeAm on the 31st with NaechsteFaelligkeit on the
        /// 1st of the next month gives true, while the same day gives false. A null EndeAm always
        /// gives false.
        /// </summary>
        [NotMapped, JsonIgnore] public bool IstBeendet => EndeAm != null && NaechsteFaelligkeit.Date > EndeAm.Value.Date;

        [NotMapped, JsonIgnore] public string TypAnzeige => TypEnum.GetDescription();
        [NotMapped, JsonIgnore] public string IntervallAnzeige => IntervallEnum.GetDescription();
        /// <summary>
        /// Beendet takes precedence, so an inactive automation past its end shows "Beendet", not
        /// "Pausiert".
        /// </summary>
        [NotMapped, JsonIgnore] public string StatusAnzeige => IstBeendet ? "Beendet" : (Aktiv ? "Aktiv" : "Pausiert");
    }
}
