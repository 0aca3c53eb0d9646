using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Die OSS-Konfiguration einer Firma (Tabelle oss_konfiguration, eine Zeile je Firma). Hält das OSS-Register
    /// der Firma als JSON, den Schwellenstand, die Niederlassungen, die Vier-Augen-Pflicht und den Änderer.
    /// </summary>
    [Table("oss_konfiguration")]
    public class OssKonfiguration : BaseModel
    {
        /// <summary>Aktuelle Schemaversion der Konfiguration.</summary>
        public const int AktuelleSchemaVersion = 1;

        /// <summary>
        /// The id is not sent on insert, so the database assigns it. Every other column except
        /// vier_augen_pflicht is written on insert and update, with nulls sent rather than omitted,
        /// so an unset JSON string is written as null. GeaendertAm defaults to the moment the
        /// object is created, not the moment it is saved. New objects start with OSS inactive,
        /// OssUnion as the procedure and the current schema version.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        /// <summary>Firma, für die diese OSS-Konfiguration gilt (eine Zeile je Firma).</summary>
        [Column("firma_id", NullValueHandling.Include, false, false)]
        public int FirmaId { get; set; }

        /// <summary>Ob die OSS-Erfassung für die Firma aktiv ist.</summary>
        [Column("oss_aktiv", NullValueHandling.Include, false, false)]
        public bool OssAktiv { get; set; } = false;

        /// <summary>Zu meldendes Verfahren – standardmäßig <c>"OssUnion"</c>.</summary>
        [Column("verfahren", NullValueHandling.Include, false, false)]
        public string Verfahren { get; set; } = "OssUnion";

        /// <summary>Schemaversion dieser Konfiguration (<see cref="AktuelleSchemaVersion"/>).</summary>
        [Column("schema_version", NullValueHandling.Include, false, false)]
        public int SchemaVersion { get; set; } = AktuelleSchemaVersion;

        /// <summary>Das Register: alle OSS-Orte der Firma als JSON.</summary>
        [Column("registrierungen_json", NullValueHandling.Include, false, false)]
        public string RegistrierungenJson { get; set; }

        /// <summary>Der Schwellenstand als JSON.</summary>
        [Column("schwellenstand_json", NullValueHandling.Include, false, false)]
        public string SchwellenstandJson { get; set; }

        /// <summary>Die Feststellungen zu den Niederlassungen als JSON.</summary>
        [Column("niederlassungen_json", NullValueHandling.Include, false, false)]
        public string NiederlassungenJson { get; set; }

        /// <summary>
        /// Vier-Augen-Pflicht des OSS-Tabs: der Erfasser reicht ein, ein zweiter gibt frei. Wird beim Einfügen
        /// und Aktualisieren nicht mitgeschrieben.
        /// </summary>
        [Column("vier_augen_pflicht", NullValueHandling.Include, true, true)]
        public bool VierAugenPflicht { get; set; }

        /// <summary>Wann zuletzt gespeichert (UTC).</summary>
        [Column("geaendert_am", NullValueHandling.Include, false, false)]
        public DateTime GeaendertAm { get; set; } = DateTime.UtcNow;

        /// <summary>Wer zuletzt gespeichert hat.</summary>
        [Column("geaendert_von", NullValueHandling.Include, false, false)]
        public string GeaendertVon { get; set; }
    }
}
