/*
 * Holds one employee's work-place rules from HR_ArbeitsortEinstellungen. These cover whether home
 * office is allowed and needs approval, fixed or flexible days, a weekly maximum, a week rhythm
 * with its start date, and whether deviations are allowed and need approval. Each setter skips
 * equal values and otherwise stores the value and raises PropertyChanged. A new object starts with
 * a one-week rhythm beginning on Monday of the current week and deviations allowed. Every other
 * flag starts false and the weekly maximum starts at zero. The class only stores these rules and
 * does not check them against each other, so fixed and flexible days can both be true.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Pro-Mitarbeiter Regeln fuer Homeoffice-Rhythmus, Woechentliches Limit und
    /// genehmigungspflichtige Abweichungen.
    /// </summary>
    [Table("HR_ArbeitsortEinstellungen")]
    public class HrArbeitsortEinstellung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private bool homeoffice_erlaubt;
        private int wochen_rhythmus = 1;
        /// <summary>
        /// Initialised per instance, so the start is the Monday of the week in which the object is
        /// constructed.
        /// </summary>
        private DateTime rhythmus_start = MontagDieserWoche();
        private bool feste_homeoffice_tage;
        private bool flexible_homeoffice_tage;
        private bool homeoffice_genehmigungspflichtig;
        /// <summary>
        /// Zero until set, and the setter stores any int unchanged, negatives included.
        /// </summary>
        private int max_homeoffice_tage_pro_woche;
        private bool abweichung_erlaubt = true;
        private bool abweichung_genehmigungspflichtig;
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;

        /// <summary>
        /// DayOfWeek numbers Sunday as 0 and Saturday as 6, and adding 6 then taking modulo 7
        /// shifts this to Monday 0 through Sunday 6. Wednesday gives (3 + 6) % 7 = 2, so two days
        /// are subtracted. Sunday gives (0 + 6) % 7 = 6, so the result is the Monday six days
        /// earlier, not the following one.
        /// </summary>
        private static DateTime MontagDieserWoche()
        {
            // DateTime.Today has no time part, so the returned Monday is at 00:00 local date.
            DateTime heute = DateTime.Today;
            int tagImWoche = ((int)heute.DayOfWeek + 6) % 7; // Montag = 0
            return heute.AddDays(-tagImWoche);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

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

        [Column("homeoffice_erlaubt")]
        public bool HomeofficeErlaubt
        {
            get => homeoffice_erlaubt;
            set
            {
                if (homeoffice_erlaubt == value) return;
                homeoffice_erlaubt = value;
                OnPropertyChanged();
            }
        }

        [Column("feste_homeoffice_tage")]
        public bool FesteHomeofficeTage
        {
            get => feste_homeoffice_tage;
            set
            {
                if (feste_homeoffice_tage == value) return;
                feste_homeoffice_tage = value;
                OnPropertyChanged();
            }
        }

        [Column("flexible_homeoffice_tage")]
        public bool FlexibleHomeofficeTage
        {
            get => flexible_homeoffice_tage;
            set
            {
                if (flexible_homeoffice_tage == value) return;
                flexible_homeoffice_tage = value;
                OnPropertyChanged();
            }
        }

        [Column("homeoffice_genehmigungspflichtig")]
        public bool HomeofficeGenehmigungspflichtig
        {
            get => homeoffice_genehmigungspflichtig;
            set
            {
                if (homeoffice_genehmigungspflichtig == value) return;
                homeoffice_genehmigungspflichtig = value;
                OnPropertyChanged();
            }
        }

        [Column("max_homeoffice_tage_pro_woche")]
        public int MaxHomeofficeTageProWoche
        {
            get => max_homeoffice_tage_pro_woche;
            set
            {
                if (max_homeoffice_tage_pro_woche == value) return;
                max_homeoffice_tage_pro_woche = value;
                OnPropertyChanged();
            }
        }

        [Column("abweichung_erlaubt")]
        public bool AbweichungErlaubt
        {
            get => abweichung_erlaubt;
            set
            {
                if (abweichung_erlaubt == value) return;
                abweichung_erlaubt = value;
                OnPropertyChanged();
            }
        }

        [Column("abweichung_genehmigungspflichtig")]
        public bool AbweichungGenehmigungspflichtig
        {
            get => abweichung_genehmigungspflichtig;
            set
            {
                if (abweichung_genehmigungspflichtig == value) return;
                abweichung_genehmigungspflichtig = value;
                OnPropertyChanged();
            }
        }

        [Column("wochen_rhythmus")]
        public int WochenRhythmus
        {
            get => wochen_rhythmus;
            set
            {
                // Values below 1 are clamped to 1 before the comparison, so 0 and -3 both store 1.
                // Setting either while the rhythm is already 1 raises no event.
                int normalisiert = value < 1 ? 1 : value;
                if (wochen_rhythmus == normalisiert) return;
                wochen_rhythmus = normalisiert;
                OnPropertyChanged();
            }
        }

        [Column("rhythmus_start")]
        public DateTime RhythmusStart
        {
            get => rhythmus_start;
            set
            {
                // Stored as given: unlike the default, an assigned start is not moved to a Monday
                // or stripped of its time.
                if (rhythmus_start == value) return;
                rhythmus_start = value;
                OnPropertyChanged();
            }
        }

        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstellt_am;
            set
            {
                if (erstellt_am == value) return;
                erstellt_am = value;
                OnPropertyChanged();
            }
        }

        [Column("geaendert_am")]
        public DateTime GeaendertAm
        {
            get => geaendert_am;
            set
            {
                if (geaendert_am == value) return;
                geaendert_am = value;
                OnPropertyChanged();
            }
        }
    }
}
