/*
 * Four Postgrest table models for bank transactions, the bank account used for the payment QR
 * code, PayPal accounts, and links between PayPal invoices and their QR codes. Each class extends
 * BaseModel and maps its columns through Table, Column and PrimaryKey attributes. Every persisted
 * setter stores the value and then raises PropertyChanged with no equality check, so a bound view
 * is notified on each assignment, even when the value is the same. Members marked JsonIgnore are
 * left out of Newtonsoft serialization and are either display helpers or values computed from
 * other fields. All four rows carry FirmaId and UserId.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    // =========================================================================
    // BANK-TRANSAKTIONEN
    // Kontobewegungen zum Abgleich mit Belegen.
    // =========================================================================
    [Table("bank_transaktionen")]
    public class BankTransaktionModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        /// <summary>
        /// The false argument keeps the key out of inserts, so the database assigns the id and a
        /// new instance keeps 0 until a saved row is read back.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        private int abstimmungId;
        /// <summary>
        /// This is a non-nullable int, so a transaction without a value here holds 0 rather than
        /// null.
        /// </summary>
        [Column("abstimmung_id")]
        public int AbstimmungId
        {
            get => abstimmungId;
            set
            {
                abstimmungId = value;
                OnPropertyChanged(nameof(AbstimmungId));
            }
        }

        private DateTime datum;
        [Column("datum")]
        public DateTime Datum
        {
            get => datum;
            set
            {
                datum = value;
                OnPropertyChanged(nameof(Datum));
            }
        }

        private decimal betrag;
        /// <summary>
        /// The sign of Betrag decides IstEingang. For example, -12.50 is outgoing, and both 0 and
        /// 12.50 count as incoming.
        /// </summary>
        [Column("betrag")]
        public decimal Betrag
        {
            get => betrag;
            set
            {
                betrag = value;
                OnPropertyChanged(nameof(Betrag));
            }
        }

        /// <summary>
        /// The string fields start as empty, but the setter stores whatever it is given, including
        /// null. Only AbgeglichenBelegNr maps null back to empty.
        /// </summary>
        private string verwendungszweck = string.Empty;
        [Column("verwendungszweck")]
        public string Verwendungszweck
        {
            get => verwendungszweck;
            set
            {
                verwendungszweck = value;
                OnPropertyChanged(nameof(Verwendungszweck));
            }
        }

        private string auftraggeber = string.Empty;
        [Column("auftraggeber")]
        public string Auftraggeber
        {
            get => auftraggeber;
            set
            {
                auftraggeber = value;
                OnPropertyChanged(nameof(Auftraggeber));
            }
        }

        private string iban = string.Empty;
        [Column("iban")]
        public string Iban
        {
            get => iban;
            set
            {
                iban = value;
                OnPropertyChanged(nameof(Iban));
            }
        }

        private int? abgeglichenMitBelegId;
        /// <summary>
        /// A null value means no document is linked. This class does not keep the id and the
        /// Abgeglichen flag in step, so each is set on its own.
        /// </summary>
        [Column("abgeglichen_mit_beleg_id")]
        public int? AbgeglichenMitBelegId
        {
            get => abgeglichenMitBelegId;
            set
            {
                abgeglichenMitBelegId = value;
                OnPropertyChanged(nameof(AbgeglichenMitBelegId));
            }
        }

        private bool abgeglichen;
        /// <summary>
        /// This flag is stored separately from AbgeglichenMitBelegId. A row can be flagged while
        /// holding a null id, or the reverse, unless callers set both.
        /// </summary>
        [Column("abgeglichen")]
        public bool Abgeglichen
        {
            get => abgeglichen;
            set
            {
                abgeglichen = value;
                OnPropertyChanged(nameof(Abgeglichen));
            }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        // Anzeige-Hilfsfelder (nicht persistiert)
        private string abgeglichenBelegNr = string.Empty;
        /// <summary>
        /// This field is for display only and is not sent to the table. A null assignment becomes
        /// an empty string, so bindings never receive null here.
        /// </summary>
        [JsonIgnore]
        public string AbgeglichenBelegNr
        {
            get => abgeglichenBelegNr;
            set
            {
                abgeglichenBelegNr = value ?? string.Empty;
                OnPropertyChanged(nameof(AbgeglichenBelegNr));
            }
        }

        /// <summary>
        /// This value is computed on each read and is not serialized. Setting Betrag raises a
        /// notification only for Betrag, not for IstEingang.
        /// </summary>
        [JsonIgnore]
        public bool IstEingang => Betrag >= 0m;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters pass nameof explicitly, so the CallerMemberName default is not used by them.
        /// If there are no subscribers, the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // =========================================================================
    // BANKDATEN FÜR QR-CODE (Bankdaten_QR)
    // Hinterlegtes Konto für den Zahlungs-QR-Code.
    // =========================================================================
    [Table("bankdaten_qr")]
    public class BankdatenQrModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        /// <summary>
        /// As in the other models, the false flag leaves the key to the database on insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        private string name = string.Empty;
        [Column("name")]
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private string iban = string.Empty;
        [Column("iban")]
        public string Iban
        {
            get => iban;
            set
            {
                iban = value;
                OnPropertyChanged(nameof(Iban));
            }
        }

        private string bic = string.Empty;
        [Column("bic")]
        public string Bic
        {
            get => bic;
            set
            {
                bic = value;
                OnPropertyChanged(nameof(Bic));
            }
        }

        private string verwendungszweckVorlage = string.Empty;
        /// <summary>
        /// The template is stored and returned unchanged. Nothing in this class fills or checks it.
        /// </summary>
        [Column("verwendungszweck_vorlage")]
        public string VerwendungszweckVorlage
        {
            get => verwendungszweckVorlage;
            set
            {
                verwendungszweckVorlage = value;
                OnPropertyChanged(nameof(VerwendungszweckVorlage));
            }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// This label is built from Name and Iban on every read with no null handling. For example,
        /// Name "Kasse" with an empty Iban gives "Kasse ()". Changing Name or Iban does not raise a
        /// notification for Bezeichnung.
        /// </summary>
        [JsonIgnore]
        public string Bezeichnung => $"{Name} ({Iban})";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // =========================================================================
    // PAYPAL-KONTEN
    // Hinterlegtes PayPal-Konto.
    // =========================================================================
    [Table("paypal_konten")]
    public class PaypalKontoModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        private string name = string.Empty;
        [Column("name")]
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private string invoicerEmail = string.Empty;
        [Column("invoicer_email")]
        public string InvoicerEmail
        {
            get => invoicerEmail;
            set
            {
                invoicerEmail = value;
                OnPropertyChanged(nameof(InvoicerEmail));
            }
        }

        /// <summary>
        /// The currency starts as "EUR" on a new instance. A loaded row or a caller replaces it
        /// through the setter.
        /// </summary>
        private string waehrung = "EUR";
        [Column("waehrung")]
        public string Waehrung
        {
            get => waehrung;
            set
            {
                waehrung = value;
                OnPropertyChanged(nameof(Waehrung));
            }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// If InvoicerEmail is null, empty or whitespace, the label is just Name. For example, Name
        /// "Shop" with "  " gives "Shop". Otherwise the email is appended in parentheses after the
        /// name.
        /// </summary>
        [JsonIgnore]
        public string Bezeichnung => string.IsNullOrWhiteSpace(InvoicerEmail)
            ? Name
            : $"{Name} ({InvoicerEmail})";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // =========================================================================
    // PAYPAL-INVOICE-LINKS
    // Verknüpfung einer PayPal-Rechnung mit ihrem QR-Code.
    // =========================================================================
    [Table("paypal_invoice_links")]
    public class PaypalInvoiceLinkModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        /// <summary>
        /// The key is database-assigned on insert, the same as in the other three models.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        private string rechnungNr = string.Empty;
        [Column("rechnung_nr")]
        public string RechnungNr
        {
            get => rechnungNr;
            set
            {
                rechnungNr = value;
                OnPropertyChanged(nameof(RechnungNr));
            }
        }

        private int paypalKontoId;
        [Column("paypal_konto_id")]
        public int PaypalKontoId
        {
            get => paypalKontoId;
            set
            {
                paypalKontoId = value;
                OnPropertyChanged(nameof(PaypalKontoId));
            }
        }

        private string paypalInvoiceId = string.Empty;
        [Column("paypal_invoice_id")]
        public string PaypalInvoiceId
        {
            get => paypalInvoiceId;
            set
            {
                paypalInvoiceId = value;
                OnPropertyChanged(nameof(PaypalInvoiceId));
            }
        }

        private string qrCodeBase64 = string.Empty;
        /// <summary>
        /// The QR code is kept inline as a text column in this row rather than being referenced
        /// elsewhere.
        /// </summary>
        [Column("qr_code_base64")]
        public string QrCodeBase64
        {
            get => qrCodeBase64;
            set
            {
                qrCodeBase64 = value;
                OnPropertyChanged(nameof(QrCodeBase64));
            }
        }

        private decimal betrag;
        [Column("betrag")]
        public decimal Betrag
        {
            get => betrag;
            set
            {
                betrag = value;
                OnPropertyChanged(nameof(Betrag));
            }
        }

        /// <summary>
        /// This class has its own "EUR" default. Nothing here copies the currency of the linked
        /// PayPal account.
        /// </summary>
        private string waehrung = "EUR";
        [Column("waehrung")]
        public string Waehrung
        {
            get => waehrung;
            set
            {
                waehrung = value;
                OnPropertyChanged(nameof(Waehrung));
            }
        }

        private DateTime erstelltAm;
        /// <summary>
        /// Unless it is assigned or loaded, this keeps default(DateTime), because no creation time
        /// is set on construction.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstelltAm;
            set
            {
                erstelltAm = value;
                OnPropertyChanged(nameof(ErstelltAm));
            }
        }

        private int firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        private Guid userId;
        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
