/*
 * Holds the AutomaNet integration settings of one firma in table automanet_konfiguration. It
 * covers whether the integration is active, which articles take part, the base URL, the API key
 * columns, the default currency and condition, delivery days and a webshop URL template. It also
 * stores the outcome of the last connection test.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Integrationen.AutomaNet
{
    [Table("automanet_konfiguration")]
    public class AutomaNetKonfiguration : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        [Column("alle_artikel_einbeziehen")]
        public bool AlleArtikelEinbeziehen { get; set; }

        /// <summary>
        /// The key is held in two nullable columns, ApiKeyChiffre and ApiKeyMaske, so a
        /// configuration row can exist without any key.
        /// </summary>
        [Column("api_key_chiffre")]
        public string? ApiKeyChiffre { get; set; }

        [Column("api_key_maske")]
        public string? ApiKeyMaske { get; set; }

        [Column("basis_url")]
        public string? BasisUrl { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; }

        [Column("geaendert_von")]
        public string? GeaendertVon { get; set; }

        [Column("letzter_test_meldung")]
        public string? LetzterTestMeldung { get; set; }

        /// <summary>
        /// LetzterTestOk is false by default and LetzterTestUtc stays null until a test is
        /// recorded; read both together with LetzterTestMeldung.
        /// </summary>
        [Column("letzter_test_ok")]
        public bool LetzterTestOk { get; set; }

        [Column("letzter_test_utc")]
        public DateTime? LetzterTestUtc { get; set; }

        [Column("lieferzeit_tage")]
        public int LieferzeitTage { get; set; }

        [Column("nur_mit_bestand")]
        public bool NurMitBestand { get; set; }

        [Column("standard_waehrung")]
        public string? StandardWaehrung { get; set; }

        [Column("standard_zustand")]
        public string? StandardZustand { get; set; }

        [Column("webshop_url_vorlage")]
        public string? WebshopUrlVorlage { get; set; }
    }
}
