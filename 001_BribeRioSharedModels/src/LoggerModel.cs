/*
 * Carries one activity log entry of the Logger table: when it happened, which user and company,
 * which module, action and object id, and a description. Icon and BenutzerName are JSON-ignored,
 * so they are display values set in memory and never written to or read from the table. Every
 * setter assigns the value and raises PropertyChanged with a hard-coded name string, without
 * checking whether the value changed.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("Logger")]
    public class LoggerModel : BaseModel, INotifyPropertyChanged
    {

        /// <summary>
        /// The fields have no initializers, so the strings stay null and the id, date and Guid
        /// fields hold their default values until set.
        /// </summary>
        int id;
        DateTime datum;
        Guid userid;
        int firmaId;
        string modul;
        int objektid;
        string aktion;
        string beschreibung;
        string icon;
        string benutzerName;

        /// <summary>
        /// The public name ID differs from the column "id", and the attribute does the mapping. The
        /// key is not inserted, so the database supplies it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int ID
        {
            get => id;
            set
            {
                id = value;

                // The literal must match the property name exactly for bindings to react, so
                // renaming ID means changing this string too.
                OnPropertyChanged("ID");
            }
        }


        /// <summary>
        /// Datum maps to the created_at column, so a loaded entry's time comes from that column.
        /// </summary>
        [Column("created_at")]
        public DateTime Datum
        {
            get => datum;
            set
            {
                datum = value;

                OnPropertyChanged("Datum");
            }
        }
        [Column("modul")]
        public string Modul
        {
            get => modul;
            set
            {
                modul = value;
                OnPropertyChanged("Modul");
            }
        }

        [Column("aktion")]
        public string Aktion
        {
            get => aktion;

            set
            {
                aktion = value;

                OnPropertyChanged("Aktion");
            }
        }
        
        [Column("objekt_id")]
        public int ObjektID
        {
            get => objektid;

            set
            {
                objektid = value;

                OnPropertyChanged("ObjektID");
            }
        }


        [Column("user_id")]
        public Guid UserID
        {
            get => userid;

            set
            {
                userid = value;

                OnPropertyChanged("UserID");
            }
        }

        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaId;

            set
            {
                firmaId = value;

                OnPropertyChanged("FirmaID");
            }
        }

        [Column("beschreibung")]
        public string Beschreibung
        {
            get => beschreibung;
            set
            {
                beschreibung = value;

                OnPropertyChanged("Beschreibung");
            }
        }

        [JsonIgnore]
        public string Icon
        {
            get => icon;

            set
            {
                icon = value;

                OnPropertyChanged("Icon");
            }
        }

        [JsonIgnore]
        public string BenutzerName
        {
            get => benutzerName;

            set
            {
                benutzerName = value;

                OnPropertyChanged("BenutzerName");
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when no handler is subscribed, which avoids a
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
