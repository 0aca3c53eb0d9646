/*
 * A Supabase Postgrest model in which each property is bound to a column of the oss_audit_log
 * table through its attribute. Entries of this type are produced by OssAuditProtokoll.Eintrag, for
 * example when a line's tax category is overridden or the override is reverted. ToString renders
 * one entry as a single log line.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ein Eintrag des Aufbewahrungsprotokolls (oss_audit_log).
    ///
    /// Manuelle Korrekturen und Steuerentscheidungen werden rueckverfolgbar erfasst:
    /// wann, wer, was, alter/neuer Wert, Begruendung (§147 AO, GoBD).
    /// </summary>
    [Table("oss_audit_log")]
    public class OssAuditEintrag : BaseModel
    {
        /// <summary>
        /// The false flag keeps Id out of insert payloads, so the database assigns the key.
        /// </summary>
        [PrimaryKey("id", false)] public long Id { get; set; }

        [Column("firma_id")] public int FirmaId { get; set; }

        /// <summary>UTC.</summary>
        [Column("zeitpunkt")] public DateTime Zeitpunkt { get; set; }

        [Column("benutzer")] public string Benutzer { get; set; }

        [Column("aktion")] public string Aktion { get; set; } = "Unbekannt";

        [Column("entitaets_typ")] public string EntitaetsTyp { get; set; } = string.Empty;

        [Column("entitaets_id")] public string EntitaetsId { get; set; }

        [Column("feld")] public string? Feld { get; set; }

        [Column("alt_wert")] public string? AltWert { get; set; }

        [Column("neu_wert")] public string? NeuWert { get; set; }

        [Column("begruendung")] public string? Begruendung { get; set; }

        /// <summary>Quelle des geaenderten Werts.</summary>
        [Column("quelle")] public string Quelle { get; set; } = "UI";

        [Column("regel_version")] public string? RegelVersion { get; set; }

        /// <summary>
        /// Appends a literal "Z" without checking Zeitpunkt.Kind, so the text is correct only for
        /// UTC values. Example output: "2024-… 10:05:00Z Aktion Belegposition#A1 Feld: alt -&gt;
        /// neu (user)".
        /// </summary>
        public override string ToString()
        {
            return
                $"{Zeitpunkt:yyyy-MM-dd HH:mm:ss}Z {Aktion} {EntitaetsTyp}#{EntitaetsId} {Feld}: {AltWert} -> {NeuWert} ({Benutzer})";
        }
    }
}
