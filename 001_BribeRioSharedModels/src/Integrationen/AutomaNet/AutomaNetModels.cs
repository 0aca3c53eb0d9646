using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Integrationen.AutomaNet
{
    /// <summary>
    /// Sync-Tabelle mit einer Zeile pro (Firma, Produkt).
    /// </summary>
    [Table("automanet_produkt_sync")]
    public class AutomaNetProduktSync : BaseModel
    {
        /// <summary>
        /// false keeps the id out of inserts, so the database has to assign it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        /// <summary>Rohwert des Status — bitte über <see cref="Status"/> zugreifen</summary>
        [Column("status")]
        public int StatusWert { get; set; }

        /// <summary>
        /// Typisierter Sync-Status — bildet unbekannte Rohwerte auf <see cref="AutomaNetSyncStatus.Unbekannt"/> ab
        /// </summary>
        [JsonIgnore]
        public AutomaNetSyncStatus Status
        {
            // Raw values outside the enum, such as 9, read as Unbekannt, so IstOffen is false for
            // them and they are never treated as open work.
            get => Enum.IsDefined(typeof(AutomaNetSyncStatus), StatusWert) ? (AutomaNetSyncStatus)StatusWert : AutomaNetSyncStatus.Unbekannt;
            // Any cast value is stored as is, so an undefined value set here reads back as
            // Unbekannt.
            set => StatusWert = (int)value;
        }

        [Column("letzter_erfolg_utc")]
        public DateTime? LetzterErfolgUtc { get; set; }

        [Column("letzter_fehler")]
        public string LetzterFehler { get; set; } = "";

        /// <summary>Letzte bei automa.net bestätigte Menge</summary>
        [Column("letzte_menge")]
        public int? LetzteMenge { get; set; }

        /// <summary>Anzahl bisher gemachter Synchronisations-Versuche</summary>
        [Column("versuche")]
        public int Versuche { get; set; }

        /// <summary>Früheste (UTC) Zeit für den nächsten Versuch</summary>
        [Column("naechster_versuch_utc")]
        public DateTime? NaechsterVersuchUtc { get; set; }

        [Column("offer_id")]
        public string OfferId { get; set; } = "";

        [Column("nutzdaten_hash")]
        public string NutzdatenHash { get; set; } = "";

        [Column("artikel_nr")]
        public string ArtikelNr { get; set; } = "";

        [Column("mpn")]
        public string Mpn { get; set; } = "";

        /// <summary>
        /// Set once when the object is created; nothing here updates it on later changes.
        /// </summary>
        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

        /// <summary>Ob ein bei automa.net hochzuladender/zu löschender/zu korrigierender Zustand vorliegt</summary>
        [JsonIgnore]
        public bool IstOffen => Status is (AutomaNetSyncStatus.Ausstehend or AutomaNetSyncStatus.Fehlgeschlagen or AutomaNetSyncStatus.LoeschenAusstehend);
    }
}
