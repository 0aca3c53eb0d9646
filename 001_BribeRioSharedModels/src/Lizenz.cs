/*
 * Represents one license row of the Lizenzen table, linking a license key and its validity period
 * to a user id and a company id. Unlike the other models here, each setter first compares with the
 * stored value and raises PropertyChanged only on a real change. Assigning the same value twice
 * therefore produces one notification.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("Lizenzen")]
    public class Lizenz : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// New instances start active, with a creation time taken in UTC rather than local time and
        /// empty type and key strings. gekauftAm and gültigBis start at DateTime.MinValue until
        /// they are set.
        /// </summary>
        private int id;
        private Guid userId;
        private string lizenzTyp = string.Empty;
        private DateTime gekauftAm;
        private DateTime gültigBis;
        private string stripeSessionId;
        private bool aktiv = true;
        private DateTime erstelltAm = DateTime.UtcNow;
        private string lizenzkey = string.Empty;
        private int firmaId;

        /// <summary>
        /// Column names in this class are lowercase snake case, including the key "id". The key is
        /// not inserted, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set { if (userId != value) { userId = value; OnPropertyChanged(nameof(UserId)); } }
        }

        [Column("lizenz_typ")]
        public string LizenzTyp
        {
            get => lizenzTyp;
            // For strings, != compares by value, so reassigning an equal string raises no
            // notification.
            set { if (lizenzTyp != value) { lizenzTyp = value; OnPropertyChanged(nameof(LizenzTyp)); } }
        }

        [Column("lizenzkey")]
        public string Lizenzkey
        {
            get => lizenzkey;
            set { if (lizenzkey != value) { lizenzkey = value; OnPropertyChanged(nameof(Lizenzkey)); } }
        }

        [Column("gekauft_am")]
        public DateTime GekauftAm
        {
            get => gekauftAm;
            set { if (gekauftAm != value) { gekauftAm = value; OnPropertyChanged(nameof(GekauftAm)); } }
        }

        [Column("gueltig_bis")]
        public DateTime GültigBis
        {
            get => gültigBis;
            set { if (gültigBis != value) { gültigBis = value; OnPropertyChanged(nameof(GültigBis)); } }
        }

        [Column("stripe_session_id")]
        public string StripeSessionId
        {
            get => stripeSessionId;
            set { if (stripeSessionId != value) { stripeSessionId = value; OnPropertyChanged(nameof(StripeSessionId)); } }
        }

        [Column("aktiv")]
        public bool Aktiv
        {
            get => aktiv;
            set { if (aktiv != value) { aktiv = value; OnPropertyChanged(nameof(Aktiv)); } }
        }

        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstelltAm;
            set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }

        // Firma ID für Zuordnung
        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set { if (firmaId != value) { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, 
                new PropertyChangedEventArgs(propertyName)
            );
        }
    }
}
