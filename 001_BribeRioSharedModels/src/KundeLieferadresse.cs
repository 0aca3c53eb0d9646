/*
 * Holds one named delivery address of a customer as a database row, and picks which of a
 * customer's addresses belongs to a document. The row raises a change notification from every
 * setter, so bound views refresh. A static helper turns the older delivery fields stored on the
 * customer record into a default row. A fixed set of labels marks names the program assigns
 * itself. KundeLieferadresseAuswahl resolves an address in a fixed order: stored id, then a match
 * on those older customer fields, then the default flag, then the first entry.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine benannte Lieferadresse eines Kunden (mehrere pro KundeId).
    /// Standardadresse: IstStandard = true.
    /// </summary>
    [Table("KundenLieferadressen")]
    public class KundeLieferadresse : BaseModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every property setter below raises this event with its own name, even when the new value
        /// equals the old one.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        private int _id;
        /// <summary>
        /// The false argument keeps Id out of inserts, so the database assigns it and the value
        /// stays 0 until the row is read back.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged("Id"); }
        }

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged("FirmaId"); }
        }

        private int _kundeId;
        [Column("KundeId")]
        public int KundeId
        {
            get => _kundeId;
            set { _kundeId = value; OnPropertyChanged("KundeId"); }
        }

        private string _bezeichnung = "";
        [Column("Bezeichnung")]
        public string Bezeichnung
        {
            get => _bezeichnung;
            set { _bezeichnung = value; OnPropertyChanged("Bezeichnung"); }
        }

        private string _name = "";
        [Column("Name")]
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged("Name"); }
        }

        private string _zusatz = "";
        [Column("Zusatz")]
        public string Zusatz
        {
            get => _zusatz;
            set { _zusatz = value; OnPropertyChanged("Zusatz"); }
        }

        private string _strasse = "";
        [Column("Strasse")]
        public string Strasse
        {
            get => _strasse;
            set { _strasse = value; OnPropertyChanged("Strasse"); }
        }

        private string _plz = "";
        [Column("PLZ")]
        public string PLZ
        {
            get => _plz;
            set { _plz = value; OnPropertyChanged("PLZ"); }
        }

        private string _ort = "";
        [Column("Ort")]
        public string Ort
        {
            get => _ort;
            set { _ort = value; OnPropertyChanged("Ort"); }
        }

        private string _land = "";
        [Column("Land")]
        public string Land
        {
            get => _land;
            set { _land = value; OnPropertyChanged("Land"); }
        }

        private string _ustIdNr = "";
        [Column("UstIdNr")]
        public string UstIdNr
        {
            get => _ustIdNr;
            set { _ustIdNr = value; OnPropertyChanged("UstIdNr"); }
        }

        private string _email = "";
        [Column("Email")]
        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged("Email"); }
        }

        private string _telefon = "";
        [Column("Telefon")]
        public string Telefon
        {
            get => _telefon;
            set { _telefon = value; OnPropertyChanged("Telefon"); }
        }

        private bool _istStandard;
        [Column("IstStandard")]
        public bool IstStandard
        {
            get => _istStandard;
            set { _istStandard = value; OnPropertyChanged("IstStandard"); }
        }

        private string _notiz = "";
        [Column("Notiz")]
        public string Notiz
        {
            get => _notiz;
            set { _notiz = value; OnPropertyChanged("Notiz"); }
        }

        private DateTime? _erstelldatum;
        [Column("Erstelldatum")]
        public DateTime? Erstelldatum
        {
            get => _erstelldatum;
            set { _erstelldatum = value; OnPropertyChanged("Erstelldatum"); }
        }

        private DateTime? _aenderungsdatum;
        [Column("Aenderungsdatum")]
        public DateTime? Aenderungsdatum
        {
            get => _aenderungsdatum;
            set { _aenderungsdatum = value; OnPropertyChanged("Aenderungsdatum"); }
        }

        public KundeLieferadresse()
        {
        }

        /// <summary>Migriert die alten Lieferadress-Felder am Kunden als Standardzeile.</summary>
        public static KundeLieferadresse? AusKundeStandardLieferadresse(Kunde kunde, string bezeichnung = "Lieferadresse")
        {
            // A null customer yields null rather than an exception.
            if (kunde == null)
            {
                return null;
            }

            // Only the six address fields count here, so a customer with nothing but a VAT number
            // in the old fields gets no row.
            bool hatAdresse = !string.IsNullOrWhiteSpace(kunde.LieferName)
                || !string.IsNullOrWhiteSpace(kunde.LieferadresseStrasse)
                || !string.IsNullOrWhiteSpace(kunde.LieferadressePLZ)
                || !string.IsNullOrWhiteSpace(kunde.LieferadresseOrt)
                || !string.IsNullOrWhiteSpace(kunde.LieferadresseLand)
                || !string.IsNullOrWhiteSpace(kunde.LieferadresseZusatz);

            if (!hatAdresse)
            {
                return null;
            }

            // The new row is flagged as the default; Id, FirmaId and KundeId stay 0 because they
            // are not filled here. Null old fields become empty strings, matching the field
            // defaults.
            return new KundeLieferadresse
            {
                Bezeichnung = bezeichnung ?? "",
                Name = kunde.LieferName ?? "",
                Strasse = kunde.LieferadresseStrasse ?? "",
                PLZ = kunde.LieferadressePLZ ?? "",
                Ort = kunde.LieferadresseOrt ?? "",
                Land = kunde.LieferadresseLand ?? "",
                Zusatz = kunde.LieferadresseZusatz ?? "",
                UstIdNr = kunde.LieferadresseUstIdNr ?? "",
                IstStandard = true,
            };
        }

        /// <summary>
        /// Labels the program sets itself, in German, English and Russian; the comparer ignores
        /// case. It includes "Lieferadresse", the default label of the migration helper above, so
        /// migrated rows count as system labels.
        /// </summary>
        private static readonly HashSet<string> SystemBezeichnungen = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Standard (migriert)",
            "Lieferadresse",
            "eBay-Versandadresse",
            "Webshop-Versandadresse",
            "Neue Lieferadresse",
            "Lieferanschrift",
            "Bisherige Lieferadresse",
            "Previous delivery address",
            "Прежний адрес доставки",
            "Rechnungsadresse",
            "Invoice address",
            "Адрес для счетов",
        };

        public static bool IstSystemBezeichnung(string bezeichnung)
        {
            // The input is trimmed before lookup, so " lieferadresse " matches, while blank or
            // null input is never a system label.
            return !string.IsNullOrWhiteSpace(bezeichnung)
                && SystemBezeichnungen.Contains(bezeichnung.Trim());
        }

        /// <summary>
        /// Computed for display only; JsonIgnore keeps it out of the serialized row.
        /// </summary>
        [JsonIgnore]
        public string DisplayText
        {
            get
            {
                // Bezeichnung is used untrimmed when it has text; only the fallback Name is
                // trimmed.
                string titel = !string.IsNullOrWhiteSpace(Bezeichnung) ? Bezeichnung : (Name ?? "").Trim();
                // PLZ and Ort are joined with a space and trimmed, so a missing Ort leaves no
                // trailing blank; blank parts are then dropped before joining with commas.
                // Example: Strasse "Hauptstr. 1", PLZ "12345", Ort "", Land "" gives "Hauptstr. 1,
                // 12345".
                string ort = string.Join(", ", new[]
                {
                    Strasse,
                    string.Join(" ", new[] { PLZ, Ort }).Trim(),
                    Land
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

                // Four outcomes: placeholder when both parts are blank, either part alone, or both
                // joined by a dash.
                if (string.IsNullOrWhiteSpace(titel) && string.IsNullOrWhiteSpace(ort))
                {
                    return "(leer)";
                }

                if (string.IsNullOrWhiteSpace(titel))
                {
                    return ort;
                }

                if (string.IsNullOrWhiteSpace(ort))
                {
                    return titel;
                }

                return titel + " – " + ort;
            }
        }
    }

    /// <summary>
    /// Waehlt die passende Lieferadresse zu einem Beleg.
    /// </summary>
    public static class KundeLieferadresseAuswahl
    {
        /// <param name="bisherigeLieferadresseId">FK am Beleg; 0 wenn noch kein Lieferadresse-Feld (Altdaten).</param>
        public static KundeLieferadresse? Waehle(
            IEnumerable<KundeLieferadresse> lieferadressen,
            int bisherigeLieferadresseId,
            Kunde kunde)
        {
            // A null list is treated as empty and null entries are removed, so every later step
            // can read members without checks; an empty list ends with null.
            var liste = (lieferadressen ?? Enumerable.Empty<KundeLieferadresse>())
                .Where(a => a != null)
                .ToList();

            // An id of 0 or below, as on older documents, skips the id lookup.
            if (bisherigeLieferadresseId > 0)
            {
                // Rows not yet saved have Id 0 and are excluded so they never match by id.
                var nachId = liste.FirstOrDefault(a => a.Id > 0 && a.Id == bisherigeLieferadresseId);
                if (nachId != null)
                {
                    return nachId;
                }
            }

            // The helper also ensures the customer is not null, so the lambda below can read its
            // fields.
            if (HatLegacyLieferadresse(kunde))
            {
                // All six fields must match after trimming and ignoring case; the row's Name is
                // compared, and Bezeichnung only when Name is null. The first match in list order
                // wins when duplicates exist.
                var nachKundenfeldern = liste.FirstOrDefault(a =>
                    string.Equals((a.Name ?? a.Bezeichnung ?? string.Empty).Trim(),
                        (kunde.LieferName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((a.Strasse ?? string.Empty).Trim(),
                        (kunde.LieferadresseStrasse ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((a.PLZ ?? string.Empty).Trim(),
                        (kunde.LieferadressePLZ ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((a.Ort ?? string.Empty).Trim(),
                        (kunde.LieferadresseOrt ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((a.Land ?? string.Empty).Trim(),
                        (kunde.LieferadresseLand ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals((a.Zusatz ?? string.Empty).Trim(),
                        (kunde.LieferadresseZusatz ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

                if (nachKundenfeldern != null)
                {
                    return nachKundenfeldern;
                }
            }

            // Without a match, the first row flagged as default is taken.
            var standard = liste.FirstOrDefault(a => a.IstStandard);
            if (standard != null)
            {
                return standard;
            }

            // Last resort: the first row at all, or null for an empty list.
            return liste.FirstOrDefault();
        }

        /// <summary>
        /// Checks the same six customer fields as the migration helper, so both agree on whether
        /// older address data exists.
        /// </summary>
        private static bool HatLegacyLieferadresse(Kunde kunde)
        {
            return kunde != null && (
                !string.IsNullOrWhiteSpace(kunde.LieferName) ||
                !string.IsNullOrWhiteSpace(kunde.LieferadresseStrasse) ||
                !string.IsNullOrWhiteSpace(kunde.LieferadressePLZ) ||
                !string.IsNullOrWhiteSpace(kunde.LieferadresseOrt) ||
                !string.IsNullOrWhiteSpace(kunde.LieferadresseLand) ||
                !string.IsNullOrWhiteSpace(kunde.LieferadresseZusatz));
        }
    }
}
