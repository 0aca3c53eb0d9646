/*
 * Holds one row of the HR_AenderungsProtokoll table through the Supabase Postgrest model mapping,
 * with one property per column. Each setter compares the new value with its backing field and
 * returns early when they are equal. Otherwise it stores the value and raises PropertyChanged with
 * the property's own name, so bound views refresh only on real changes. Tabelle and Feld start as
 * empty strings, while AlterWert, NeuerWert and Grund start as null. GeaendertAm starts at the
 * local time when the object is created.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    [Table("HR_AenderungsProtokoll")]
    public class HrAenderungsProtokoll : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private string tabelle = "";
        private int datensatz_id;
        private string feld = "";
        private string alter_wert;
        private string neuer_wert;
        private Guid geaendert_von;
        private DateTime geaendert_am = DateTime.Now;
        private string grund;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so each setter can call
        /// this without arguments. When nothing is subscribed, the null-conditional invoke does
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The false flag keeps the id out of insert payloads, so the database is left to assign it
        /// when the row is inserted.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                if (id == value) return;
                id = value;
                OnPropertyChanged();
            }
        }

        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set
            {
                if (firma_id == value) return;
                firma_id = value;
                OnPropertyChanged();
            }
        }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId
        {
            get => mitarbeiter_id;
            set
            {
                if (mitarbeiter_id == value) return;
                mitarbeiter_id = value;
                OnPropertyChanged();
            }
        }

        [Column("tabelle")]
        public string Tabelle
        {
            get => tabelle;
            set
            {
                // Strings are compared by value, so assigning an equal string raises no event.
                // Assigning null over the initial empty string counts as a change and is stored as
                // null.
                if (tabelle == value) return;
                tabelle = value;
                OnPropertyChanged();
            }
        }

        [Column("datensatz_id")]
        public int DatensatzId
        {
            get => datensatz_id;
            set
            {
                if (datensatz_id == value) return;
                datensatz_id = value;
                OnPropertyChanged();
            }
        }

        [Column("feld")]
        public string Feld
        {
            get => feld;
            set
            {
                if (feld == value) return;
                feld = value;
                OnPropertyChanged();
            }
        }

        [Column("alter_wert")]
        public string AlterWert
        {
            get => alter_wert;
            set
            {
                if (alter_wert == value) return;
                alter_wert = value;
                OnPropertyChanged();
            }
        }

        [Column("neuer_wert")]
        public string NeuerWert
        {
            get => neuer_wert;
            set
            {
                if (neuer_wert == value) return;
                neuer_wert = value;
                OnPropertyChanged();
            }
        }

        [Column("geaendert_von")]
        public Guid GeaendertVon
        {
            get => geaendert_von;
            set
            {
                if (geaendert_von == value) return;
                geaendert_von = value;
                OnPropertyChanged();
            }
        }

        [Column("geaendert_am")]
        public DateTime GeaendertAm
        {
            get => geaendert_am;
            set
            {
                // DateTime equality compares ticks only, not Kind, so a UTC value and a local
                // value with the same ticks count as equal and raise nothing.
                if (geaendert_am == value) return;
                geaendert_am = value;
                OnPropertyChanged();
            }
        }

        [Column("grund")]
        public string Grund
        {
            get => grund;
            set
            {
                if (grund == value) return;
                grund = value;
                OnPropertyChanged();
            }
        }
    }
}
