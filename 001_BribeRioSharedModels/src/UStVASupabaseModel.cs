/*
 * Maps a stored VAT return to the ust_voranmeldung table and converts it from and to UStVAModel.
 * FromModel copies each key and amount one to one and turns Zeitraum and Status into member names;
 * ToModel parses those names back. The Kz properties carry short names here, while UStVAModel
 * spells each one out. A new form code therefore needs a column here and a line in both
 * converters.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine gespeicherte Umsatzsteuer-Voranmeldung in der Tabelle ust_voranmeldung (dieselben Spalten wie auf
    /// dem SQL Server). Zeitraum und Status stehen als Namen der Enum-Werte in der Tabelle.
    /// </summary>
    [Table("ust_voranmeldung")]
    public class UStVASupabaseModel : BaseModel
    {
        /// <summary>
        /// The false argument keeps id out of inserted values, even though FromModel copies Id from
        /// the model.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        [Column("jahr")]
        public int Jahr { get; set; }

        [Column("periode")]
        public int Periode { get; set; }

        /// <summary>
        /// Stored as the member name, for example Vierteljaehrlich. ToModel parses it with
        /// case-sensitive matching, so text that differs only in case falls back to the default.
        /// </summary>
        [Column("zeitraum")]
        public string Zeitraum { get; set; } = string.Empty;

        /// <summary>
        /// Follows the same scheme as Zeitraum: written with ToString and read back with Entwurf as
        /// the fallback.
        /// </summary>
        [Column("status")]
        public string Status { get; set; } = string.Empty;

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("kz81")]
        public decimal Kz81 { get; set; }

        [Column("kz86")]
        public decimal Kz86 { get; set; }

        [Column("kz35")]
        public decimal Kz35 { get; set; }

        [Column("kz41")]
        public decimal Kz41 { get; set; }

        [Column("kz43")]
        public decimal Kz43 { get; set; }

        /// <summary>
        /// Filled from Kz83_UStAus19, while kz83_zahllast takes Kz83_ZahlbareUSt; the two share the
        /// code 83 but never the column.
        /// </summary>
        [Column("kz83_ust")]
        public decimal Kz83Ust { get; set; }

        [Column("kz84_ust")]
        public decimal Kz84Ust { get; set; }

        [Column("kz66")]
        public decimal Kz66 { get; set; }

        [Column("kz67")]
        public decimal Kz67 { get; set; }

        [Column("kz83_zahllast")]
        public decimal Kz83Zahllast { get; set; }

        /// <summary>
        /// The column is named version, while the property is named SpeicherVersion to match the
        /// name in UStVAModel.
        /// </summary>
        [Column("version")]
        public int SpeicherVersion { get; set; }

        /// <summary>
        /// Nullable and copied unchanged in both directions, so a null form state stays null.
        /// </summary>
        [Column("formular_stand_json")]
        public string? FormularStandJson { get; set; }

        /// <summary>
        /// A return with Zeitraum Vierteljaehrlich and Status Entwurf is written as the texts
        /// "Vierteljaehrlich" and "Entwurf", which ToModel turns back into the same members.
        /// </summary>
        public static UStVASupabaseModel FromModel(UStVAModel m) => new()
        {
            Id = m.Id,
            FirmaId = m.FirmaId,
            UserId = m.UserId,
            Jahr = m.Jahr,
            Periode = m.Periode,
            Zeitraum = m.Zeitraum.ToString(),
            Status = m.Status.ToString(),
            ErstelltAm = m.ErstelltAm,
            Kz81 = m.Kz81_StpflichtigeUmsaetze19,
            Kz86 = m.Kz86_StpflichtigeUmsaetze7,
            Kz35 = m.Kz35_StpflichtigeUmsaetze0,
            Kz41 = m.Kz41_InnergemeinschaftlicheLieferungen,
            Kz43 = m.Kz43_Ausfuhrlieferungen,
            Kz83Ust = m.Kz83_UStAus19,
            Kz84Ust = m.Kz84_UStAus7,
            Kz66 = m.Kz66_VorsteuerRechnungen,
            Kz67 = m.Kz67_VorsteuerEinfuhr,
            Kz83Zahllast = m.Kz83_ZahlbareUSt,
            SpeicherVersion = m.SpeicherVersion,
            FormularStandJson = m.FormularStandJson,
        };

        /// <summary>Unbekannte Namen von Zeitraum und Status fallen auf vierteljährlich und Entwurf zurück.</summary>
        public UStVAModel ToModel() => new()
        {
            Id = Id,
            FirmaId = FirmaId,
            UserId = UserId,
            Jahr = Jahr,
            Periode = Periode,
            Zeitraum = Enum.TryParse<UStVAZeitraum>(Zeitraum, out var zeitraum) ? zeitraum : UStVAZeitraum.Vierteljaehrlich,
            Status = Enum.TryParse<UStVAStatus>(Status, out var status) ? status : UStVAStatus.Entwurf,
            ErstelltAm = ErstelltAm,
            Kz81_StpflichtigeUmsaetze19 = Kz81,
            Kz86_StpflichtigeUmsaetze7 = Kz86,
            Kz35_StpflichtigeUmsaetze0 = Kz35,
            Kz41_InnergemeinschaftlicheLieferungen = Kz41,
            Kz43_Ausfuhrlieferungen = Kz43,
            Kz83_UStAus19 = Kz83Ust,
            Kz84_UStAus7 = Kz84Ust,
            Kz66_VorsteuerRechnungen = Kz66,
            Kz67_VorsteuerEinfuhr = Kz67,
            Kz83_ZahlbareUSt = Kz83Zahllast,
            SpeicherVersion = SpeicherVersion,
            FormularStandJson = FormularStandJson,
        };
    }
}
