/*
 * Maps a row of lagerplatz_inventuren: one inventory session of a storage location. It records the
 * session's number, type and status, who started, checked and closed it and when, its position
 * counters and a closing error text. Type and status are int columns exposed as enums through cast
 * properties marked JsonIgnore, so only the int values are serialized. Anzeige gives a display
 * label that falls back to the id.
 */
using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("lagerplatz_inventuren")]
    public class LagerplatzInventur : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("abgeschlossen_am")]
        public DateTime? AbgeschlossenAm { get; set; }

        /// <summary>
        /// Not nullable, unlike AbgeschlossenAm, so an unset value reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        [Column("abschluss_versucht_am")]
        public DateTime AbschlussVersuchtAm { get; set; }

        /// <summary>
        /// An empty or whitespace number shows the id instead: Id 42 with no number gives "#42".
        /// </summary>
        [JsonIgnore]
        public string Anzeige => string.IsNullOrWhiteSpace(InventurNummer) ? $"#{Id}" : InventurNummer;

        [Column("bemerkung")]
        public string Bemerkung { get; set; } = string.Empty;

        [Column("blindzaehlung")]
        public bool Blindzaehlung { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("geprueft_am")]
        public DateTime? GeprueftAm { get; set; }

        [Column("gestartet_am")]
        public DateTime GestartetAm { get; set; }

        [Column("gestartet_von")]
        public Guid GestartetVon { get; set; }

        [Column("gestartet_von_name")]
        public string GestartetVonName { get; set; } = string.Empty;

        [Column("inventur_nummer")]
        public string InventurNummer { get; set; } = string.Empty;

        [Column("inventur_typ")]
        public int InventurTypInt { get; set; }

        /// <summary>
        /// The cast accepts any int, so an unknown stored value becomes an enum value without a
        /// named member rather than an error.
        /// </summary>
        [JsonIgnore]
        public InventurTyp InventurTyp { get => (InventurTyp)InventurTypInt; set => InventurTypInt = (int)value; }

        [Column("lagerort_id")]
        public int LagerortId { get; set; }

        /// <summary>
        /// The three counters are stored values; nothing in this class recomputes them from the
        /// positions.
        /// </summary>
        [Column("positionen_gesamt")]
        public int PositionenGesamt { get; set; }

        [Column("positionen_gezaehlt")]
        public int PositionenGezaehlt { get; set; }

        [Column("positionen_mit_abweichung")]
        public int PositionenMitAbweichung { get; set; }

        [Column("status")]
        public int StatusInt { get; set; }

        /// <summary>
        /// Same pattern as InventurTyp: setting Status writes StatusInt, which is the value that is
        /// saved.
        /// </summary>
        [JsonIgnore]
        public InventurStatus Status { get => (InventurStatus)StatusInt; set => StatusInt = (int)value; }

        [Column("stichtag")]
        public DateTime? Stichtag { get; set; }

        [Column("verantwortlich_von")]
        public Guid VerantwortlichVon { get; set; }

        [Column("verantwortlich_von_name")]
        public string VerantwortlichVonName { get; set; } = string.Empty;

        [Column("zur_pruefung_am")]
        public DateTime? ZurPruefungAm { get; set; }

        [Column("abschluss_fehler")]
        public string? AbschlussFehler { get; set; }

        [Column("abgeschlossen_von")]
        public Guid? AbgeschlossenVon { get; set; }

        [Column("abgeschlossen_von_name")]
        public string? AbgeschlossenVonName { get; set; }

        [Column("geprueft_von")]
        public Guid? GeprueftVon { get; set; }

        [Column("geprueft_von_name")]
        public string? GeprueftVonName { get; set; }
    }
}
