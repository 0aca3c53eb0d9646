/*
 * Maps a dunning entry between the app's MahnungModel and a row of the Postgrest table
 * "mahnungen", so the Supabase client can read and write it. FromModel builds the row before
 * saving, and ToModel turns a loaded row back into the model. Calendar dates go through
 * PostgrestKalendertag in both directions: Senden on the way out and Lesen on the way in. Text
 * fields are shaped at this boundary. The model keeps an empty string where the row keeps null for
 * the sending channel, and the status travels as the enum member's name.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace BribeRio.SharedModels
{
    [Supabase.Postgrest.Attributes.Table("mahnungen")]
    public class MahnungVersandSupabaseModel : BaseModel
    {
        /// <summary>
        /// With shouldInsert set to false, the client leaves id out of inserts, so a new row gets
        /// its key from the database rather than from the value in Id.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("beleg_id")]
        public int BelegId { get; set; }

        /// <summary>
        /// Nullable here, unlike BelegId, so a row can carry no customer id at all.
        /// </summary>
        [Column("kunden_id")]
        public int? KundenId { get; set; }

        [Column("kunden_name")]
        public string KundenName { get; set; } = string.Empty;

        [Column("rechnungs_nr")]
        public string RechnungsNr { get; set; } = string.Empty;

        [Column("rechnungsdatum")]
        public DateTime Rechnungsdatum { get; set; }

        [Column("faelligkeitsdatum")]
        public DateTime Faelligkeitsdatum { get; set; }

        [Column("offener_betrag")]
        public decimal OffenerBetrag { get; set; }

        [Column("mahn_gebuehr")]
        public decimal MahnGebuehr { get; set; }

        [Column("mahn_stufe")]
        public int MahnStufe { get; set; }

        [Column("mahn_datum")]
        public DateTime MahnDatum { get; set; }

        [Column("versand_datum")]
        public DateTime? VersandDatum { get; set; }

        [Column("mahnbeleg_id")]
        public int? MahnbelegId { get; set; }

        [Column("versand_kanal")]
        public string? VersandKanal { get; set; }

        /// <summary>
        /// Holds the MahnStatus member name as text, and a new instance starts as the name of
        /// Offen. ToModel maps any text that does not parse back to Offen.
        /// </summary>
        [Column("status")]
        public string Status { get; set; } = nameof(MahnStatus.Offen);

        [Column("notiz")]
        public string Notiz { get; set; } = string.Empty;

        [Column("zahlungsfrist")]
        public DateTime? Zahlungsfrist { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        /// <summary>
        /// Blank or whitespace-only channels become null and other channels are trimmed, so " Email
        /// " is stored as "Email". ToModel turns null back into an empty string, so a blank channel
        /// round-trips as empty.
        /// </summary>
        public static MahnungVersandSupabaseModel FromModel(MahnungModel m) => new()
        {
            Id             = m.Id,
            BelegId        = m.BelegId,
            KundenId       = m.KundenId,
            KundenName     = m.KundenName,
            RechnungsNr    = m.RechnungsNr,
            Rechnungsdatum = PostgrestKalendertag.Senden(m.Rechnungsdatum),
            Faelligkeitsdatum = PostgrestKalendertag.Senden(m.Faelligkeitsdatum),
            OffenerBetrag  = m.OffenerBetrag,
            MahnGebuehr    = m.MahnGebuehr,
            MahnStufe      = m.MahnStufe,
            MahnDatum      = PostgrestKalendertag.Senden(m.MahnDatum),
            VersandDatum   = PostgrestKalendertag.Senden(m.VersandDatum),
            MahnbelegId    = m.MahnbelegId,
            VersandKanal   = string.IsNullOrWhiteSpace(m.VersandKanal) ? null : m.VersandKanal.Trim(),
            Status         = m.Status.ToString(),
            Notiz          = m.Notiz,
            FirmaId        = m.FirmaId,
            UserId         = m.UserId,
        };

        /// <summary>Die Gegenrichtung zu FromModel; ein unbekannter Status-Text gilt als offen.</summary>
        public MahnungModel ToModel() => new()
        {
            Id             = Id,
            BelegId        = BelegId,
            KundenId       = KundenId,
            KundenName     = KundenName,
            RechnungsNr    = RechnungsNr,
            Rechnungsdatum = PostgrestKalendertag.Lesen(Rechnungsdatum),
            Faelligkeitsdatum = PostgrestKalendertag.Lesen(Faelligkeitsdatum),
            OffenerBetrag  = OffenerBetrag,
            MahnGebuehr    = MahnGebuehr,
            MahnStufe      = MahnStufe,
            MahnDatum      = PostgrestKalendertag.Lesen(MahnDatum),
            VersandDatum   = VersandDatum is { } versand ? PostgrestKalendertag.Lesen(versand) : null,
            Zahlungsfrist  = Zahlungsfrist is { } frist ? PostgrestKalendertag.Lesen(frist) : null,
            MahnbelegId    = MahnbelegId,
            VersandKanal   = VersandKanal ?? string.Empty,
            Status         = Enum.TryParse<MahnStatus>(Status, out var status) ? status : MahnStatus.Offen,
            Notiz          = Notiz,
            FirmaId        = FirmaId,
            UserId         = UserId,
        };
    }
}
