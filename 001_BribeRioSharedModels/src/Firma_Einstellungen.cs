/*
 * Defines the settings row stored per company in the Firma_Einstellungen table, plus a small HTML
 * signature holder and a bindable label item. Each property setter in Firma_EinstellungenModel
 * compares the new value with the old one and raises PropertyChanged only when they differ. Most
 * object-valued columns replace null with a fresh default instance, both on read and on write, so
 * bindings never receive null for them. EbayVorlage1Model, EbayVorlage3Model and FirmaSignatur
 * have no such default and may be null. The daily import quota properties and the limiter
 * collection are marked JsonIgnore, so they stay out of the serialized row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Newtonsoft.Json;
using BribeRio.SharedModels.Ebay.Vorlagen;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Signaturen (HTML) je Vorlagenart. Wird als Spalte <c>FirmaSignatur</c> als JSON gespeichert.
    /// </summary>
    public class FirmaSignaturEinstellungen
    {
        /// <summary>
        /// None of the four HTML strings has a default, so each may be null when its part was never
        /// stored in the JSON column.
        /// </summary>
        public string StandardHtml { get; set; }
        public string RechnungsversandHtml { get; set; }
        public string AngebotHtml { get; set; }
        public string SupportHtml { get; set; }
    }

    [Table("Firma_Einstellungen")]
    public class Firma_EinstellungenModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        /// <summary>
        /// Both timestamps are set to the construction time in UTC, so a new instance carries a
        /// plausible value until loaded or assigned data replaces it.
        /// </summary>
        private DateTime created_At = DateTime.UtcNow;
        private DateTime updated_At = DateTime.UtcNow;
        private string created_by;
        private string updated_by;
        private ObservableCollection<LogoItemModel> logos = new ObservableCollection<LogoItemModel>();
        private RechnungConfig rechnungConfig = new RechnungConfig();
        private EmailConfig emailConfig = new EmailConfig();
        private FreigabeWorkflowConfig freigabeWorkflowConfig = new FreigabeWorkflowConfig();
        private StartseitenBlockVorgabe startseiteBlockVorgabe = new StartseitenBlockVorgabe();
        private EbayVorlage1Model ebayVorlage1Model;
        private EbayVorlage2Model ebayVorlage2Model;
        private EbayVorlage3Model ebayVorlage3Model;
        private FirmaSignaturEinstellungen firmaSignatur;
        private AppConfig appConfig = new AppConfig();
        /// <summary>
        /// Because these four counters are JsonIgnore, data loaded through Newtonsoft.Json never
        /// fills them, and every instance starts with these defaults until a caller sets them.
        /// </summary>
        private int maxImportBestellungenPerDay = 1000; // Default value
        private int maxImportProduktePerDay = 100; // Default value
        private int usedImportProduktePerDay = 0; // Default value
        private int usedImportBestellungenPerDay = 0; // Default value
        private ObservableCollection<eBayLimiter> ebayImportLimiterModels = new ObservableCollection<eBayLimiter>();

        /// <summary>
        /// The false argument marks the key as one the database generates, so it is not sent on
        /// insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set
            {
                if (firma_id != value)
                {
                    firma_id = value;
                    OnPropertyChanged(nameof(Firma_Id));
                }
            }
        }

        /// <summary>
        /// DateTime equality compares ticks only, not Kind, so a local and a UTC value with the
        /// same ticks count as unchanged and raise no event.
        /// </summary>
        [Column("created_at")]
        public DateTime Created_At
        {
            get => created_At;
            set
            {
                if (created_At != value)
                {
                    created_At = value;
                    OnPropertyChanged(nameof(Created_At));
                }
            }
        }

        [Column("updated_at")]
        public DateTime Updated_At
        {
            get => updated_At;
            set
            {
                if (updated_At != value)
                {
                    updated_At = value;
                    OnPropertyChanged(nameof(Updated_At));
                }
            }
        }

        [Column("created_by")]
        public string Created_By
        {
            get => created_by;
            set
            {
                if (created_by != value)
                {
                    created_by = value;
                    OnPropertyChanged(nameof(Created_By));
                }
            }
        }

        [Column("updated_by")]
        public string Updated_By
        {
            get => updated_by;
            set
            {
                if (updated_by != value)
                {
                    updated_by = value;
                    OnPropertyChanged(nameof(Updated_By));
                }
            }
        }

        /// <summary>
        /// The check compares references, so assigning a different collection with identical items
        /// still raises PropertyChanged. Assigning null stores a new empty collection instead of
        /// null.
        /// </summary>
        [Column("Logos")]
        public ObservableCollection<LogoItemModel> Logos
        {
            get => logos ??= new ObservableCollection<LogoItemModel>();
            set
            {
                if (logos != value)
                {
                    logos = value ?? new ObservableCollection<LogoItemModel>();
                    OnPropertyChanged(nameof(Logos));
                }
            }
        }

        [Column("RechnungConfig")]
        public RechnungConfig RechnungConfig
        {
            get => rechnungConfig ??= new RechnungConfig();
            set
            {
                // Equals(object, object) is true for the same reference or both null; otherwise it
                // defers to RechnungConfig's own Equals. This pattern repeats in the following
                // setters.
                if (!Equals(rechnungConfig, value))
                {
                    rechnungConfig = value ?? new RechnungConfig();
                    OnPropertyChanged(nameof(RechnungConfig));
                }
            }
        }

        /// <summary>
        /// Unlike EbayVorlage2Model, this property and EbayVorlage3Model have no lazy default, so
        /// callers must handle null.
        /// </summary>
        [Column("EbayVorlage1")]
        public EbayVorlage1Model EbayVorlage1Model
        {
            get => ebayVorlage1Model;
            set
            {
                if (!Equals(ebayVorlage1Model, value))
                {
                    ebayVorlage1Model = value;
                    OnPropertyChanged(nameof(EbayVorlage1Model));
                }
            }
        }

        [Column("EbayVorlage2")]
        public EbayVorlage2Model EbayVorlage2Model
        {
            // Reading this property creates and stores an empty EbayVorlage2Model when none
            // exists, without raising PropertyChanged.
            get => ebayVorlage2Model ??= new EbayVorlage2Model();
            set
            {
                if (!Equals(ebayVorlage2Model, value))
                {
                    ebayVorlage2Model = value ?? new EbayVorlage2Model();
                    OnPropertyChanged(nameof(EbayVorlage2Model));
                }
            }
        }

        [Column("EbayVorlage3")]
        public EbayVorlage3Model EbayVorlage3Model
        {
            get => ebayVorlage3Model;
            set
            {
                if (!Equals(ebayVorlage3Model, value))
                {
                    ebayVorlage3Model = value;
                    OnPropertyChanged(nameof(EbayVorlage3Model));
                }
            }
        }

        [Column("EmailConfig")]
        public EmailConfig EmailConfig
        {
            get => emailConfig ??= new EmailConfig();
            set
            {
                if (!Equals(emailConfig, value))
                {
                    emailConfig = value ?? new EmailConfig();
                    OnPropertyChanged(nameof(EmailConfig));
                }
            }
        }

        [Column("FreigabeWorkflowConfig")]
        public FreigabeWorkflowConfig FreigabeWorkflowConfig
        {
            get => freigabeWorkflowConfig ??= new FreigabeWorkflowConfig();
            set
            {
                if (!Equals(freigabeWorkflowConfig, value))
                {
                    freigabeWorkflowConfig = value ?? new FreigabeWorkflowConfig();
                    OnPropertyChanged(nameof(FreigabeWorkflowConfig));
                }
            }
        }

        [Column("StartseiteBlockVorgabe")]
        public StartseitenBlockVorgabe StartseiteBlockVorgabe
        {
            get => startseiteBlockVorgabe ??= new StartseitenBlockVorgabe();
            set
            {
                if (!Equals(startseiteBlockVorgabe, value))
                {
                    startseiteBlockVorgabe = value ?? new StartseitenBlockVorgabe();
                    OnPropertyChanged(nameof(StartseiteBlockVorgabe));
                }
            }
        }

        /// <summary>
        /// FirmaSignatur has no default and stays null until one is assigned, so consumers must
        /// check before reading the HTML fields.
        /// </summary>
        [Column("FirmaSignatur")]
        public FirmaSignaturEinstellungen FirmaSignatur
        {
            get => firmaSignatur;
            set
            {
                if (!Equals(firmaSignatur, value))
                {
                    firmaSignatur = value;
                    OnPropertyChanged(nameof(FirmaSignatur));
                }
            }
        }

        [Column("AppConfig")]
        public AppConfig AppConfig
        {
            // Every read writes the current firma_id into the returned AppConfig. For example,
            // after Firma_Id is set to 7, the next read of AppConfig reports ZugehoerigeFirmaId 7.
            // The setter does not synchronise this value itself; the sync happens on the following
            // read. That sync raises no PropertyChanged on this model.
            get
            {
                var c = appConfig ??= new AppConfig();
                c.ZugehoerigeFirmaId = firma_id;
                return c;
            }
            set
            {
                if (!Equals(appConfig, value))
                {
                    appConfig = value ?? new AppConfig();
                    OnPropertyChanged(nameof(AppConfig));
                }
            }
        }

        /// <summary>
        /// The Max and Used pairs hold a daily limit and the amount already used. Nothing in this
        /// class enforces Used not exceeding Max; the values are only stored and announced.
        /// </summary>
        [JsonIgnore]
        public int MaxImportBestellungenPerDay
        {
            get => maxImportBestellungenPerDay;
            set
            {
                if (maxImportBestellungenPerDay != value)
                {
                    maxImportBestellungenPerDay = value;
                    OnPropertyChanged(nameof(MaxImportBestellungenPerDay));
                }
            }
        }

        [JsonIgnore]
        public int MaxImportProduktePerDay
        {
            get => maxImportProduktePerDay;
            set
            {
                if (maxImportProduktePerDay != value)
                {
                    maxImportProduktePerDay = value;
                    OnPropertyChanged(nameof(MaxImportProduktePerDay));
                }
            }
        }

        [JsonIgnore]
        public int UsedImportProduktePerDay
        {
            get => usedImportProduktePerDay;
            set
            {
                if (usedImportProduktePerDay != value)
                {
                    usedImportProduktePerDay = value;
                    OnPropertyChanged(nameof(UsedImportProduktePerDay));
                }
            }
        }

        [JsonIgnore]
        public int UsedImportBestellungenPerDay
        {
            get => usedImportBestellungenPerDay;
            set
            {
                if (usedImportBestellungenPerDay != value)
                {
                    usedImportBestellungenPerDay = value;
                    OnPropertyChanged(nameof(UsedImportBestellungenPerDay));
                }
            }
        }

        /// <summary>
        /// This setter has no equality check, so every assignment raises PropertyChanged, even
        /// assigning the same collection again.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<eBayLimiter> EbayImportLimiterModelCollection
        {
            get => ebayImportLimiterModels ??= new ObservableCollection<eBayLimiter>();
            set
            {
                ebayImportLimiterModels = value ?? new ObservableCollection<eBayLimiter>();
                OnPropertyChanged(nameof(EbayImportLimiterModelCollection));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The method takes the property name explicitly rather than through CallerMemberName, so
        /// each setter passes nameof of its own property.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds one configurable free-text field label for binding. Its setters raise PropertyChanged
    /// on every assignment, even when the value is unchanged.
    /// </summary>
    public class FreierTextLabelItem : INotifyPropertyChanged
    {
        private int _index;
        private string _label;
        /// <summary>
        /// Defaults apply to a fresh item: the colour is a hex colour string and the data type
        /// starts as "Freitext".
        /// </summary>
        private string _foregroundColor = "#374151";
        private string _datentyp = "Freitext";

        public int Index
        {
            get => _index;
            // DisplayName is derived from Index, so the Index setter also raises DisplayName.
            // Setting Index to 3 makes DisplayName "Feld 3".
            set { _index = value; OnPropertyChanged(nameof(Index)); OnPropertyChanged(nameof(DisplayName)); }
        }

        public string DisplayName => $"Feld {Index}";

        public string Label
        {
            get => _label;
            set { _label = value; OnPropertyChanged(nameof(Label)); }
        }

        public string ForegroundColor
        {
            get => _foregroundColor;
            set { _foregroundColor = value; OnPropertyChanged(nameof(ForegroundColor)); }
        }

        public string Datentyp
        {
            get => _datentyp;
            set { _datentyp = value; OnPropertyChanged(nameof(Datentyp)); }
        }

        /// <summary>
        /// Static so that every item exposes the same choice source, FreierTextDatentyp.All, for
        /// picking Datentyp.
        /// </summary>
        public static System.Collections.Generic.List<string> DatentypOptions => FreierTextDatentyp.All;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
