/*
 * Represents one business-trip or field-service assignment from hr_aussendienst. It records an
 * employee, a start and end date-time, a status, customer or project, place, description,
 * distance, travel minutes, optional expenses, and approval or rejection data. Column properties
 * skip equal values and otherwise store the value and raise PropertyChanged. Three JsonIgnore
 * properties derive display text from stored values: a period string, a travel time in hours and
 * minutes, and a hex colour per status. Changes to their inputs raise no events for these three,
 * so a bound view refreshes them only when it rereads them. MitarbeiterName is a plain property
 * that is not serialized and raises no change event.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Geschäftsreise / Außendienst Einsatz.
    /// </summary>
    [Table("hr_aussendienst")]
    public class HrAussendienst : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private DateTime von_datum;
        private DateTime bis_datum;
        private AussendienstStatus status;

        /// <summary>
        /// These string fields have no default, so they stay null until set.
        /// </summary>
        private string kunde_projekt;
        private string einsatzort;
        private string beschreibung;
        /// <summary>
        /// Compared with exact double equality, so only an identical value skips the event.
        /// </summary>
        private double kilometer;
        private int reisezeit_minuten;
        /// <summary>
        /// Nullable. Lifted decimal equality treats two nulls as equal, so clearing an already
        /// empty value raises nothing.
        /// </summary>
        private decimal? spesen;
        private Guid? genehmigt_von;
        private DateTime? genehmigt_am;
        private string ablehnungsgrund;
        /// <summary>
        /// Local time at construction. No setter here updates GeaendertAm when other fields change.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;
        [JsonIgnore]
        public string MitarbeiterName { get; set; } = "";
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

        [Column("von_datum")]
        public DateTime VonDatum
        {
            get => von_datum;
            set
            {
                if (von_datum == value) return;
                von_datum = value;
                OnPropertyChanged();
            }
        }

        [Column("bis_datum")]
        public DateTime BisDatum
        {
            get => bis_datum;
            set
            {
                if (bis_datum == value) return;
                bis_datum = value;
                OnPropertyChanged();
            }
        }

        [Column("status")]
        public AussendienstStatus Status
        {
            get => status;
            set
            {
                if (status == value) return;
                status = value;
                OnPropertyChanged();
            }
        }

        [Column("kunde_projekt")]
        public string KundeProjekt
        {
            get => kunde_projekt;
            set
            {
                if (kunde_projekt == value) return;
                kunde_projekt = value;
                OnPropertyChanged();
            }
        }

        [Column("einsatzort")]
        public string Einsatzort
        {
            get => einsatzort;
            set
            {
                if (einsatzort == value) return;
                einsatzort = value;
                OnPropertyChanged();
            }
        }

        [Column("beschreibung")]
        public string Beschreibung
        {
            get => beschreibung;
            set
            {
                if (beschreibung == value) return;
                beschreibung = value;
                OnPropertyChanged();
            }
        }

        [Column("kilometer")]
        public double Kilometer
        {
            get => kilometer;
            set
            {
                if (kilometer == value) return;
                kilometer = value;
                OnPropertyChanged();
            }
        }

        [Column("reisezeit_minuten")]
        public int ReisezeitMinuten
        {
            get => reisezeit_minuten;
            set
            {
                if (reisezeit_minuten == value) return;
                reisezeit_minuten = value;
                OnPropertyChanged();
            }
        }

        [Column("spesen")]
        public decimal? Spesen
        {
            get => spesen;
            set
            {
                if (spesen == value) return;
                spesen = value;
                OnPropertyChanged();
            }
        }

        [Column("genehmigt_von")]
        public Guid? GenehmigtVon
        {
            get => genehmigt_von;
            set
            {
                if (genehmigt_von == value) return;
                genehmigt_von = value;
                OnPropertyChanged();
            }
        }

        [Column("genehmigt_am")]
        public DateTime? GenehmigtAm
        {
            get => genehmigt_am;
            set
            {
                if (genehmigt_am == value) return;
                genehmigt_am = value;
                OnPropertyChanged();
            }
        }

        [Column("ablehnungsgrund")]
        public string Ablehnungsgrund
        {
            get => ablehnungsgrund;
            set
            {
                if (ablehnungsgrund == value) return;
                ablehnungsgrund = value;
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

        // Computed properties

        [JsonIgnore]
        public string ZeitraumFormatiert
        {
            get
            {
                // Only the calendar dates are compared. A trip that starts and ends on the same
                // day shows the date once, followed by start and end times such as 08:00–17:30. A
                // trip over several days shows full date and time on both sides, joined by a
                // spaced dash. The current culture may replace ':' with its own time separator.
                if (VonDatum.Date == BisDatum.Date)
                {
                    return $"{VonDatum:dd.MM.yyyy} {VonDatum:HH:mm}–{BisDatum:HH:mm}";
                }
                return $"{VonDatum:dd.MM.yyyy HH:mm} – {BisDatum:dd.MM.yyyy HH:mm}";
            }
        }

        [JsonIgnore]
        public string ReisezeitFormatiert
        {
            get
            {
                // The cast uses TotalHours instead of Hours, so the hour part can exceed 23. For
                // example, 135 minutes gives 02:15 and 1500 minutes gives 25:00.
                var ts = TimeSpan.FromMinutes(ReisezeitMinuten);
                return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}";
            }
        }

        [JsonIgnore]
        public string StatusFarbe
        {
            get
            {
                // Each listed status maps to a fixed hex colour string. Any value not listed, such
                // as an integer cast to the enum, falls back to the last entry.
                return Status switch
                {
                    AussendienstStatus.Geplant => "#3B82F6",
                    AussendienstStatus.Unterwegs => "#F59E0B",
                    AussendienstStatus.Abgeschlossen => "#10B981",
                    AussendienstStatus.Storniert => "#6B7280",
                    AussendienstStatus.Abgelehnt => "#EF4444",
                    _ => "#64748B",
                };
            }
        }
    }
}
