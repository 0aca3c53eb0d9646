using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Ein Lagerort als Teil des Umfangs einer Kampagne - spiegelt Tabelle
    /// <c>inventur_kampagne_plaetze</c>.
    ///
    /// Der Umfang wird bei der <b>Freigabe</b> festgehalten, nicht beim Anlegen der Kampagne:
    /// was zwischen Vorbereitung und Freigabe am Regal passiert (Umraeumen, neue Artikel),
    /// soll die Kampagne nicht still nachziehen.
    /// </summary>
    [Table("inventur_kampagne_plaetze")]
    public sealed class InventurKampagnePlatz : BaseModel
    {
        [PrimaryKey("id", shouldInsert: false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("kampagne_id")]
        public int KampagneId { get; set; }

        [Column("lagerort_id")]
        public int LagerortId { get; set; }

        [Column("aufgenommen_am")]
        public DateTime AufgenommenAm { get; set; }

        /// <summary>Flache Kopie.</summary>
        public InventurKampagnePlatz Kopie() => (InventurKampagnePlatz)MemberwiseClone();
    }

    /// <summary>Zuweisung eines Lagerorts der Kampagne an ein Team-Mitglied.</summary>
    [Table("inventur_kampagne_plaetze")]
    public sealed class InventurKampagnePlatzZuweisung : BaseModel
    {
        [PrimaryKey("id", shouldInsert: false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("kampagne_id")]
        public int KampagneId { get; set; }

        [Column("lagerort_id")]
        public int LagerortId { get; set; }

        /// <summary><c>null</c> = nicht zugeteilt; ist eine Person gesetzt, muss es eine aus dem Team sein.</summary>
        [Column("person_id")]
        public int? PersonId { get; set; }

        /// <summary>
        /// Shallow copy, safe to edit without changing the original since every field is a value
        /// type.
        /// </summary>
        public InventurKampagnePlatzZuweisung Kopie() => (InventurKampagnePlatzZuweisung)MemberwiseClone();
    }
}
