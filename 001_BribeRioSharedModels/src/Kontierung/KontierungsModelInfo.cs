/*
 * Maps one row of the kontierung_model_info table through Supabase Postgrest attributes. Each row
 * records, per firma, a model's type, storage path, sample count, accuracy, status, and training
 * and activation times. The class holds no logic of its own.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("kontierung_model_info")]
    public class KontierungsModelInfo : BaseModel
    {
        /// <summary>
        /// false as the second argument keeps the id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, so a row can exist without an accuracy value; the two timestamps are nullable
        /// as well.
        /// </summary>
        [Column("accuracy")]
        public decimal? Accuracy { get; set; }

        [Column("activated_at")]
        public DateTime? ActivatedAt { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("modell_typ")]
        public string ModellTyp { get; set; } = string.Empty;

        [Column("model_path")]
        public string ModelPath { get; set; } = string.Empty;

        [Column("sample_count")]
        public int SampleCount { get; set; }

        [Column("status")]
        public string Status { get; set; } = string.Empty;

        [Column("trained_at")]
        public DateTime? TrainedAt { get; set; }
    }
}
