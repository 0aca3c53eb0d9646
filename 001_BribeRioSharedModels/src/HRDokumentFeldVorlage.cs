/*
 * Maps one row of HR_DokumentFeldVorlagen, a company-scoped template entry with a name, an expiry
 * flag, an optional employee binding, alternative entries, a sort position and a system flag.
 * Every persisted property uses the same setter pattern: compare with the backing field, assign,
 * then raise PropertyChanged with the property's own name. Bound views therefore refresh only on a
 * real change. IstFuerAlle is computed from MitarbeiterId and is marked JsonIgnore, so it is never
 * serialized as a column.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Vorlage für Pflicht-Kategorien im Mitarbeiter-Profil (DB: HR_DokumentFeldVorlagen).
    /// <para>
    /// Spaltenname bleibt <c>mitarbeiter_id</c> aus Legacy; Semantik: <b>0 oder null = für alle Mitarbeiter</b> (nur Vorlage, kein Zwangstyp in
    /// <c>HR_DokumentTypen</c>). <b>Gleich/&gt;0 = zusätzlich ein Dokumenttyp</b> mit diesem Namen und dieser Personenbindung.
    /// </para>
    /// </summary>
    [Table("HR_DokumentFeldVorlagen")]
    public class HrDokumentFeldVorlage : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        /// <summary>
        /// Name and AlternativeTypen start as empty strings, so a new instance does not read null
        /// from them unless null is assigned explicitly.
        /// </summary>
        private string name = "";
        private bool mit_ablauf;
        /// <summary>
        /// This field is nullable because the column may hold null; null and non-positive values
        /// both land in the same case of IstFuerAlle.
        /// </summary>
        private int? mitarbeiter_id;
        private string alternative_typen = "";
        private int sort_order;
        private bool ist_system;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Passing false keeps Id out of insert payloads, so the database assigns the key and an
        /// unsaved instance reads 0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id 
        { 
            get { return this.id; } 
            set 
            { 
                if (this.id != value)
                {
                    this.id = value; 
                    this.OnPropertyChanged("Id");
                }
            }
        }

        [Column("firma_id")] 
        public int Firma_Id 
        { 
            get { return this.firma_id; } 
            set 
            { 
                if (this.firma_id != value)
                {
                    this.firma_id = value; 
                    this.OnPropertyChanged("Firma_Id");
                }
            }
        }

        [Column("name")] 
        public string Name 
        { 
            get { return this.name; } 
            set 
            { 
                if (this.name != value)
                {
                    this.name = value; 
                    this.OnPropertyChanged("Name");
                }
            }
        }

        [Column("mit_ablauf")] 
        public bool MitAblauf 
        { 
            get { return this.mit_ablauf; } 
            set 
            { 
                if (this.mit_ablauf != value)
                {
                    this.mit_ablauf = value; 
                    this.OnPropertyChanged("MitAblauf");
                }
            }
        }

        /// <summary>
        /// Only MitarbeiterId is announced here. IstFuerAlle derives from it and raises no
        /// notification of its own: null, 0 or -2 give true, and 7 gives false.
        /// </summary>
        [Column("mitarbeiter_id")]
        public int? MitarbeiterId 
        { 
            get { return this.mitarbeiter_id; } 
            set 
            { 
                // This is a lifted nullable comparison. Null against null counts as unchanged,
                // while null against 0 counts as a change and raises the event, although
                // IstFuerAlle is true in both states.
                if (this.mitarbeiter_id != value)
                {
                    this.mitarbeiter_id = value; 
                    this.OnPropertyChanged("MitarbeiterId");
                }
            }
        }

        /// <summary>Mehrere äquivalente Vorlageneinträge für dasselbe Pflichtfeld (Upload-Zulässigkeit). Format: <c>idA,idB</c>.</summary>
        [Column("alternative_typen")]
        public string AlternativeTypen
        {
            get { return alternative_typen; }
            set
            {
                if (alternative_typen != value)
                {
                    alternative_typen = value;
                    OnPropertyChanged("AlternativeTypen");
                }
            }
        }

        /// <summary>
        /// SortOrder starts at 0, so new entries share position 0 until one is assigned.
        /// </summary>
        [Column("sort_order")] 
        public int SortOrder 
        { 
            get { return this.sort_order; } 
            set 
            { 
                if (this.sort_order != value)
                {
                    this.sort_order = value; 
                    this.OnPropertyChanged("SortOrder");
                }
            }
        }

        /// <summary>
        /// IstSystem is false on a newly built instance; only loading or an explicit assignment
        /// sets it.
        /// </summary>
        [Column("ist_system")] 
        public bool IstSystem 
        { 
            get { return this.ist_system; } 
            set 
            { 
                if (this.ist_system != value)
                {
                    this.ist_system = value; 
                    this.OnPropertyChanged("IstSystem");
                }
            }
        }

        /// <summary>NULL oder &lt;= 0 → Eintrag gilt für alle Mitarbeiter (kein Vorlagen-Zwangstyp).</summary>
        [JsonIgnore]
        public bool IstFuerAlle => !MitarbeiterId.HasValue || MitarbeiterId.Value <= 0;
    }
}
