using Newtonsoft.Json;
using BribeRio.SharedModels.Utils.Attributs;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("dokument_links")] // Supabase-Tabellenname
    public class DokumentLink : BaseModel, INotifyPropertyChanged
    {
        private int? id;
        private int firmaId;
        private int fromDokumentId;
        private int toDokumentId;
        private string linkType;
        private DateTime createdAt;
        private Guid? createdByUserId;
        private string? metaJson;
        private Dokument? fromDokument;
        private Dokument? toDokument;

        /// <summary>
        /// Leaves every field at its default: Id null, CreatedAt DateTime.MinValue and LinkType
        /// null. Callers fill the columns through the properties.
        /// </summary>
        public DokumentLink() { }

        /// <summary>
        /// Id is set to null so the database assigns the key. CreatedAt is stamped in UTC when the
        /// object is built, not when it is saved.
        /// </summary>
        public DokumentLink(
            int firmaId,
            int fromDokumentId,
            int toDokumentId,
            string linkType,
            Guid? createdByUserId = null,
            string? metaJson = null)
        {
            Id = null;
            FirmaId = firmaId;
            FromDokumentId = fromDokumentId;
            ToDokumentId = toDokumentId;
            LinkType = linkType;
            CreatedByUserId = createdByUserId;
            MetaJson = metaJson;
            CreatedAt = DateTime.UtcNow;
        }

        #region Clone-Methode
        /// <summary>
        /// Erstellt eine flache Kopie dieses DokumentLinks.
        /// </summary>
        public DokumentLink Clone()
        {
            return (DokumentLink)this.MemberwiseClone();
        }
        #endregion Clone-Methode

        /// <summary>
        /// Stays null until the row has a key. With shouldInsert false the value is left out of
        /// inserts.
        /// </summary>
        [PrimaryKey("id", shouldInsert: false)]
        public int? Id
        {
            get => id;
            set { id = value; OnPropertyChanged(nameof(Id)); }
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        [Column("from_dokument_id")]
        public int FromDokumentId
        {
            get => fromDokumentId;
            set { fromDokumentId = value; OnPropertyChanged(nameof(FromDokumentId)); }
        }

        [Column("to_dokument_id")]
        public int ToDokumentId
        {
            get => toDokumentId;
            set { toDokumentId = value; OnPropertyChanged(nameof(ToDokumentId)); }
        }

        /// <summary>
        /// Free text with no check here; any string, including null, is accepted and stored.
        /// </summary>
        [Column("link_type")]
        public string LinkType
        {
            get => linkType;
            set { linkType = value; OnPropertyChanged(nameof(LinkType)); }
        }

        [Column("created_at")]
        public DateTime CreatedAt
        {
            get => createdAt;
            set { createdAt = value; OnPropertyChanged(nameof(CreatedAt)); }
        }

        [Column("created_by_user_id")]
        public Guid? CreatedByUserId
        {
            get => createdByUserId;
            set { createdByUserId = value; OnPropertyChanged(nameof(CreatedByUserId)); }
        }

        /// <summary>
        /// Kept as a raw string; nothing here parses or validates the JSON.
        /// </summary>
        [Column("meta_json")]
        public string? MetaJson
        {
            get => metaJson;
            set { metaJson = value; OnPropertyChanged(nameof(MetaJson)); }
        }

        // Ignoriere für Supabase
        [JsonIgnore]
        [SQLiteIgnore]
        public Dokument? FromDokument
        {
            get => fromDokument;
            // Setting the loaded document also raises FromDokText, so a bound label switches from
            // the "#id" form to "type number".
            set { fromDokument = value; OnPropertyChanged(nameof(FromDokument)); OnPropertyChanged(nameof(FromDokText)); }
        }

        // Ignoriere für Supabase
        [JsonIgnore]
        [SQLiteIgnore]
        public Dokument? ToDokument
        {
            get => toDokument;
            set { toDokument = value; OnPropertyChanged(nameof(ToDokument)); OnPropertyChanged(nameof(ToDokText)); }
        }

        /// <summary>
        /// Gives "DokumentTyp Nr" when FromDokument is loaded, otherwise "#" plus the id; for
        /// example, FromDokumentId 42 without a document gives "#42". Changing only FromDokumentId
        /// raises no notification for this text.
        /// </summary>
        [JsonIgnore]
        [SQLiteIgnore]

        public string? FromDokText => FromDokument != null ? $"{FromDokument.DokumentTyp} {FromDokument.Nr}" : $"#{FromDokumentId}";

        [JsonIgnore]
        [SQLiteIgnore]

        public string? ToDokText => ToDokument != null ? $"{ToDokument.DokumentTyp} {ToDokument.Nr}" : $"#{ToDokumentId}";

        #region "PropertyChanged-Handling"
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

}
