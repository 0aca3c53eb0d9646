/*
 * Represents one row of HR_ArbeitsortAbweichungen: a planned and an actual work place for one
 * employee on one date, with a reason, an approval status, approver data and timestamps. Each
 * place is an Arbeitsort value paired with a free-text label that only has meaning for
 * Arbeitsort.Other. Changing a place to any other value clears its label through the label's own
 * setter. Both place setters also announce their read-only Ist...SonstigerArbeitsort flag. The
 * label, Grund and Notiz setters turn null into an empty string. All setters skip the event when
 * the incoming value equals the stored field.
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
    /// Eine Abweichung vom regulaeren Arbeitsort an einem Datum.
    /// </summary>
    [Table("HR_ArbeitsortAbweichungen")]
    public class HrArbeitsortAbweichung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private DateTime datum;
        /// <summary>
        /// Left at the enum's zero value, unlike the actual place, which starts at HomeOffice.
        /// </summary>
        private Arbeitsort geplanter_arbeitsort;
        private string geplanter_arbeitsort_bezeichnung = "";
        private Arbeitsort tatsaechlicher_arbeitsort = Arbeitsort.HomeOffice;
        private string tatsaechlicher_arbeitsort_bezeichnung = "";
        private string grund = "";
        private ArbeitsortGenehmigung genehmigungsstatus;
        private int? genehmigt_von_mitarbeiter_id;
        private DateTime? genehmigt_am;
        private string notiz = "";
        /// <summary>
        /// Both timestamps default to the local time at construction. No setter in this class
        /// updates GeaendertAm when other properties change.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;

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

        [Column("datum")]
        public DateTime Datum
        {
            get => datum;
            set
            {
                if (datum == value) return;
                datum = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Geplanter Arbeitsort. <see cref="Arbeitsort.Other"/> erlaubt zusaetzlich eine freie
        /// Bezeichnung über <see cref="GeplanterArbeitsortBezeichnung"/>.
        /// </summary>
        [Column("geplanter_arbeitsort")]
        public Arbeitsort GeplanterArbeitsort
        {
            get => geplanter_arbeitsort;
            set
            {
                if (geplanter_arbeitsort == value) return;
                geplanter_arbeitsort = value;
                // Clearing goes through the label property, so the label's change event fires
                // before this property's event. Switching back to Other later keeps whatever label
                // is stored at that moment.
                if (value != Arbeitsort.Other)
                    GeplanterArbeitsortBezeichnung = "";
                OnPropertyChanged();
                // The computed flag has no setter, so this extra notification is the only way
                // bindings learn that it changed.
                OnPropertyChanged(nameof(IstGeplanterSonstigerArbeitsort));
            }
        }

        /// <summary>Freier Ort-Name. Nur gefüllt bei Other.</summary>
        [Column("geplanter_arbeitsort_bezeichnung")]
        public string GeplanterArbeitsortBezeichnung
        {
            get => geplanter_arbeitsort_bezeichnung;
            set
            {
                // Null is normalised before the comparison, so assigning null to an already empty
                // label raises nothing. The setter itself does not check whether the place is
                // Other.
                string wert = value ?? "";
                if (geplanter_arbeitsort_bezeichnung == wert) return;
                geplanter_arbeitsort_bezeichnung = wert;
                OnPropertyChanged();
            }
        }

        /// <summary>Wahr wenn der geplante Ort der "Sonstige Arbeitsort" ist.</summary>
        [JsonIgnore]
        public bool IstGeplanterSonstigerArbeitsort => GeplanterArbeitsort == Arbeitsort.Other;

        /// <summary>
        /// Tatsaechlicher Arbeitsort. <see cref="Arbeitsort.Other"/> erlaubt zusaetzlich eine freie
        /// Bezeichnung über <see cref="TatsaechlicherArbeitsortBezeichnung"/>.
        /// </summary>
        [Column("tatsaechlicher_arbeitsort")]
        public Arbeitsort TatsaechlicherArbeitsort
        {
            get => tatsaechlicher_arbeitsort;
            set
            {
                if (tatsaechlicher_arbeitsort == value) return;
                tatsaechlicher_arbeitsort = value;
                // Same rule as the planned place: any value but Other empties the actual label
                // before the events are raised.
                if (value != Arbeitsort.Other)
                    TatsaechlicherArbeitsortBezeichnung = "";
                OnPropertyChanged();
                OnPropertyChanged(nameof(IstTatsaechlicherSonstigerArbeitsort));
            }
        }

        /// <summary>Freier Ort-Name bei Other.</summary>
        [Column("tatsaechlicher_arbeitsort_bezeichnung")]
        public string TatsaechlicherArbeitsortBezeichnung
        {
            get => tatsaechlicher_arbeitsort_bezeichnung;
            set
            {
                string wert = value ?? "";
                if (tatsaechlicher_arbeitsort_bezeichnung == wert) return;
                tatsaechlicher_arbeitsort_bezeichnung = wert;
                OnPropertyChanged();
            }
        }

        /// <summary>Wahr wenn der tatsaechliche Ort der "Sonstige Arbeitsort" ist.</summary>
        [JsonIgnore]
        public bool IstTatsaechlicherSonstigerArbeitsort => TatsaechlicherArbeitsort == Arbeitsort.Other;

        [Column("grund")]
        public string Grund
        {
            get => grund;
            set
            {
                if (grund == value) return;
                // The equality check runs before null is turned into an empty string. Assigning
                // null when the field is already empty therefore still stores the empty string and
                // raises the event.
                grund = value ?? "";
                OnPropertyChanged();
            }
        }

        [Column("genehmigungsstatus")]
        public ArbeitsortGenehmigung Genehmigungsstatus
        {
            get => genehmigungsstatus;
            set
            {
                if (genehmigungsstatus == value) return;
                genehmigungsstatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Equality on int? treats two nulls as equal, so clearing an already empty approver raises
        /// nothing. The same holds for GenehmigtAm.
        /// </summary>
        [Column("genehmigt_von_mitarbeiter_id")]
        public int? GenehmigtVonMitarbeiterId
        {
            get => genehmigt_von_mitarbeiter_id;
            set
            {
                if (genehmigt_von_mitarbeiter_id == value) return;
                genehmigt_von_mitarbeiter_id = value;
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

        [Column("notiz")]
        public string Notiz
        {
            get => notiz;
            set
            {
                if (notiz == value) return;
                // Same order as Grund: null becomes an empty string only after the equality check.
                notiz = value ?? "";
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
