/*
 * Holds one row of customs data for a shipment, mapped to the shipment_zolldaten table through
 * Supabase Postgrest attributes and linked to its shipment by ShipmentId. Every property stores
 * its value in a private field and then calls OnPropertyChanged from VersandBaseModel, so a bound
 * view refreshes after each assignment. Each column is declared with NullValueHandling.Include, so
 * unset text fields are serialized as explicit nulls rather than left out of the row payload.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipment_zolldaten")]
    public class ShipmentZolldaten : VersandBaseModel
    {
        /// <summary>
        /// Backing fields are read and written only through the properties below; assigning a field
        /// directly would skip the change notification.
        /// </summary>
        private int _id;
        private int _shipmentId;
        /// <summary>
        /// The only defaults are the shipping reason SALE and the currency EUR; every other text
        /// field starts as null until it is set.
        /// </summary>
        private string _versandgrund = "SALE";
        private decimal _gesamtwert;
        private string _waehrung = "EUR";
        private string _eoriAbsender;
        private string _eoriEmpfaenger;
        private string _ustIdAbsender;
        private string _ustIdEmpfaenger;
        private string _iossNummer;
        private string _incoterm;
        private string _ausfuhranmeldungNr;
        /// <summary>
        /// Defaults to false, so a new record is not flagged as an export delivery until this is
        /// set.
        /// </summary>
        private bool _istAusfuhrlieferung;
        private string _bewilligungsnummer;
        private string _attestNummer;
        private string _ursprungszollamt;

        /// <summary>
        /// Passing false keeps the id out of inserted values, so the database assigns it; a new
        /// instance holds 0 here before it is stored.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// Include makes a null serialize as an explicit null; for value types such as this int it
        /// changes nothing, since they cannot be null and 0 is written instead.
        /// </summary>
        [Column("shipment_id", NullValueHandling.Include)]
        public int ShipmentId
        {
            get => _shipmentId;
            set
            {
                // The event fires on every assignment, even when the new value equals the old one,
                // because no comparison is made.
                _shipmentId = value;
                OnPropertyChanged(nameof(ShipmentId));
            }
        }

        [Column("versandgrund", NullValueHandling.Include)]
        public string Versandgrund
        {
            get => _versandgrund;
            set
            {
                _versandgrund = value;
                OnPropertyChanged(nameof(Versandgrund));
            }
        }

        /// <summary>
        /// Kept as decimal, so amounts such as 19.99 stay exact instead of being rounded in binary.
        /// </summary>
        [Column("gesamtwert", NullValueHandling.Include)]
        public decimal Gesamtwert
        {
            get => _gesamtwert;
            set
            {
                _gesamtwert = value;
                OnPropertyChanged(nameof(Gesamtwert));
            }
        }

        /// <summary>
        /// Starts as EUR; any text may be assigned, because the setter checks nothing.
        /// </summary>
        [Column("waehrung", NullValueHandling.Include)]
        public string Waehrung
        {
            get => _waehrung;
            set
            {
                _waehrung = value;
                OnPropertyChanged(nameof(Waehrung));
            }
        }

        [Column("eori_absender", NullValueHandling.Include)]
        public string EoriAbsender
        {
            get => _eoriAbsender;
            set
            {
                _eoriAbsender = value;
                OnPropertyChanged(nameof(EoriAbsender));
            }
        }

        [Column("eori_empfaenger", NullValueHandling.Include)]
        public string EoriEmpfaenger
        {
            get => _eoriEmpfaenger;
            set
            {
                _eoriEmpfaenger = value;
                OnPropertyChanged(nameof(EoriEmpfaenger));
            }
        }

        [Column("ust_id_absender", NullValueHandling.Include)]
        public string UstIdAbsender
        {
            get => _ustIdAbsender;
            set
            {
                _ustIdAbsender = value;
                OnPropertyChanged(nameof(UstIdAbsender));
            }
        }

        [Column("ust_id_empfaenger", NullValueHandling.Include)]
        public string UstIdEmpfaenger
        {
            get => _ustIdEmpfaenger;
            set
            {
                _ustIdEmpfaenger = value;
                OnPropertyChanged(nameof(UstIdEmpfaenger));
            }
        }

        [Column("ioss_nummer", NullValueHandling.Include)]
        public string IossNummer
        {
            get => _iossNummer;
            set
            {
                _iossNummer = value;
                OnPropertyChanged(nameof(IossNummer));
            }
        }

        [Column("incoterm", NullValueHandling.Include)]
        public string Incoterm
        {
            get => _incoterm;
            set
            {
                _incoterm = value;
                OnPropertyChanged(nameof(Incoterm));
            }
        }

        [Column("ausfuhranmeldung_nr", NullValueHandling.Include)]
        public string AusfuhranmeldungNr
        {
            get => _ausfuhranmeldungNr;
            set
            {
                _ausfuhranmeldungNr = value;
                OnPropertyChanged(nameof(AusfuhranmeldungNr));
            }
        }

        [Column("ist_ausfuhrlieferung", NullValueHandling.Include)]
        public bool IstAusfuhrlieferung
        {
            get => _istAusfuhrlieferung;
            set
            {
                _istAusfuhrlieferung = value;
                OnPropertyChanged(nameof(IstAusfuhrlieferung));
            }
        }

        [Column("bewilligungsnummer", NullValueHandling.Include)]
        public string Bewilligungsnummer
        {
            get => _bewilligungsnummer;
            set
            {
                _bewilligungsnummer = value;
                OnPropertyChanged(nameof(Bewilligungsnummer));
            }
        }

        [Column("attest_nummer", NullValueHandling.Include)]
        public string AttestNummer
        {
            get => _attestNummer;
            set
            {
                _attestNummer = value;
                OnPropertyChanged(nameof(AttestNummer));
            }
        }

        /// <summary>
        /// This is the last mapped column; adding a column means adding a field, a property with a
        /// Column attribute and the same notify call.
        /// </summary>
        [Column("ursprungszollamt", NullValueHandling.Include)]
        public string Ursprungszollamt
        {
            get => _ursprungszollamt;
            set
            {
                _ursprungszollamt = value;
                OnPropertyChanged(nameof(Ursprungszollamt));
            }
        }
    }
}
