/*
 * Postgrest model for the BelegAnhaenge table, where each row describes one file attached to a
 * document through DokumentId. It stores the name, an optional subfolder, the content type, the
 * size and who added the file and when. Every setter compares with != and raises PropertyChanged
 * only when the value really changes, so assigning the same value again is silent. HinzugefuegtAm
 * starts at the construction time in UTC, so a new attachment has a timestamp before it is saved.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Zusätzliche Anhänge eines Belegs (z. B. Preisermittlungsbelege,
    /// Websites als PDF, Notizen, Übersichten).
    /// </summary>
    [Table("BelegAnhaenge")]
    public class BelegAnhang : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int dokumentId;
        /// <summary>
        /// The strings start as "" rather than null, so a new attachment has empty values until
        /// they are set.
        /// </summary>
        private string dateiName = "";
        private string unterordner = "";
        private string contentType = "";
        private long groesse;
        private DateTime hinzugefuegtAm = DateTime.UtcNow;
        /// <summary>
        /// This is nullable, so an attachment can exist with no adding user id. The display name in
        /// hinzugefuegtVonName is stored separately and is not derived from it.
        /// </summary>
        private Guid? hinzugefuegtVonId;
        private string hinzugefuegtVonName = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// There is no CallerMemberName here, so every setter must pass its own name through
        /// nameof.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int FirmaId { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(FirmaId)); } } }

        [Column("dokument_id")]
        public int DokumentId { get => dokumentId; set { if (dokumentId != value) { dokumentId = value; OnPropertyChanged(nameof(DokumentId)); } } }

        /// <summary>
        /// String != compares values ordinally, so a change in letter case alone still counts as a
        /// change and raises the event.
        /// </summary>
        [Column("datei_name")]
        public string DateiName { get => dateiName; set { if (dateiName != value) { dateiName = value; OnPropertyChanged(nameof(DateiName)); } } }

        /// <summary>Optionaler Unterordner innerhalb des Belegkreis-Speicherordners.</summary>
        [Column("unterordner")]
        public string Unterordner { get => unterordner; set { if (unterordner != value) { unterordner = value; OnPropertyChanged(nameof(Unterordner)); } } }

        [Column("content_type")]
        public string ContentType { get => contentType; set { if (contentType != value) { contentType = value; OnPropertyChanged(nameof(ContentType)); } } }

        [Column("groesse")]
        public long Groesse { get => groesse; set { if (groesse != value) { groesse = value; OnPropertyChanged(nameof(Groesse)); } } }

        [Column("hinzugefuegt_am")]
        public DateTime HinzugefuegtAm { get => hinzugefuegtAm; set { if (hinzugefuegtAm != value) { hinzugefuegtAm = value; OnPropertyChanged(nameof(HinzugefuegtAm)); } } }

        [Column("hinzugefuegt_von_id")]
        public Guid? HinzugefuegtVonId { get => hinzugefuegtVonId; set { if (hinzugefuegtVonId != value) { hinzugefuegtVonId = value; OnPropertyChanged(nameof(HinzugefuegtVonId)); } } }

        [Column("hinzugefuegt_von_name")]
        public string HinzugefuegtVonName { get => hinzugefuegtVonName; set { if (hinzugefuegtVonName != value) { hinzugefuegtVonName = value; OnPropertyChanged(nameof(HinzugefuegtVonName)); } } }
    }
}
