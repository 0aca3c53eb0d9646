/*
 * Maps one row of the Postgrest table "Firmen" to an object whose setters raise PropertyChanged,
 * so a bound UI sees every edit. Each mapped property stores its value in a private field and then
 * calls OnPropertyChanged. The first seven mapped properties and TeamStatusAktiv raise the event
 * only when the value actually changes; all other setters raise it on every assignment. The WPF
 * helper members sit outside the table mapping: a bank account collection and a
 * StandardBankverbindung getter that returns the entry flagged IstStandard, else the first entry,
 * else null. InitTestFirma fills the object with sample data, and EnsureFirmenHash adds a URL-safe
 * random hash only when none is set.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// The Table attribute ties this class to the "Firmen" table. BaseModel supplies the Postgrest
    /// model behaviour, and INotifyPropertyChanged lets WPF bindings subscribe to PropertyChanged.
    /// </summary>
    [Table("Firmen")]
    public class Firma : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Id. Each property in this class follows the same pattern: a private
        /// field, a Column or PrimaryKey attribute on the property, and a setter that writes the
        /// field and then notifies.
        /// </summary>
        private int id;

        /// <summary>
        /// PrimaryKey names the key column "id". The column name in the attribute string is what
        /// counts for the mapping, not the C# property name.
        /// </summary>
        [PrimaryKey("id")]
        public int Id
        {
            get => id;
            set
            {
                // The guard keeps redundant notifications out of bindings. If Id already holds 5
                // and 5 is assigned again, nothing is raised; assigning 6 stores it and raises
                // "Id".
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }


        /// <summary>
        /// Nullable, so a missing licence count (null) stays distinct from an explicit 0.
        /// </summary>
        private int? licenses;
        [Column("licenses")]
        public int? Licenses
        {
            get => licenses;
            set
            {
                if (licenses != value)
                {
                    licenses = value;
                    OnPropertyChanged(nameof(Licenses));
                }
            }
        }

        private string firmen_key;
        /// <summary>
        /// Mapped to column "firmen_key". The property name keeps the underscore, so code and
        /// bindings must use Firmen_key exactly.
        /// </summary>
        [Column("firmen_key")]
        public string Firmen_key
        {
            get => firmen_key;
            set
            {
                if (firmen_key != value)
                {
                    firmen_key = value;
                    OnPropertyChanged(nameof(Firmen_key));
                }
            }
        }

        /// <summary>
        /// Holds the URL-safe string from GenerateFirmenHash. EnsureFirmenHash reads this through
        /// FirmenHash and only fills it when it is null or empty.
        /// </summary>
        private string firmen_hash;
        /// <summary>
        /// The column is "firmen_hash" while the property is FirmenHash. Bindings use the property
        /// name, and the Postgrest mapping uses the attribute string.
        /// </summary>
        [Column("firmen_hash")]
        public string FirmenHash
        {
            get => firmen_hash;
            set
            {
                if (firmen_hash != value)
                {
                    firmen_hash = value;
                    OnPropertyChanged(nameof(FirmenHash));
                }
            }
        }


        /// <summary>
        /// DateTime.Now is evaluated once per instance at construction, in local time, so a new
        /// object carries its creation moment until something assigns another value.
        /// </summary>
        private DateTime created_At = DateTime.Now;
        [Column("created_at")]
        public DateTime Created_At
        {
            get => created_At;
            set
            {
                // DateTime comparison here is by value. Re-assigning the same timestamp raises
                // nothing, while a value that differs by one tick raises "Created_At".
                if (created_At != value)
                {
                    created_At = value;
                    OnPropertyChanged(nameof(Created_At));
                }
            }
        }

        private string text;
        [Column("text")]
        public string Text
        {
            get => text;
            set
            {
                if (text != value)
                {
                    text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        /// <summary>
        /// A Guid field starts as Guid.Empty until it is assigned. InitTestFirma assigns either the
        /// caller's id or a new Guid.
        /// </summary>
        private Guid user_Id;
        [Column("user_id")]
        public Guid User_Id
        {
            get => user_Id;
            set
            {
                if (user_Id != value)
                {
                    user_Id = value;
                    OnPropertyChanged(nameof(User_Id));
                }
            }
        }

      
        // Handelsname
        private string handelsname;
        [Column("Handelsname")]
        public string Handelsname
        { get => handelsname;
            // From here on, setters have no equality guard, except TeamStatusAktiv. Assigning the
            // same string twice raises PropertyChanged twice, and listeners must tolerate that.
            set
            {
                handelsname = value;
                OnPropertyChanged(nameof(Handelsname));
            }
        }
        // Bundesland
        private string bundesland;
        /// <summary>
        /// Bundesland describes the company location. SteuernBundesland further down is a separate
        /// column for the tax context, and each is stored independently.
        /// </summary>
        [Column("Bundesland")]
        public string Bundesland
        { get => bundesland;
            set
            {
                bundesland = value;
                OnPropertyChanged(nameof(Bundesland));
            }
        }
        // Kreditorennummer
        private string kreditorennummer;
        /// <summary>
        /// Kreditorennummer is free text. No format is enforced here; any string, including null,
        /// is stored as given.
        /// </summary>
        [Column("Kreditorennummer")]
        public string Kreditorennummer
        { get => kreditorennummer;
            set
            {
                kreditorennummer = value;
                OnPropertyChanged(nameof(Kreditorennummer));
            }
        }
        // Registernummer
        private string registernummer;
        [Column("Registernummer")]
        public string Registernummer
        { get => registernummer;
            set
            {
                registernummer = value;
                OnPropertyChanged(nameof(Registernummer));
            }
        }
        // Amtsgericht
        private string amtsgericht;
        [Column("Amtsgericht")]
        public string Amtsgericht
        { get => amtsgericht;
            set
            {
                amtsgericht = value;
                OnPropertyChanged(nameof(Amtsgericht));
            }
        }
        // Kontoinhaber
        private string kontoinhaber;
        [Column("Kontoinhaber")]
        public string Kontoinhaber
        { get => kontoinhaber;
            set
            {
                kontoinhaber = value;
                OnPropertyChanged(nameof(Kontoinhaber));
            }
        }
        // Steuernummer
        private string steuernummer;
        [Column("Steuernummer")]
        public string Steuernummer
        { get => steuernummer;
            set
            {
                steuernummer = value;
                OnPropertyChanged(nameof(Steuernummer));
            }
        }
        // Finanzamt
        private string finanzamt;
        [Column("Finanzamt")]
        public string Finanzamt
        { get => finanzamt;
            set
            {
                finanzamt = value;
                OnPropertyChanged(nameof(Finanzamt));
            }
        }
       
       
       

        // AnsprechpartnerNachname
        private string ansprechpartnerNachname;
        /// <summary>
        /// The contact person is spread over AnsprechpartnerVorname, AnsprechpartnerNachname,
        /// AnsprechpartnerTelefon and AnsprechpartnerEmail, each its own column with no combined
        /// property.
        /// </summary>
        [Column("AnsprechpartnerNachname")]
        public string AnsprechpartnerNachname
        {
            get => ansprechpartnerNachname;
            set
            {
                ansprechpartnerNachname = value;
                OnPropertyChanged(nameof(AnsprechpartnerNachname));
            }
        }
        // Umsatzbesteuerung
        private string umsatzbesteuerung;
        [Column("Umsatzbesteuerung")]
        public string Umsatzbesteuerung
        { get => umsatzbesteuerung;
            set
            {
                umsatzbesteuerung = value;
                OnPropertyChanged(nameof(Umsatzbesteuerung));
            }
        }


        // Team-Status aktiv
        private bool team_status_aktiv = true;
        /// <summary>
        /// Defaults to true, so a freshly constructed Firma counts as an active team unless it is
        /// set otherwise. Like the first block of properties, its setter raises only on a real
        /// change.
        /// </summary>
        [Column("team_status_aktiv")]
        public bool TeamStatusAktiv
        {
            get => team_status_aktiv;
            set
            {
                if (team_status_aktiv != value)
                {
                    team_status_aktiv = value;
                    OnPropertyChanged(nameof(TeamStatusAktiv));
                }
            }
        }

        // SteuernBundesland
        private string steuernBundesland;
        [Column("SteuernBundesland")]
        public string SteuernBundesland
        { get => steuernBundesland;
            set
            {
                steuernBundesland = value;
                OnPropertyChanged(nameof(SteuernBundesland));
            }
        }
        // AnsprechpartnerTelefon
        private string ansprechpartnerTelefon;
        [Column("AnsprechpartnerTelefon")]
        public string AnsprechpartnerTelefon
        {
            get => ansprechpartnerTelefon;
            set
            {
                ansprechpartnerTelefon = value;
                OnPropertyChanged(nameof(AnsprechpartnerTelefon));
            }
        }
        // AnsprechpartnerEmail
        private string ansprechpartnerEmail;
        [Column("AnsprechpartnerEmail")]
        public string AnsprechpartnerEmail
        {
            get => ansprechpartnerEmail;
            set
            {
                ansprechpartnerEmail = value;
                OnPropertyChanged(nameof(AnsprechpartnerEmail));
            }
        }
        // IBAN
        private string iban;
        /// <summary>
        /// IBAN, BIC, Bank and BLZ are plain strings with no validation or cross-checking. They are
        /// stored separately from the free-text Bankverbindung column and from the Bankverbindungen
        /// collection.
        /// </summary>
        [Column("IBAN")]
        public string IBAN
        { get => iban;
            set
            {
                iban = value;
                OnPropertyChanged(nameof(IBAN));
            }
        }
        // BIC
        private string bic;
        [Column("BIC")]
        public string BIC
        { get => bic;
            set
            {
                bic = value;
                OnPropertyChanged(nameof(BIC));
            }
        }
        // Bank
        private string bank;
        [Column("Bank")]
        public string Bank
        { get => bank;
            set
            {
                bank = value;
                OnPropertyChanged(nameof(Bank));
            }
        }
        // BLZ
        private string blz;
        [Column("BLZ")]
        public string BLZ
        { get => blz;
            set
            {
                blz = value;
                OnPropertyChanged(nameof(BLZ));
            }
        }
       


        // Telefonnumer1 (wie in Datenbank verwendet)
        private string telefonnumer1;
        /// <summary>
        /// The column string "Telefonnumer1" must match the table column character for character.
        /// This property is separate from Telefonnummer, which maps to its own column.
        /// </summary>
        [Column("Telefonnumer1")]
        public string Telefonnumer1
        { get => telefonnumer1;
            set
            {
                telefonnumer1 = value;
                OnPropertyChanged(nameof(Telefonnumer1));
            }
        }
        // Fax
        private string fax;
        [Column("Fax")]
        public string Fax
        { get => fax;
            set
            {
                fax = value;
                OnPropertyChanged(nameof(Fax));
            }
        }
        // Mobil
        private string mobil;
        [Column("Mobil")]
        public string Mobil
        { get => mobil;
            set
            {
                mobil = value;
                OnPropertyChanged(nameof(Mobil));
            }
        }

        // Name
        private string name;
        /// <summary>
        /// Name and Handelsname are separate columns. InitTestFirma sets the full legal name in
        /// Name and the short trade name in Handelsname.
        /// </summary>
        [Column("Name")]
        public string Name
        { get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
        // Adresse
        private string adresse;
        [Column("Adresse")]
        public string Adresse
        { get => adresse;
            set
            {
                adresse = value;
                OnPropertyChanged(nameof(Adresse));
            }
        }
        // Stadt
        private string stadt;
        [Column("Stadt")]
        public string Stadt
        { get => stadt;
            set
            {
                stadt = value;
                OnPropertyChanged(nameof(Stadt));
            }
        }
        // PLZ
        private string plz;
        [Column("PLZ")]
        public string PLZ
        { get => plz;
            set
            {
                plz = value;
                OnPropertyChanged(nameof(PLZ));
            }
        }
        // Land
        private string land;
        [Column("Land")]
        public string Land
        { get => land;
            set
            {
                land = value;
                OnPropertyChanged(nameof(Land));
            }
        }
        // Telefonnummer
        private string telefonnummer;
        [Column("Telefonnummer")]
        public string Telefonnummer
        { get => telefonnummer;
            set
            {
                telefonnummer = value;
                OnPropertyChanged(nameof(Telefonnummer));
            }
        }
        // Email
        private string email;
        [Column("Email")]
        public string Email
        { get => email;
            set
            {
                email = value;
                OnPropertyChanged(nameof(Email));
            }
        }
        // Webseite
        private string webseite;
        [Column("Webseite")]
        public string Webseite
        { get => webseite;
            set
            {
                webseite = value;
                OnPropertyChanged(nameof(Webseite));
            }
        }
        // Gruendungsdatum
        private DateTime? gruendungsdatum;
        /// <summary>
        /// Nullable, so an unknown founding date stays null instead of defaulting to
        /// DateTime.MinValue.
        /// </summary>
        [Column("Gruendungsdatum")]
        public DateTime? Gruendungsdatum
        { get => gruendungsdatum;
            set
            {
                gruendungsdatum = value;
                OnPropertyChanged(nameof(Gruendungsdatum));
            }
        }
        // Erstelldatum mit Standardwert DateTime.Now
        private DateTime erstelldatum = DateTime.Now;
        /// <summary>
        /// Like Created_At, this defaults to local DateTime.Now at construction but maps to a
        /// different column. The two values can diverge once either one is assigned.
        /// </summary>
        [Column("Erstelldatum")]
        public DateTime Erstelldatum
        {
            get => erstelldatum;
            set
            {
                erstelldatum = value;
                OnPropertyChanged(nameof(Erstelldatum));
            }
        }

        // Änderungsdatum
        private DateTime aenderungsdatum = DateTime.Now;
        /// <summary>
        /// Also initialised to DateTime.Now. Nothing in this class updates it when other properties
        /// change, so any caller that wants a current modification time must set it explicitly.
        /// </summary>
        [Column("Aenderungsdatum")]
        public DateTime Aenderungsdatum
        {
            get => aenderungsdatum;
            set
            {
                aenderungsdatum = value;
                OnPropertyChanged(nameof(Aenderungsdatum));
            }
        }


        // UmsatzsteuerID
        private string umsatzsteuerID;
        [Column("UmsatzsteuerID")]
        public string UmsatzsteuerID
        { get => umsatzsteuerID;
            set
            {
                umsatzsteuerID = value;
                OnPropertyChanged(nameof(UmsatzsteuerID));
            }
        }
        // AnsprechpartnerVorname
        private string ansprechpartnerVorname;
        [Column("AnsprechpartnerVorname")]
        public string AnsprechpartnerVorname
        {
            get => ansprechpartnerVorname;
            set
            {
                ansprechpartnerVorname = value;
                OnPropertyChanged(nameof(AnsprechpartnerVorname));
            }
        }
        // Branche
        private string branche;
        [Column("Branche")]
        public string Branche
        { get => branche;
            set
            {
                branche = value;
                OnPropertyChanged(nameof(Branche));
            }
        }
        // Jahresumsatz als double
        private double jahresumsatz;
        /// <summary>
        /// Stored as double and starts at 0. An unset turnover therefore cannot be told apart from
        /// a turnover of zero.
        /// </summary>
        [Column("Jahresumsatz")]
        public double Jahresumsatz
        { get => jahresumsatz;
            set
            {
                jahresumsatz = value;
                OnPropertyChanged(nameof(Jahresumsatz));
            }
        }
        // Rechtsform
        private string rechtsform;
        [Column("Rechtsform")]
        public string Rechtsform
        { get => rechtsform;
            set
            {
                rechtsform = value;
                OnPropertyChanged(nameof(Rechtsform));
            }
        }

        // Geschaeftsfuehrer
        private string geschäftsführer;
        /// <summary>
        /// The backing field uses an umlaut identifier, while the property and column use the
        /// transliterated ASCII spelling. Only the Column string affects the mapping.
        /// </summary>
        [Column("Geschaeftsfuehrer")]
        public string Geschaeftsfuehrer
        { get => geschäftsführer;
            set
            {
                geschäftsführer = value;
                OnPropertyChanged(nameof(Geschaeftsfuehrer));
            }
        }
        // HRBNummer
        private string hRBNummer;
        [Column("HRBNummer")]
        public string HRBNummer
        { get => hRBNummer;
            set
            {
                hRBNummer = value;
                OnPropertyChanged(nameof(HRBNummer));
            }
        }
        // Bankverbindung
        private string bankverbindung;
        [Column("Bankverbindung")]
        public string Bankverbindung
        { get => bankverbindung;
            set
            {
                bankverbindung = value;
                OnPropertyChanged(nameof(Bankverbindung));
            }
        }
        // Steuerberater
        private string steuerberater;
        [Column("Steuerberater")]
        public string Steuerberater
        { get => steuerberater;
            set
            {
                steuerberater = value;
                OnPropertyChanged(nameof(Steuerberater));
            }
        }
        // Notiz
        private string notiz;
        [Column("Notiz")]
        public string Notiz
        { get => notiz;
            set
            {
                notiz = value;
                OnPropertyChanged(nameof(Notiz));
            }
        }
        // Marketingstrategie
        private string marketingstrategie;
        [Column("Marketingstrategie")]
        public string Marketingstrategie
        { get => marketingstrategie;
            set
            {
                marketingstrategie = value;
                OnPropertyChanged(nameof(Marketingstrategie));
            }
        }
        // Vertragsbeginn
        private DateTime? vertragsbeginn;
        /// <summary>
        /// Vertragsbeginn and Vertragsende are both nullable and independent. Nothing here checks
        /// that the end date lies after the start date.
        /// </summary>
        [Column("Vertragsbeginn")]
        public DateTime? Vertragsbeginn
        { get => vertragsbeginn;
            set
            {
                vertragsbeginn = value;
                OnPropertyChanged(nameof(Vertragsbeginn));
            }
        }
        // Vertragsende
        private DateTime? vertragsende;
        [Column("Vertragsende")]
        public DateTime? Vertragsende
        { get => vertragsende;
            set
            {
                vertragsende = value;
                OnPropertyChanged(nameof(Vertragsende));
            }
        }
        // Kreditwuerdigkeit
        private string kreditwürdigkeit;
        /// <summary>
        /// The field name uses umlauts, while the property and column "Kreditwuerdigkeit" are
        /// ASCII; the same applies to Bonitaetspruefung below.
        /// </summary>
        [Column("Kreditwuerdigkeit")]
        public string Kreditwuerdigkeit
        { get => kreditwürdigkeit;
            set
            {
                kreditwürdigkeit = value;
                OnPropertyChanged(nameof(Kreditwuerdigkeit));
            }
        }
        // Bonitaetspruefung
        private string bonitätsprüfung;
        [Column("Bonitaetspruefung")]
        public string Bonitaetspruefung
        { get => bonitätsprüfung;
            set
            {
                bonitätsprüfung = value;
                OnPropertyChanged(nameof(Bonitaetspruefung));
            }
        }
        // Zahlungsziel
        private string zahlungsziel;
        [Column("Zahlungsziel")]
        public string Zahlungsziel
        { get => zahlungsziel;
            set
            {
                zahlungsziel = value;
                OnPropertyChanged(nameof(Zahlungsziel));
            }
        }
        // Lieferbedingungen
        private string lieferbedingungen;
        [Column("Lieferbedingungen")]
        public string Lieferbedingungen
        { get => lieferbedingungen;
            set
            {
                lieferbedingungen = value;
                OnPropertyChanged(nameof(Lieferbedingungen));
            }
        }
        // Waehrung
        private string waehrung;
        [Column("Waehrung")]
        public string Waehrung
        { get => waehrung;
            set
            {
                waehrung = value;
                OnPropertyChanged(nameof(Waehrung));
            }
        }
        // SocialMedia
        private string socialMedia;
        /// <summary>
        /// SocialMedia is a single string. InitTestFirma stores several networks in it separated by
        /// commas, and no list structure is parsed.
        /// </summary>
        [Column("SocialMedia")]
        public string SocialMedia
        { get => socialMedia;
            set
            {
                socialMedia = value;
                OnPropertyChanged(nameof(SocialMedia));
            }


        }
        // ISOZertifizierung
        private string iSOZertifizierung;
        [Column("ISOZertifizierung")]
        public string ISOZertifizierung
        { get => iSOZertifizierung;
            set
            {
                iSOZertifizierung = value;
                OnPropertyChanged(nameof(ISOZertifizierung));
            }
        }
        // Partnerschaften
        private string partnerschaften;
        [Column("Partnerschaften")]
        public string Partnerschaften
        { get => partnerschaften;
            set
            {
                partnerschaften = value;
                OnPropertyChanged(nameof(Partnerschaften));
            }
        }
        // Aktionaersstruktur
        private string aktionaersstruktur;
        [Column("Aktionaersstruktur")]
        public string Aktionaersstruktur
        { get => aktionaersstruktur;
            set
            {
                aktionaersstruktur = value;
                OnPropertyChanged(nameof(Aktionaersstruktur));
            }
        }
        // Vertriebsnetz
        private string vertriebsnetz;
        [Column("Vertriebsnetz")]
        public string Vertriebsnetz
        { get => vertriebsnetz;
            set
            {
                vertriebsnetz = value;
                OnPropertyChanged(nameof(Vertriebsnetz));
            }
        }
        // ProdukteDienstleistungen
        private string produkteDienstleistungen;
        [Column("ProdukteDienstleistungen")]
        public string ProdukteDienstleistungen
        { get => produkteDienstleistungen;
            set
            {
                produkteDienstleistungen = value;
                OnPropertyChanged(nameof(ProdukteDienstleistungen));
            }
        }
        // ComplianceStatus
        private string complianceStatus;
        [Column("ComplianceStatus")]
        public string ComplianceStatus
        { get => complianceStatus;
            set
            {
                complianceStatus = value;
                OnPropertyChanged(nameof(ComplianceStatus));
            }
        }
        // Umweltzertifizierungen
        private string umweltzertifizierungen;
        [Column("Umweltzertifizierungen")]
        public string Umweltzertifizierungen
        { get => umweltzertifizierungen;
            set
            {
                umweltzertifizierungen = value;
                OnPropertyChanged(nameof(Umweltzertifizierungen));
            }
        }

        // FirmaLandIso2
        private string firmaLandIso2;
        /// <summary>
        /// FirmaLandIso2 is its own column, independent of Land. Setting one does not update the
        /// other.
        /// </summary>
        [Column("FirmaLandIso2")]
        public string FirmaLandIso2
        { get => firmaLandIso2;
            set
            {
                firmaLandIso2 = value;
                OnPropertyChanged(nameof(FirmaLandIso2));
            }
        }


        // StandardMwStSatz
        private decimal? standardMwStSatz;
        /// <summary>
        /// Nullable decimal, so "no default VAT rate" (null) differs from a rate of 0. Decimal
        /// keeps the value exact, unlike the double used for Jahresumsatz.
        /// </summary>
        [Column("StandardMwStSatz")]
        public decimal? StandardMwStSatz
        {
            get => standardMwStSatz;
            set
            {
                standardMwStSatz = value;
                OnPropertyChanged(nameof(StandardMwStSatz));
            }
        }
        #region WPF Helper

        /// <summary>
        /// Bankverbindungen der Firma.
        /// Kein DB-Feld.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<FirmaBankverbindung> Bankverbindungen { get; set; }
            = new ObservableCollection<FirmaBankverbindung>();

        /// <summary>
        /// Das als Standard markierte Bankverbindungs-Element, sonst das erste.
        /// Null, wenn keine Bankverbindung vorhanden ist.
        /// </summary>
        [JsonIgnore]
        public FirmaBankverbindung? StandardBankverbindung =>
            Bankverbindungen?.FirstOrDefault(b => b.IstStandard)
            ?? Bankverbindungen?.FirstOrDefault();
        #endregion







        #region dummy Test

        /// <summary>
        /// Overwrites every mapped property with fixed sample values. Each assignment goes through
        /// its setter, so PropertyChanged fires once per property on the unguarded ones and on the
        /// guarded ones whenever the value changes. The Bankverbindungen collection is not touched.
        /// </summary>
        public void InitTestFirma(Guid? userId = null)
        {
            // Sets the key to 0. No row is written from here.
            Id = 0;
            // Uses UTC here, while the field initialisers and the Erstelldatum/Aenderungsdatum
            // assignments below use local time.
            Created_At = DateTime.UtcNow;
            Text = "Testdatensatz / Seed Firma (BribeRio)";
            // With no argument, a new random Guid is used, so each seeded firm gets a different
            // owner id unless the caller passes one.
            User_Id = userId ?? Guid.NewGuid();

            Firmen_key = "TEST-FIRMA-KEY-0001";
            // Generates a fresh hash on every call rather than going through EnsureFirmenHash, so
            // calling InitTestFirma twice on the same object replaces the previous hash.
            FirmenHash = GenerateFirmenHash();
            // Sample licence count. It is a nullable int, and 3 is just the seed value.
            Licenses = 3;

            Name = "Musterfirma GmbH";
            Handelsname = "Musterfirma";
            Rechtsform = "GmbH";
            Branche = "Software / IT-Dienstleistungen";
            Geschaeftsfuehrer = "Max Mustermann";
            HRBNummer = "HRB 12345";
            Registernummer = "Amtsgericht Musterstadt";
            Bundesland = "Rheinland-Pfalz";
            Land = "Deutschland";

            // Only the founding date is a fixed constant; the creation and change dates that
            // follow take the clock time of the call.
            Gruendungsdatum = new DateTime(2019, 1, 1);
            Erstelldatum = DateTime.Now;
            Aenderungsdatum = DateTime.Now;
            // The integer literal is converted to the double column type, giving 250000.0.
            Jahresumsatz = 250000;

            Adresse = "Musterstraße 1";
            Stadt = "Musterstadt";
            PLZ = "12345";
            Telefonnummer = "+49 261 123456";
            Telefonnumer1 = "+49 261 654321";
            Mobil = "+49 160 11122233";
            Fax = "+49 261 999888";
            Email = "info@musterfirma.de";
            Webseite = "https://www.musterfirma.de";

            UmsatzsteuerID = "DE123456789";
            Steuernummer = "12/345/67890";
            Finanzamt = "Finanzamt Musterstadt";
            SteuernBundesland = "Rheinland-Pfalz";
            Umsatzbesteuerung = "Regelbesteuerung";
            Kreditwuerdigkeit = "A";
            Bonitaetspruefung = "Interne Bewertung: positiv";

            AnsprechpartnerVorname = "Erika";
            AnsprechpartnerNachname = "Musterfrau";
            AnsprechpartnerTelefon = "+49 261 777666";
            AnsprechpartnerEmail = "erika.musterfrau@musterfirma.de";

            // The contract spans the whole calendar year of the call: the start is 1 January of
            // the current year and the end is 31 December of that same year, both at midnight.
            Vertragsbeginn = new DateTime(DateTime.Now.Year, 1, 1);
            Vertragsende = new DateTime(DateTime.Now.Year, 12, 31);
            Zahlungsziel = "14 Tage netto";
            Lieferbedingungen = "Lieferung digital / sofort nach Zahlung";
            Waehrung = "EUR";

            Kontoinhaber = "Musterfirma GmbH";
            // The separate IBAN, BIC, Bank and BLZ values are repeated in the Bankverbindung
            // string below. Changing one sample value means updating both places by hand.
            IBAN = "DE44500105175407324931";
            BIC = "INGDDEFFXXX";
            Bank = "ING-DiBa";
            BLZ = "50010517";
            // Bankverbindung is just a display string. It is not parsed, and nothing links it to
            // the Bankverbindungen collection.
            Bankverbindung = "ING-DiBa, IBAN DE44500105175407324931, BIC INGDDEFFXXX";

            Kreditorennummer = "KRED-000123";
            Steuerberater = "Steuerbüro Beispiel & Partner";
            Notiz = "Testfirma für UI/DB-Seed. Kann jederzeit gelöscht werden.";

            Marketingstrategie = "Online-Marketing, SEO, Empfehlungen";
            SocialMedia = "LinkedIn, Instagram";
            Partnerschaften = "Partner A, Partner B";
            Aktionaersstruktur = "Privat gehalten (Gesellschafter: 100% Geschäftsführung)";
            Vertriebsnetz = "DACH, Online-Vertrieb";
            ProdukteDienstleistungen = "BribeRio Lizenzen, Support, Beratung";
            ComplianceStatus = "Konform (intern)";
            Umweltzertifizierungen = "Keine";
            ISOZertifizierung = "ISO 9001 (geplant)";
        }

        #endregion

        // ─────────────────────────────────────────────────────────────
        // Firmen-Hash-Generator (URL/QueryParam kompatibel)
        // ─────────────────────────────────────────────────────────────
        #region FirmenHash


        public static string GenerateFirmenHash()
        {
            // Produces a 22-character URL-safe token from 16 random Guid bytes. Base64 encodes 16
            // bytes as 24 characters ending in "==". The "+" and "/" characters are replaced by
            // "-" and "_" so the token can sit in a URL or query parameter unescaped, and trimming
            // the two "=" padding characters leaves 22.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }


        /// <summary>
        /// Weist dieser Firma einen neuen Hash zu, wenn noch kein Hash gesetzt wurde.
        /// </summary>
        public void EnsureFirmenHash()
        {
            // Only a null or empty hash is replaced. An existing value, even one not made by
            // GenerateFirmenHash, is kept, so repeated calls leave the hash unchanged after the
            // first.
            if (string.IsNullOrEmpty(FirmenHash))
            {
                // Goes through the FirmenHash setter, so "FirmenHash" is raised to listeners along
                // with the new value.
                FirmenHash = GenerateFirmenHash();
            }
        }




        #endregion
      
        /// <summary>
        /// Nullable because the event stays null until a listener subscribes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call does nothing when no one is subscribed. Otherwise each
            // handler receives this instance and the property name passed in by the setters
            // through nameof.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
