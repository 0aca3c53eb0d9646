/*
 * Maps one row of the ArtikelKategorien table for the Supabase Postgrest client and exposes it for
 * data binding. Each column is held in a private field. Its setter stores the value and then
 * raises PropertyChanged with the property's name, so a bound view refreshes on every assignment,
 * even when the value is unchanged. IsNew is not a column but is computed from Id, which is why
 * the Id setter announces both.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Constants;

namespace BribeRio.SharedModels
{
    [Table("ArtikelKategorien")]
    public class ArtikelKategorie : BaseModel, INotifyPropertyChanged
    {

        private int? _id;
        private DateTime _createdAt;
        private DateTime? _updatedAt;
        private int? _firmaId;
        private int? _parentId;
        private string _name;
        private int? _sortOrder;
        private bool? _isActive;
        private string? _bildName;

        /// <summary>
        /// Because of NullValueHandling.Ignore, a null Id is left out of the serialized row, so an
        /// unsaved category carries no id value.
        /// </summary>
        [PrimaryKey("id", false)]
        [Column("id", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
                // IsNew has no setter of its own. Without this second notification, bindings on
                // IsNew would keep the old state after an Id is assigned.
                OnPropertyChanged(nameof(IsNew));
            }
        }

        [Column("created_at")]
        public DateTime CreatedAt
        {
            get => _createdAt;
            set { _createdAt = value; OnPropertyChanged(nameof(CreatedAt)); }
        }

        [Column("updated_at")]
        public DateTime? UpdatedAt
        {
            get => _updatedAt;
            set { _updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); }
        }

        [Column("firma_id")]
        public int? FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        [Column("parent_id")]
        public int? ParentId
        {
            get => _parentId;
            set { _parentId = value; OnPropertyChanged(nameof(ParentId)); }
        }

        [Column("name")]
        public string? Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        [Column("sort_order")]
        public int? SortOrder
        {
            get => _sortOrder;
            set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); }
        }

        [Column("is_active")]
        public bool? IsActive
        {
            get => _isActive;
            set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
        }

        [Column("bild_name")]
        public string? BildName
        {
            get => _bildName;
            set { _bildName = value; OnPropertyChanged(nameof(BildName)); }
        }

        /// <summary>
        /// Starts as an empty array rather than null, so RowVer can be read before any value is
        /// loaded.
        /// </summary>
        private byte[] rowVer = Array.Empty<byte>();

        [Column("RowVer")]
        [JsonConverter(typeof(SafeByteArrayJsonConverter))]
        public byte[] RowVer
        {
            get => rowVer;
            set { rowVer = value; OnPropertyChanged(nameof(RowVer)); }
        }

        private string rowVerJson = string.Empty;
        [Column("RowVerJson")]
        public string RowVerJson
        {
            get => rowVerJson;
            set { rowVerJson = value; OnPropertyChanged(nameof(RowVerJson)); }
        }

        /// <summary>
        /// True for a null Id and for zero or negative ids. For example, Id 0 counts as new while
        /// Id 7 does not. JsonIgnore keeps it out of the serialized row.
        /// </summary>
        [JsonIgnore]
        public bool IsNew => Id == null || Id <= 0;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
