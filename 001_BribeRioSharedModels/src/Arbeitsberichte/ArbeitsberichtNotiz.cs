/*
 * Maps one row of arbeitsbericht_notizen to a Supabase Postgrest model that also raises
 * PropertyChanged for data binding. Each mapped property keeps its value in a private field and
 * writes through Set, which only stores and notifies when the new value differs. Text and
 * ErstellerNameSnapshot turn null into an empty string, so they never return null.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using TableAttribute = Supabase.Postgrest.Attributes.TableAttribute;
using ColumnAttribute = Supabase.Postgrest.Attributes.ColumnAttribute;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Arbeitsberichte
{
    // Notiz eines Arbeitsberichts (Tabelle arbeitsbericht_notizen).
    // Bereich ist die nicht gemappte Enum-Sicht auf BereichWert; eine Änderung von
    // BereichWert meldet zusätzlich PropertyChanged "Bereich".
    [Table("arbeitsbericht_notizen")]
    public class ArbeitsberichtNotiz : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Uses the default equality comparer and returns true only when the value actually
        /// changed. This lets the BereichWert setter add its extra notification only on a real
        /// change; assigning the same value raises no event.
        /// </summary>
        private bool Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private int _id;
        /// <summary>
        /// The false argument keeps id out of inserts, so the database assigns the key for new
        /// notes.
        /// </summary>
        [PrimaryKey("id", false)] public int Id { get => _id; set => Set(ref _id, value, nameof(Id)); }
        private int _firmaId;
        [Column("firma_id")] public int FirmaId { get => _firmaId; set => Set(ref _firmaId, value, nameof(FirmaId)); }
        private int _arbeitsberichtId;
        [Column("arbeitsbericht_id")] public int ArbeitsberichtId { get => _arbeitsberichtId; set => Set(ref _arbeitsberichtId, value, nameof(ArbeitsberichtId)); }
        private int _bereichWert;
        [Column("bereich")] public int BereichWert { get => _bereichWert; set { if (Set(ref _bereichWert, value, nameof(BereichWert))) OnPropertyChanged(nameof(Bereich)); } }
        /// <summary>
        /// The cast is unchecked, so a stored number without a matching enum member still yields an
        /// ArbeitsberichtBereich value instead of throwing. Setting Bereich goes through
        /// BereichWert and raises both notifications.
        /// </summary>
        [NotMapped, JsonIgnore] public ArbeitsberichtBereich Bereich { get => (ArbeitsberichtBereich)BereichWert; set => BereichWert = (int)value; }
        private string _text = "";
        /// <summary>
        /// Assigning null when Text is already empty counts as no change and raises no event.
        /// </summary>
        [Column("text")] public string Text { get => _text; set => Set(ref _text, value ?? "", nameof(Text)); }
        private int? _erstellerId;
        [Column("ersteller_id")] public int? ErstellerId { get => _erstellerId; set => Set(ref _erstellerId, value, nameof(ErstellerId)); }
        private string _erstellerNameSnapshot = "";
        [Column("ersteller_name_snapshot")] public string ErstellerNameSnapshot { get => _erstellerNameSnapshot; set => Set(ref _erstellerNameSnapshot, value ?? "", nameof(ErstellerNameSnapshot)); }
        /// <summary>
        /// A new note starts with its creation time in UTC until a loaded or explicit value
        /// replaces it.
        /// </summary>
        private DateTime _erstelltAmUtc = DateTime.UtcNow;
        [Column("erstellt_am_utc")] public DateTime ErstelltAmUtc { get => _erstelltAmUtc; set => Set(ref _erstelltAmUtc, value, nameof(ErstelltAmUtc)); }
    }
}
