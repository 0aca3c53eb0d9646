/*
 * Two Supabase Postgrest table models, one for a company's bank accounts and one for bank
 * statement reconciliations, both raising PropertyChanged so a UI can bind to them. Properties
 * marked Column map to table columns, while JsonIgnore properties are derived or UI-only values.
 * FirmaBankverbindung turns null strings into empty strings and raises events only on a real
 * change, also announcing the computed properties that depend on the changed field.
 * BankAbstimmungModel raises on every assignment and stores its status as an enum behind a string
 * column, so StatusText and Status share one backing field.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("FirmaBankverbindungen")]
    public class FirmaBankverbindung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(); } }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set { if (firmaId != value) { firmaId = value; OnPropertyChanged(); } }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set { if (userId != value) { userId = value; OnPropertyChanged(); } }
        }

        private string kontoinhaber = string.Empty;
        [Column("kontoinhaber")]
        public string Kontoinhaber
        {
            get => kontoinhaber;
            // A null assignment is stored as an empty string, so the getter never returns null.
            // Because the comparison runs after this step, assigning null to an already empty
            // field raises no event.
            set { var nv = value ?? string.Empty; if (kontoinhaber != nv) { kontoinhaber = nv; OnPropertyChanged(); } }
        }

        private string iban = string.Empty;
        [Column("iban")]
        public string IBAN
        {
            get => iban;
            // IbanMaskiert is built from IBAN, so it is announced as well. Initialen does not read
            // IBAN and is not announced.
            set { var nv = value ?? string.Empty; if (iban != nv) { iban = nv; OnPropertyChanged(); OnPropertyChanged(nameof(IbanMaskiert)); } }
        }

        private string bic = string.Empty;
        [Column("bic")]
        public string BIC
        {
            get => bic;
            set { var nv = value ?? string.Empty; if (bic != nv) { bic = nv; OnPropertyChanged(); } }
        }

        private string bank = string.Empty;
        [Column("bank")]
        public string Bank
        {
            get => bank;
            set
            {
                var nv = value ?? string.Empty;
                if (bank != nv)
                {
                    bank = nv;
                    OnPropertyChanged();
                    // Bank is read by both Initialen and IbanMaskiert, so both are announced
                    // again.
                    OnPropertyChanged(nameof(Initialen));
                    OnPropertyChanged(nameof(IbanMaskiert));
                }
            }
        }

        private string blz = string.Empty;
        [Column("blz")]
        public string BLZ
        {
            get => blz;
            set { var nv = value ?? string.Empty; if (blz != nv) { blz = nv; OnPropertyChanged(); } }
        }

        private string bezeichnung = string.Empty;
        [Column("bezeichnung")]
        public string Bezeichnung
        {
            get => bezeichnung;
            // Initialen falls back to Bezeichnung when Bank is blank, so a change here is
            // announced for it too.
            set { var nv = value ?? string.Empty; if (bezeichnung != nv) { bezeichnung = nv; OnPropertyChanged(); OnPropertyChanged(nameof(Initialen)); } }
        }

        private bool istStandard;
        [Column("ist_standard")]
        public bool IstStandard
        {
            get => istStandard;
            set { if (istStandard != value) { istStandard = value; OnPropertyChanged(); } }
        }

        private int sortNr;
        [Column("sort_nr")]
        public int SortNr
        {
            get => sortNr;
            set { if (sortNr != value) { sortNr = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Starts as the local time at construction. A value loaded from the table replaces it.
        /// </summary>
        private DateTime createdAt = DateTime.Now;
        [Column("created_at")]
        public DateTime CreatedAt
        {
            get => createdAt;
            set { if (createdAt != value) { createdAt = value; OnPropertyChanged(); } }
        }

        // -------------------------------------------------
        // Computed / UI Properties
        // -------------------------------------------------
        [JsonIgnore]
        public string DisplayName =>
            string.IsNullOrWhiteSpace(Bezeichnung)
                ? $"{Bank} ({IBAN})"
                : $"{Bezeichnung} – {Bank} ({IBAN})";

        /// <summary>
        /// Takes the first letter of at most two space-separated words, upper-cased. Bank is used
        /// unless it is blank, in which case Bezeichnung is used. For example, "Deutsche Kreditbank
        /// AG" gives "DK", "sparkasse" gives "S", and a name with no words gives "?".
        /// </summary>
        [JsonIgnore]
        public string Initialen
        {
            get
            {
                var name = string.IsNullOrWhiteSpace(Bank) ? Bezeichnung : Bank;
                var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return "?";
                // w[0] cannot fail here, because RemoveEmptyEntries has already dropped empty
                // pieces.
                return string.Concat(parts.Take(2).Select(w => char.ToUpperInvariant(w[0])));
            }
        }

        [JsonIgnore]
        public string IbanMaskiert
        {
            get
            {
                // Spaces are removed before masking, so "DE89 3704 0044 0532 0130 00" and the same
                // IBAN without spaces both give "DE89 •••• 3000". When fewer than 8 characters
                // remain, the IBAN is shown unmasked as entered. If Bank is not blank, " · " and
                // the bank name are appended.
                var raw = IBAN.Replace(" ", string.Empty);
                var masked = raw.Length < 8
                    ? IBAN
                    : raw[..4] + " •••• " + raw[^4..];
                return string.IsNullOrWhiteSpace(Bank) ? masked : $"{masked} · {Bank}";
            }
        }

        /// <summary>
        /// Holds the expanded state of the UI only. It has no Column attribute and JsonIgnore keeps
        /// it out of JSON.
        /// </summary>
        private bool istAufgeklappt;
        [JsonIgnore]
        public bool IstAufgeklappt
        {
            get => istAufgeklappt;
            set { if (istAufgeklappt != value) { istAufgeklappt = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument. Dependent properties are passed explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Bankauszug-Abstimmung.
    /// </summary>
    [Table("bank_abstimmungen")]
    public class BankAbstimmungModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            // Unlike FirmaBankverbindung, these setters raise PropertyChanged on every assignment,
            // even when the value does not change.
            set { id = value; OnPropertyChanged(); }
        }

        private string kontoname = string.Empty;
        [Column("kontoname")]
        public string Kontoname
        {
            get => kontoname;
            set { kontoname = value; OnPropertyChanged(); }
        }

        private string iban = string.Empty;
        [Column("iban")]
        public string Iban
        {
            get => iban;
            set { iban = value; OnPropertyChanged(); }
        }

        private DateTime importDatum;
        [Column("import_datum")]
        public DateTime ImportDatum
        {
            get => importDatum;
            set { importDatum = value; OnPropertyChanged(); }
        }

        private DateTime von;
        [Column("von")]
        public DateTime Von
        {
            get => von;
            set { von = value; OnPropertyChanged(); }
        }

        private DateTime bis;
        [Column("bis")]
        public DateTime Bis
        {
            get => bis;
            set { bis = value; OnPropertyChanged(); }
        }

        private decimal anfangssaldo;
        [Column("anfangssaldo")]
        public decimal Anfangssaldo
        {
            get => anfangssaldo;
            set { anfangssaldo = value; OnPropertyChanged(); }
        }

        private decimal endsaldo;
        [Column("endsaldo")]
        public decimal Endsaldo
        {
            get => endsaldo;
            set { endsaldo = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// This enum field is the only stored status. The column reads and writes it through
        /// StatusText, and Status exposes it typed.
        /// </summary>
        private BankAbstimmungStatus status;
        [Column("status")]
        public string StatusText
        {
            get => status.ToString();
            set
            {
                // Text that does not parse as a member name, including null, falls back to the
                // enum's default value. The string written back can therefore differ from what was
                // read.
                status = Enum.TryParse<BankAbstimmungStatus>(value, out var s)
                    ? s
                    : default;
                OnPropertyChanged();
                // Status reads the same field, so it is announced along with StatusText.
                OnPropertyChanged(nameof(Status));
            }
        }

        [JsonIgnore]
        public BankAbstimmungStatus Status
        {
            get => status;
            // Mirrors the StatusText setter, so a binding on either property sees the change.
            set { status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusText)); }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set { firmaId = value; OnPropertyChanged(); }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set { userId = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Anzeigetext mit Kontoname und Zeitraum
        /// </summary>
        [JsonIgnore]
        public string Bezeichnung => $"{Kontoname} | {Von:dd.MM.yyyy} – {Bis:dd.MM.yyyy}";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Works the same way as in FirmaBankverbindung: the caller's property name is filled in
        /// automatically.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
