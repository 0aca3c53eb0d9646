/*
 * Holds a single value of a user-defined column for one record of one module, as a Postgrest model
 * on module_record_custom_values. Each row is keyed by firma, module name, record id and column
 * unique key. The value is kept as a string whatever the column's type, and each setter raises
 * PropertyChanged only when its field changes.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Stores values for user-defined ("freie") columns. One row = one value of one column
    /// for one record of a module.
    /// </summary>
    [Table("module_record_custom_values")]
    public class ModuleRecordCustomValue : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firmaId;
        private string moduleName = string.Empty;
        private int recordId;
        private string columnUniqueKey = string.Empty;
        /// <summary>
        /// No initializer and no null handling in its setter, so Value can be null, unlike
        /// moduleName and columnUniqueKey.
        /// </summary>
        private string value;
        /// <summary>
        /// Set to UTC at construction; nothing in this class updates it when Value changes.
        /// </summary>
        private DateTime lastModified = DateTime.UtcNow;

        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int FirmaId { get => firmaId; set { if (firmaId != value) { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } } }

        [Column("module_name")]
        public string ModuleName { get => moduleName; set { if (value == null) value = string.Empty; if (moduleName != value) { moduleName = value; OnPropertyChanged(nameof(ModuleName)); } } }

        [Column("record_id")]
        public int RecordId { get => recordId; set { if (recordId != value) { recordId = value; OnPropertyChanged(nameof(RecordId)); } } }

        [Column("column_unique_key")]
        public string ColumnUniqueKey { get => columnUniqueKey; set { if (value == null) value = string.Empty; if (columnUniqueKey != value) { columnUniqueKey = value; OnPropertyChanged(nameof(ColumnUniqueKey)); } } }

        /// <summary>
        /// In the getter, value means the field; in the setter it is the incoming parameter, so
        /// this.value is needed to reach the field. Without it the setter would compare the
        /// parameter with itself and never store anything.
        /// </summary>
        [Column("value")]
        public string Value { get => value; set { if (this.value != value) { this.value = value; OnPropertyChanged(nameof(Value)); } } }

        [Column("last_modified")]
        public DateTime LastModified { get => lastModified; set { if (lastModified != value) { lastModified = value; OnPropertyChanged(nameof(LastModified)); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
