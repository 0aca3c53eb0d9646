/*
 * Holds one contact person of a customer as a database row and derives display names from
 * salutation and name parts. Each setter raises a change notification, and the salutation and name
 * setters also notify the derived name properties, so bound views refresh them. The derived
 * properties are excluded from JSON, so they are never written back to the table. AnschriftName
 * gives the form for a letter's address block, NameMitAnrede the plain title form.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using System;

namespace BribeRio.SharedModels
{
    [Table("KundenAnsprechpartner")]
    public class KundenAnsprechpartner : BaseModel, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        private int _id;
        /// <summary>
        /// The false argument keeps Id out of inserts, so the database assigns it.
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

        private string _anrede = "";
        /// <summary>
        /// Anrede does not notify FullName because FullName ignores the salutation.
        /// </summary>
        [Column("Anrede")] public string Anrede { get => _anrede; set { _anrede = value; OnPropertyChanged("Anrede"); OnPropertyChanged("AnschriftName"); OnPropertyChanged("NameMitAnrede"); } }

        private string _vorname = "";
        /// <summary>
        /// Vorname and Nachname feed all three derived names, so each of them is notified.
        /// </summary>
        [Column("Vorname")] public string Vorname { get => _vorname; set { _vorname = value; OnPropertyChanged("Vorname"); OnPropertyChanged("FullName"); OnPropertyChanged("AnschriftName"); OnPropertyChanged("NameMitAnrede"); } }

        private string _nachname = "";
        [Column("Nachname")] public string Nachname { get => _nachname; set { _nachname = value; OnPropertyChanged("Nachname"); OnPropertyChanged("FullName"); OnPropertyChanged("AnschriftName"); OnPropertyChanged("NameMitAnrede"); } }

        private string _position = "";
        [Column("Position")] public string Position { get => _position; set { _position = value; OnPropertyChanged("Position"); } }

        private string _email = "";
        [Column("Email")] public string Email { get => _email; set { _email = value; OnPropertyChanged("Email"); } }

        private string _telefon = "";
        [Column("Telefon")] public string Telefon { get => _telefon; set { _telefon = value; OnPropertyChanged("Telefon"); } }

        private string _mobil = "";
        [Column("Mobil")] public string Mobil { get => _mobil; set { _mobil = value; OnPropertyChanged("Mobil"); } }

        private bool _istStandard;
        [Column("IstStandard")] public bool IstStandard { get => _istStandard; set { _istStandard = value; OnPropertyChanged("IstStandard"); } }

        private string _zustaendigkeit = "";
        [Column("Zustaendigkeit")] public string Zustaendigkeit { get => _zustaendigkeit; set { _zustaendigkeit = value; OnPropertyChanged("Zustaendigkeit"); } }

        private string _notiz = "";
        [Column("Notiz")] public string Notiz { get => _notiz; set { _notiz = value; OnPropertyChanged("Notiz"); } }

        /// <summary>
        /// Trimming removes the gap when one part is empty, so only a Nachname gives just that
        /// name, and both empty give "".
        /// </summary>
        [JsonIgnore]
        public string FullName => (Vorname + " " + Nachname).Trim();

        /// <summary>
        /// Vollständiger Name mit Anrede für die Briefanschrift — „Herrn …" / „Frau …",
        /// ohne Anrede nur der Name.
        /// </summary>
        [JsonIgnore]
        public string AnschriftName
        {
            get
            {
                var name = FullName;
                // Without a name the salutation alone is never shown.
                if (string.IsNullOrWhiteSpace(name)) return "";
                // Trimming and lowercasing let " HERR " or "Herrn" match the cases below.
                var anrede = (Anrede ?? "").Trim().ToLowerInvariant();
                // Both "herr" and "herrn" produce "Herrn" for the address line; any other
                // salutation, such as a title, is dropped and only the name remains.
                return anrede switch
                {
                    "herr"  => $"Herrn {name}",
                    "herrn" => $"Herrn {name}",
                    "frau"  => $"Frau {name}",
                    _       => name
                };
            }
        }

        /// <summary>Name mit Titel wie beim Kunden: „Herr …" / „Frau …", sonst nur der Name.</summary>
        [JsonIgnore]
        public string NameMitAnrede
        {
            get
            {
                var name = FullName;
                if (string.IsNullOrWhiteSpace(name)) return "";
                var anrede = (Anrede ?? "").Trim().ToLowerInvariant();
                // Same input rules as AnschriftName, but both "herr" and "herrn" produce "Herr",
                // the form used when naming the person.
                return anrede switch
                {
                    "herr"  => $"Herr {name}",
                    "herrn" => $"Herr {name}",
                    "frau"  => $"Frau {name}",
                    _       => name
                };
            }
        }
    }
}
