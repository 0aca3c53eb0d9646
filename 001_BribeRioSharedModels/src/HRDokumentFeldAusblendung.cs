/*
 * Maps one row of the HR_DokumentFeldAusblendungen table, which links a company, an employee and a
 * template by their integer ids and holds nothing else. Each setter compares the new value with
 * its backing field. It assigns and raises PropertyChanged only when the value really differs, so
 * reassigning the same id raises no notification.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("HR_DokumentFeldAusblendungen")]
    public class HrDokumentFeldAusblendung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        private int vorlage_id;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Passing false keeps Id out of insert payloads, so a new row gets its key from the
        /// database and an unsaved instance reads 0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id 
        { 
            get { return this.id; } 
            set 
            { 
                if (this.id != value)
                {
                    this.id = value; 
                    this.OnPropertyChanged("Id");
                }
            }
        }

        [Column("firma_id")] 
        public int Firma_Id 
        { 
            get { return this.firma_id; } 
            set 
            { 
                if (this.firma_id != value)
                {
                    this.firma_id = value; 
                    this.OnPropertyChanged("Firma_Id");
                }
            }
        }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId 
        { 
            get { return this.mitarbeiter_id; } 
            set 
            { 
                if (this.mitarbeiter_id != value)
                {
                    this.mitarbeiter_id = value; 
                    this.OnPropertyChanged("MitarbeiterId");
                }
            }
        }

        [Column("vorlage_id")] 
        public int VorlageId 
        { 
            get { return this.vorlage_id; } 
            set 
            { 
                if (this.vorlage_id != value)
                {
                    this.vorlage_id = value; 
                    this.OnPropertyChanged("VorlageId");
                }
            }
        }
    }
}
