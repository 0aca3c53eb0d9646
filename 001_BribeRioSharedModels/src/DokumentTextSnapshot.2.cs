/*
 * Stores the HTML of one text area (intro or closing text) for a single document, in the Supabase
 * table "DokumentTextSnapshots", keyed by DokumentId and Bereich. The properties raise
 * PropertyChanged on every assignment for UI binding. Nothing here stamps the timestamps or checks
 * Bereich; callers set them before saving.
 */
using Supabase.Postgrest.Attributes;
using System;
using System.ComponentModel;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("DokumentTextSnapshots")]
    public class DokumentTextSnapshot : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// The two values Bereich is meant to take. The setter does not enforce them, so any string
        /// is stored.
        /// </summary>
        public const string BereichEinleitungstext = "Einleitungstext";
        public const string BereichSchlusstext = "Schlusstext";

        private int id;
        private int firmaID;
        private Guid user_id;
        private int dokumentId;
        private string bereich;
        private string contentHtml;
        private DateTime createdUtc;
        private DateTime updatedUtc;

        /// <summary>
        /// Assigned by the database; with shouldInsert false it is left out of inserts, and it
        /// stays 0 until the row is read back.
        /// </summary>
        [PrimaryKey("id", shouldInsert: false)]
        public int ID
        {
            get => id;
            set { id = value; OnPropertyChanged(nameof(ID)); }
        }

        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaID;
            set { firmaID = value; OnPropertyChanged(nameof(FirmaID)); }
        }

        [Column("user_id")]
        public Guid User_Id
        {
            get => user_id;
            set { user_id = value; OnPropertyChanged(nameof(User_Id)); }
        }

        /// <summary>
        /// Plain id of the owning document; the model does not check that it exists.
        /// </summary>
        [Column("DokumentId")]
        public int DokumentId
        {
            get => dokumentId;
            set { dokumentId = value; OnPropertyChanged(nameof(DokumentId)); }
        }

        [Column("Bereich")]
        public string Bereich
        {
            get => bereich;
            set { bereich = value; OnPropertyChanged(nameof(Bereich)); }
        }

        [Column("ContentHtml")]
        public string ContentHtml
        {
            get => contentHtml;
            set { contentHtml = value; OnPropertyChanged(nameof(ContentHtml)); }
        }

        /// <summary>
        /// Stays DateTime.MinValue until a caller assigns it; neither timestamp is set or updated
        /// by this class.
        /// </summary>
        [Column("CreatedUtc")]
        public DateTime CreatedUtc
        {
            get => createdUtc;
            set { createdUtc = value; OnPropertyChanged(nameof(CreatedUtc)); }
        }

        [Column("UpdatedUtc")]
        public DateTime UpdatedUtc
        {
            get => updatedUtc;
            set { updatedUtc = value; OnPropertyChanged(nameof(UpdatedUtc)); }
        }

        #region PropertyChanged-Handling

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
