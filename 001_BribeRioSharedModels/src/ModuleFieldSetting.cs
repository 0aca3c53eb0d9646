/*
 * Stores one user's display settings for one field of a module's grid as a Postgrest model on
 * module_field_settings, keyed by firma, user, module name and unique key. It covers the header,
 * custom label, colours, display position, width, visibility and whether the field is fixed. Each
 * setter compares with its backing field and raises PropertyChanged only on a real change.
 * ModuleName and UniqueKey are never null, while the other strings may be.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Field settings (Header, Visibility, Column Order, Width) per user and module
    /// </summary>
    [Table("module_field_settings")]
    public class ModuleFieldSetting : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firmaId;
        private Guid userId;
        /// <summary>
        /// Only moduleName and uniqueKey start as empty strings; the other string fields have no
        /// initializer and are null on a new object.
        /// </summary>
        private string moduleName = string.Empty;
        private string uniqueKey = string.Empty;
        private string fieldName;
        private string sortMemberPath;
        private string header;
        private string customLabel;
        private string dataType;
        private string foregroundColor;
        private string backgroundColor;
        private int displayIndex;
        /// <summary>
        /// Visibility defaults to true, while displayIndex and width start at 0 and isFixed at
        /// false.
        /// </summary>
        private bool isVisible = true;
        private bool isFixed;
        private double width;
        /// <summary>
        /// Defaults to UtcNow at construction, unlike the employee model's local DateTime.Now
        /// timestamps; no setter here refreshes it.
        /// </summary>
        private DateTime lastModified = DateTime.UtcNow;

        /// <summary>
        /// The false flag keeps Id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int FirmaId { get => firmaId; set { if (firmaId != value) { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } } }

        [Column("user_id")]
        public Guid UserId { get => userId; set { if (userId != value) { userId = value; OnPropertyChanged(nameof(UserId)); } } }

        [Column("module_name")]
        public string ModuleName { get => moduleName; set { if (value == null) value = string.Empty; if (moduleName != value) { moduleName = value; OnPropertyChanged(nameof(ModuleName)); } } }

        [Column("unique_key")]
        public string UniqueKey { get => uniqueKey; set { if (value == null) value = string.Empty; if (uniqueKey != value) { uniqueKey = value; OnPropertyChanged(nameof(UniqueKey)); } } }

        [Column("field_name")]
        public string FieldName { get => fieldName; set { if (fieldName != value) { fieldName = value; OnPropertyChanged(nameof(FieldName)); } } }

        [Column("sort_member_path")]
        public string SortMemberPath { get => sortMemberPath; set { if (sortMemberPath != value) { sortMemberPath = value; OnPropertyChanged(nameof(SortMemberPath)); } } }

        [Column("header")]
        public string Header { get => header; set { if (header != value) { header = value; OnPropertyChanged(nameof(Header)); } } }

        [Column("custom_label")]
        public string CustomLabel { get => customLabel; set { if (customLabel != value) { customLabel = value; OnPropertyChanged(nameof(CustomLabel)); } } }

        [Column("data_type")]
        public string DataType { get => dataType; set { if (dataType != value) { dataType = value; OnPropertyChanged(nameof(DataType)); } } }

        [Column("foreground_color")]
        public string ForegroundColor { get => foregroundColor; set { if (foregroundColor != value) { foregroundColor = value; OnPropertyChanged(nameof(ForegroundColor)); } } }

        [Column("background_color")]
        public string BackgroundColor { get => backgroundColor; set { if (backgroundColor != value) { backgroundColor = value; OnPropertyChanged(nameof(BackgroundColor)); } } }

        [Column("display_index")]
        public int DisplayIndex { get => displayIndex; set { if (displayIndex != value) { displayIndex = value; OnPropertyChanged(nameof(DisplayIndex)); } } }

        [Column("is_visible")]
        public bool IsVisible { get => isVisible; set { if (isVisible != value) { isVisible = value; OnPropertyChanged(nameof(IsVisible)); } } }

        [Column("is_fixed")]
        public bool IsFixed { get => isFixed; set { if (isFixed != value) { isFixed = value; OnPropertyChanged(nameof(IsFixed)); } } }

        /// <summary>
        /// Compared as an exact double; a width of 0 is the unset default.
        /// </summary>
        [Column("width")]
        public double Width { get => width; set { if (width != value) { width = value; OnPropertyChanged(nameof(Width)); } } }

        [Column("last_modified")]
        public DateTime LastModified { get => lastModified; set { if (lastModified != value) { lastModified = value; OnPropertyChanged(nameof(LastModified)); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName would fill in the calling property's name, but every setter here passes
        /// nameof(...) explicitly anyway.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
